/*
 * Checks requests to add a Dyson sphere node, frame or shell, and confirms that a prepared action
 * echoed back for such a request still matches it. ValidateRequest rejects stray parameters from
 * other modes and then hands off to ValidateStructure, which checks the shape each kind needs.
 * BindingHash folds plan and structure fields into a canonical hash. ConfirmsPreparedEcho
 * recomputes that hash from the plan's structure and again from the request's structure, so both
 * must agree with the stored value. ProgressHash summarises build progress, and NextObjectId picks
 * an id from a recycle stack or the cursor.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Celestial
{
    public static class DysonStructurePolicy
    {
        /// <summary>
        /// Upper bound on shell boundary nodes, enforced by ValidateStructure.
        /// </summary>
        public const int MaximumBoundaryNodes = 32;

        /// <summary>
        /// Returns 0 for any inconsistent input instead of throwing, so callers treat 0 as "no id
        /// available".
        /// </summary>
        public static int NextObjectId(
            int cursor,
            int capacity,
            int poolLength,
            IReadOnlyList<int> recycle,
            int recycleCount)
        {
            // The cursor must lie in [1, capacity), the pool length must equal capacity, and
            // recycleCount must fit both the list and the cursor. With no recycled ids the cursor
            // itself is issued, so it may be at most 32767: cursor 32767 gives 32768, which
            // passes, while 32768 gives 32769 and fails.
            if (
                cursor < 1 ||
                cursor >= capacity ||
                capacity != poolLength ||
                recycle == null ||
                recycleCount < 0 ||
                recycleCount >= cursor ||
                recycleCount > recycle.Count ||
                cursor + (recycleCount == 0 ? 1 : 0) > 32768
            ) return 0;
            // The top of the recycle stack is used first. For example, recycle [5, 9] with
            // recycleCount 2 yields 9.
            var candidate = recycleCount == 0 ? cursor : recycle[recycleCount - 1];
            // A recycled id must be positive and below the cursor. With no recycled ids the
            // candidate is the cursor, so that branch only re-asserts it.
            return candidate < 1 || (recycleCount == 0 ? candidate != cursor : candidate >= cursor) ? 0 : candidate;
        }

        /// <summary>
        /// Returns null when valid and an error code otherwise.
        /// </summary>
        public static string ValidateRequest(PrepareConfigureBuildingRequest request)
        {
            // Every field that belongs to another configure-building mode must sit at its neutral
            // value (0, -1, "none" or empty). A single stray value rejects the whole request.
            if (
                request.Mode != "dyson-structure" ||
                request.DysonSwarmOrbit != null ||
                request.EntityId != 0 ||
                request.RecipeId != 0 ||
                request.TechId != 0 ||
                request.FilterItemId != 0 ||
                request.EjectorOrbitId != -1 ||
                !string.IsNullOrEmpty(request.StorageOperation) ||
                request.StorageBannedGridCount != -1 ||
                request.StationStorageIndex != -1 ||
                request.StationBeltSlotIndex != -1 ||
                request.StationBeltStorageIndex != -1 ||
                request.StationItemId != 0 ||
                request.StationMaximumCount != 0 ||
                request.StationMaximumChargePowerWatts != 0 ||
                request.StationVesselDeliveryMinimumPercent != -1 ||
                request.StationLocalLogic != "none" ||
                request.StationRemoteLogic != "none" ||
                !string.IsNullOrEmpty(request.ExpectedStationConfigurationStateHash)
            ) return "dyson_structure_exclusive_parameters_required";
            // A design hash must be supplied, because ConfirmsPreparedEcho later requires the
            // plan's before-hash to equal it.
            if (request.StateHashVersion != 1 || request.PlanetId <= 0 || string.IsNullOrEmpty(request.ExpectedFactoryStateHash))
                return "dyson_structure_current_design_hash_required";
            return ValidateStructure(request.DysonStructure);
        }

        public static string ValidateStructure(DysonStructureRequest structure)
        {
            // The boundary list must be non-null even for nodes and frames, since those kinds
            // require it to be empty.
            if (structure == null || structure.LayerId < 1 || structure.LayerId > 10 ||
                structure.PrototypeId < 0 || structure.PrototypeId > 255 || structure.BoundaryNodeIds == null)
                return "dyson_structure_invalid_layer_or_prototype";
            switch (structure.Kind)
            {
                case "node":
                    var p = structure.LocalPosition;
                    // The squares are summed in double so that large finite components cannot
                    // overflow to infinity. The position must lie at least unit distance from the
                    // origin: (1,0,0) gives 1 and passes, while (0.5,0.5,0.5) gives 0.75 and
                    // fails.
                    return p != null && Finite(p.X) && Finite(p.Y) && Finite(p.Z) &&
                        (double)p.X * p.X + (double)p.Y * p.Y + (double)p.Z * p.Z >= 1d &&
                        structure.NodeAId == 0 && structure.NodeBId == 0 &&
                        !structure.Euler && structure.BoundaryNodeIds.Count == 0 ? null :
                        "dyson_node_requires_only_finite_layer_local_position";
                case "frame":
                    // Euler is not checked for frames, unlike nodes and shells.
                    return structure.LocalPosition == null && structure.NodeAId > 0 &&
                        structure.NodeBId > 0 && structure.NodeAId != structure.NodeBId &&
                        structure.BoundaryNodeIds.Count == 0 ? null :
                        "dyson_frame_requires_two_distinct_existing_nodes";
                case "shell":
                    // A shell needs 3 to 32 positive, distinct ids. Their order is kept and is
                    // hashed in order by BindingHash.
                    return structure.LocalPosition == null && structure.NodeAId == 0 &&
                        structure.NodeBId == 0 && !structure.Euler &&
                        structure.BoundaryNodeIds.Count >= 3 &&
                        structure.BoundaryNodeIds.Count <= MaximumBoundaryNodes &&
                        !structure.BoundaryNodeIds.Any(id => id <= 0) &&
                        structure.BoundaryNodeIds.Distinct().Count() == structure.BoundaryNodeIds.Count ?
                        null : "dyson_shell_requires_unique_ordered_boundary_nodes";
                default: return "dyson_structure_kind_must_be_node_frame_or_shell";
            }
        }

        /// <summary>
        /// An unknown kind yields an empty string, which no valid plan's NativeOperation equals.
        /// </summary>
        public static string NativeOperation(string kind)
        {
            switch (kind)
            {
                case "node": return "DysonSphereLayer.NewDysonNode";
                case "frame": return "DysonSphereLayer.NewDysonFrame";
                case "shell": return "DysonSphereLayer.NewDysonShell";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Layers and the items in each layer are sorted by id, so the hash does not depend on
        /// enumeration order. The "node", "frame" and "shell" tags keep records of different kinds
        /// from colliding.
        /// </summary>
        public static string ProgressHash(DysonStateSnapshot state)
        {
            var values = new List<object> { state.DesignStateHash };
            foreach (var layer in state.Layers.OrderBy(layer => layer.LayerId))
            {
                values.Add(layer.LayerId);
                foreach (var node in layer.Nodes.OrderBy(node => node.NodeId))
                    values.AddRange(new object[] { "node", node.NodeId, node.StructurePoints,
                        node.OrderedStructurePoints, node.OrderedCellPoints });
                foreach (var frame in layer.Frames.OrderBy(frame => frame.FrameId))
                    values.AddRange(new object[] { "frame", frame.FrameId, frame.StructurePointsA,
                        frame.StructurePointsB });
                foreach (var shell in layer.Shells.OrderBy(shell => shell.ShellId))
                    values.AddRange(new object[] { "shell", shell.ShellId, shell.CellPoints });
            }
            return CanonicalStateHash.Combine("dyson-progress-v1", values.ToArray());
        }

        /// <summary>
        /// When requestedStructure is given, it replaces plan.Structure in the hash. This lets a
        /// caller test whether another structure binds to the same plan.
        /// </summary>
        public static string BindingHash(
            DysonStructurePlan plan,
            DysonStructureRequest requestedStructure = null)
        {
            var structure = requestedStructure ?? plan.Structure;
            var values = new List<object>
            {
                plan.EvidenceVersion,
                plan.SessionId,
                plan.PlanetId,
                plan.StarId,
                plan.BeforeDesignStateHash,
                plan.NativeOperation,
                plan.PlannedObjectId,
                FloatBits(plan.UnlockedNodeLatitudeDegrees),
                plan.NativeChecksComplete,
                plan.RequiredStructurePoints,
                plan.RequiredCellPoints,
                structure.Kind,
                structure.LayerId,
                structure.PrototypeId,
                FloatBits(structure.LocalPosition?.X),
                FloatBits(structure.LocalPosition?.Y),
                FloatBits(structure.LocalPosition?.Z),
                structure.NodeAId,
                structure.NodeBId,
                structure.Euler,
                structure.PreviewOnly,
                structure.BoundaryNodeIds.Count
            };
            // The count is hashed before the ids, so lists of different length cannot run
            // together. Reordering the ids changes the hash.
            values.AddRange(structure.BoundaryNodeIds.Cast<object>());
            return CanonicalStateHash.Combine("native-dyson-structure-v1", values.ToArray());
        }

        /// <summary>
        /// True only when the request is valid and the prepared plan is complete, consistent and
        /// bound to this session, planet and design hash.
        /// </summary>
        public static bool ConfirmsPreparedEcho(string sessionId,
            PrepareConfigureBuildingRequest request, PreparedNormalAction prepared)
        {
            if (ValidateRequest(request) != null) return false;
            var plan = prepared?.PlannedDysonStructure;
            // Beyond the field checks, the stored BindingHash must match the plan's own recomputed
            // hash and also the action's ExpectedStateHash.
            if (plan == null || ValidateStructure(plan.Structure) != null ||
                plan.EvidenceVersion != 1 ||
                plan.SessionId != sessionId || plan.PlanetId != request.PlanetId ||
                plan.StarId <= 0 || plan.PlannedObjectId <= 0 ||
                plan.BeforeDesignStateHash != request.ExpectedFactoryStateHash ||
                !plan.NativeChecksComplete || !Finite(plan.UnlockedNodeLatitudeDegrees) ||
                plan.UnlockedNodeLatitudeDegrees < 0f ||
                plan.UnlockedNodeLatitudeDegrees > 90f ||
                plan.NativeOperation != NativeOperation(plan.Structure.Kind) ||
                prepared.ActionKind != "configure-building" ||
                !(prepared.CommitBlockers?.Count == 0) ||
                plan.BindingHash != BindingHash(plan) ||
                prepared.ExpectedStateHash != plan.BindingHash)
                return false;
            var echoStructure = plan.Structure;
            // The stored hash already matched plan.Structure, so passing this check means the
            // request's structure hashes identically, which confirms an exact echo.
            if (plan.BindingHash != BindingHash(plan, request.DysonStructure)) return false;
            // Cost rules: a node costs exactly 30 structure points; a frame costs a positive
            // multiple of 20 (40 passes, 30 fails); a shell costs only cell points. Every kind
            // except shell requires zero cell points.
            var cost = echoStructure.Kind == "node"
                ? (plan.RequiredStructurePoints == 30 &&
                    plan.RequiredCellPoints == 0)
                : echoStructure.Kind == "frame"
                    ? (plan.RequiredStructurePoints > 0 &&
                        plan.RequiredStructurePoints % 20 == 0 &&
                        plan.RequiredCellPoints == 0)
                    : (plan.RequiredStructurePoints == 0 && plan.RequiredCellPoints > 0);
            // A preview plan must be neither prepared nor committable and must carry no token. A
            // real plan must have all three.
            return cost && (echoStructure.PreviewOnly
                ? !prepared.Prepared && !prepared.CommitAllowedNow && string.IsNullOrEmpty(prepared.PlanToken)
                : prepared.Prepared && prepared.CommitAllowedNow && !string.IsNullOrEmpty(prepared.PlanToken));
        }

        /// <summary>
        /// Null stays null, so a missing position hashes differently from any number.
        /// </summary>
        static string FloatBits(float? value)
        {
            if (value == null) return null;
            // -0f compares equal to 0f, so both zeros become +0f and hash to the same bits.
            var f = value.Value == 0f ? 0f : value.Value;
            // The bits are rendered as an invariant-culture integer, so 1f becomes "1065353216".
            return BitConverter.ToInt32(BitConverter.GetBytes(f), 0).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
