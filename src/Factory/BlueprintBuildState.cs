/*
 * Blueprint build progress: the action and plan identity, a phase label, the per-object states,
 * the site, and optional construction binding, control window, paid stops and tail certificate.
 */
namespace Norretro.Bridge.Core.Factory
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class BlueprintBuildState
    {
        public string ActionId { get; set; }
        public string? BuildId { get; set; }
        public StructuredConstructionControlState? ConstructionControl { get; set; }
        public long LastEvidenceGameTick { get; set; }
        /// <summary>
        /// Objects, SavedPaidStops and PreviousConstructionWindows start as empty lists.
        /// </summary>
        public List<BlueprintBuildObjectState> Objects { get; set; } = new();
        public string Phase { get; set; }
        public string PlanHash { get; set; }
        /// <summary>
        /// Typed as nullable yet initialized to an empty list, so it is null only if a caller
        /// assigns null.
        /// </summary>
        public List<StructuredConstructionControlState>? PreviousConstructionWindows { get; set; } = new();
        public List<SavedPaidConstructionStop> SavedPaidStops { get; set; } = new();
        public SavedFactoryTailCertificate? SavedTailCompletion { get; set; }
        public BlueprintSiteSnapshot Site { get; set; }
        public StructuredConstructionBinding? StructuredConstruction { get; set; }
    }
}
