/*
 * Carries the result of preparing an action of a given kind. It records whether the action was
 * prepared and whether commit is allowed now, the expected state hash, an optional plan token and
 * item budget, and one nullable plan object per action family. Nothing in the type ties ActionKind
 * to which plan slots are filled, so any combination of them may be set.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;
    using Norretro.Contracts.Celestial;

    public sealed class PreparedNormalAction
    {
        public string ActionKind { get; set; }
        public AssemblerInputPlanSnapshot? AssemblerInput { get; set; }
        public BeltCargoInsertionPlanSnapshot? BeltCargoInsertion { get; set; }
        public BeltCargoPickupPlanSnapshot? BeltCargoPickup { get; set; }
        public BeltPathReversalPlanSnapshot? BeltPathReversal { get; set; }
        /// <summary>
        /// CommitAllowedNow is stored apart from CommitBlockers, which may be null, so the flag
        /// cannot be inferred from the list being empty or missing.
        /// </summary>
        public bool CommitAllowedNow { get; set; }
        public List<string>? CommitBlockers { get; set; }
        public int DestinationObjectId { get; set; }
        public string ExpectedStateHash { get; set; }
        public List<ActionItemBudgetEntry>? ItemBudget { get; set; }
        public NativeStorageConfigurationPlanSnapshot? NativeStorageConfiguration { get; set; }
        public NativeSurfaceNavigationPlan? NativeSurfaceNavigation { get; set; }
        public string? PlanToken { get; set; }
        public DysonStructurePlan? PlannedDysonStructure { get; set; }
        public EjectorOrbitPlanSnapshot? PlannedEjectorOrbit { get; set; }
        /// <summary>
        /// These three are nullable bools, so null stays distinct from a planned false.
        /// </summary>
        public bool? PlannedMechaConstructionDronesEnabled { get; set; }
        public bool? PlannedMechaResearchAutoSupplyEnabled { get; set; }
        public bool? PlannedMechaWarperAutoSupplyEnabled { get; set; }
        public MinimalDysonTargetSnapshot? PlannedMinimalDysonTarget { get; set; }
        public NativeStackConstructionPlan? PlannedStackConstruction { get; set; }
        public int PlannedStationVesselDeliveryMinimumPercent { get; set; }
        /// <summary>
        /// Typed as object, so its shape is not fixed by this type.
        /// </summary>
        public object? PlannedStorageConfiguration { get; set; }
        public string PlannedStorageOperation { get; set; }
        public bool Prepared { get; set; }
        public ProductionResetPlan? ProductionReset { get; set; }
        public int TargetObjectId { get; set; }
        public WalkingRoutePreview? WalkingRoutePreview { get; set; }
    }
}
