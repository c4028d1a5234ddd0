using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Celestial;

/// <summary>Bounds, resolves and validates a whole Dyson design preview request.</summary>
public static class DysonDesignPreviewPolicy
{
    /// <summary>Largest number of steps accepted in one preview request.</summary>
    public const int MaximumSteps = 64;

    /// <summary>True when every positive node id referenced by the request is among the existing ones.</summary>
    public static bool ExistingReferencesBound(DysonDesignPreviewRequest request, IEnumerable<int> existingNodeIds)
    {
        var existing = new HashSet<int>(existingNodeIds);
        // Ids of zero or below are skipped; only positive ids must already exist.
        return request.Steps.SelectMany(step => new[] { step.Structure.NodeAId, step.Structure.NodeBId }.Concat(step.Structure.BoundaryNodeIds))
            .Where(id => id > 0)
            .All(existing.Contains);
    }

    /// <summary>Returns null for a valid request, else a stable reason.</summary>
    public static string? ValidateRequest(int layerId, DysonDesignPreviewRequest request)
    {
        // Layer ids are accepted from 1 to 10 inclusive.
        if (layerId < 1 || layerId > 10
            || string.IsNullOrEmpty(request.ExpectedDesignStateHash)
            || request.Steps == null || request.Steps.Count < 1 || request.Steps.Count > MaximumSteps)
        {
            return "dyson_design_preview_requires_one_layer_hash_and_1_to_64_steps";
        }

        var localIds = new HashSet<int>();
        var nodeKeys = new Dictionary<int, int>();
        foreach (var step in request.Steps)
        {
            // Step ids must be negative and unique; Add returns false on a repeat.
            if (step == null || step.LocalId >= 0 || !localIds.Add(step.LocalId) || step.Structure == null
                || step.Structure.LayerId != layerId
                || step.Structure.BoundaryNodeIds == null)
            {
                return "dyson_design_preview_requires_unique_negative_step_ids_and_one_layer";
            }
            var structure = step.Structure.Copy();
            // A negative id must name a node declared by an earlier step.
            if (new[] { structure.NodeAId, structure.NodeBId }.Concat(structure.BoundaryNodeIds)
                .Any(id => id < 0 && !nodeKeys.ContainsKey(id)))
            {
                return "dyson_design_preview_references_must_select_prior_nodes";
            }
            // The check above ensures every negative id has a key here, so Resolve cannot throw.
            structure.NodeAId = Resolve(structure.NodeAId, nodeKeys);
            structure.NodeBId = Resolve(structure.NodeBId, nodeKeys);
            structure.BoundaryNodeIds = structure.BoundaryNodeIds
                .Select(id => Resolve(id, nodeKeys)).ToList();
            // Structure validation sees placeholder ids in place of step ids.
            var validation = DysonStructurePolicy.ValidateStructure(structure);
            if (validation != null) return validation;
            if (structure.Kind == "node")
            {
                // Placeholders count down from int.MaxValue: the first node step gets 2147483647,
                // the second 2147483646. Non-node steps get no key, so later steps cannot
                // reference them.
                nodeKeys[step.LocalId] = int.MaxValue - nodeKeys.Count;
            }
        }
        return null;
    }

    /// <summary>Maps a negative step id to its placeholder id; other ids are returned unchanged.</summary>
    private static int Resolve(int id, IReadOnlyDictionary<int, int> keys) => id < 0 ? keys[id] : id;
}
