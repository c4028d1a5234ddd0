/*
 * Validates configure-building commands that switch the mecha's automatic research item supply on
 * or off, with the mode string choosing the target value. ValidateParameters reuses
 * MechaConstructionDronePolicy's neutral-field check and additionally requires the vessel delivery
 * percent to be -1. Validate then applies the same player hash and grounded idle checks as the
 * drone enable path, and ConfirmsEcho compares a prepared plan's auto-supply value with the mode.
 */
using Norretro.Contracts.Actions;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Factory
{
    public static class MechaResearchSupplyPolicy
    {
        /// <summary>
        /// Only these two exact strings count, so null or differently cased modes are rejected.
        /// </summary>
        public static bool IsMode(string mode)
        {
            return mode == "disable-mecha-research-auto-supply" ||
                mode == "enable-mecha-research-auto-supply";
        }

        /// <summary>
        /// Any mode other than the enable string maps to false, which is why callers test IsMode
        /// first.
        /// </summary>
        public static bool Desired(string mode)
        {
            return mode == "enable-mecha-research-auto-supply";
        }

        /// <summary>
        /// Pure prepare-time parameter authority for both enable and disable:
        /// every unrelated configure parameter must stay neutral.
        /// </summary>
        public static string ValidateParameters(PrepareConfigureBuildingRequest request)
        {
            if (!IsMode(request.Mode))
                return "mecha_research_supply_mode_required";
            // The copy carries the drone enable mode so the shared check passes on mode and tests
            // only the neutral fields; its own error text is replaced by this policy's reason.
            if (MechaConstructionDronePolicy.ValidateParameters(
                    new PrepareConfigureBuildingRequest
                    {
                        Mode = "enable-mecha-construction-drones",
                        EntityId = request.EntityId,
                        RecipeId = request.RecipeId,
                        TechId = request.TechId,
                        FilterItemId = request.FilterItemId,
                        EjectorOrbitId = request.EjectorOrbitId,
                        StorageOperation = request.StorageOperation,
                        StorageBannedGridCount = request.StorageBannedGridCount,
                        StationStorageIndex = request.StationStorageIndex,
                        StationBeltSlotIndex = request.StationBeltSlotIndex,
                        StationBeltStorageIndex = request.StationBeltStorageIndex,
                        StationItemId = request.StationItemId,
                        StationMaximumCount = request.StationMaximumCount,
                        StationMaximumChargePowerWatts = request.StationMaximumChargePowerWatts,
                        StationLocalLogic = request.StationLocalLogic,
                        StationRemoteLogic = request.StationRemoteLogic,
                        ExpectedStationConfigurationStateHash = request.ExpectedStationConfigurationStateHash
                    }) != null || request.StationVesselDeliveryMinimumPercent != -1)
                return "mecha_research_supply_requires_exclusive_parameters";
            return null;
        }

        /// <summary>
        /// Execute-time command authority. It is independent of drone readiness;
        /// it requires a current grounded idle player, an empty research item
        /// buffer and an actual change of the auto-supply setting.
        /// </summary>
        public static string Validate(PrepareConfigureBuildingRequest request,
            PlayerStateSnapshot player)
        {
            string error = ValidateParameters(request);
            if (error != null) return error;
            // Example: a request prepared against an earlier snapshot still carries that
            // snapshot's hash, so ExpectedFactoryStateHash differs from player.StateHash and the
            // command fails here.
            if (request.StateHashVersion != 1
                || player.StateHashVersion != 1
                || request.PlanetId != player.PlanetId || string.IsNullOrEmpty(player.SessionId)
                || request.ExpectedFactoryStateHash != player.StateHash
                || player.StateHash != Safety.CanonicalStateHash.PlayerAction(player))
                return "mecha_research_supply_player_state_changed";
            // Working drones block the change even though this command leaves drone settings
            // alone; speeds up to 0.1 still count as standing still.
            if (!player.IsAlive || !player.IsOnPlanet
                || player.MovementState != "Walk"
                || player.IsFlying || player.IsSailing || float.IsNaN(player.Speed)
                || float.IsInfinity(player.Speed)
                || player.Speed < 0f
                || player.Speed > 0.1f
                || !(player.CoreEnergy > 0.0) || player.HandcraftQueue.Count != 0
                || player.ConstructionDrones.Working != 0)
                return "mecha_research_supply_requires_grounded_idle_player";
            if (player.MechaResearchItemBuffer.Count != 0)
                return "mecha_research_supply_requires_empty_point_buffer";
            // Example: an enable request gives Desired true; if AutoManageResearchItems is already
            // true, the request is refused rather than treated as a no-op.
            if (player.AutoManageResearchItems == Desired(request.Mode))
                return "mecha_research_supply_requires_actual_setting_change";
            return null;
        }

        /// <summary>
        /// Exact echo of the prepared plan. Drone-readiness fields are
        /// deliberately not compared here.
        /// </summary>
        public static bool ConfirmsEcho(PrepareConfigureBuildingRequest request,
            PreparedNormalAction plan)
        {
            // The request is rechecked so a plan cannot be confirmed for non-neutral parameters; a
            // disable request expects PlannedMechaResearchAutoSupplyEnabled to be false.
            return ValidateParameters(request) == null && plan != null && plan.Prepared
                && plan.CommitAllowedNow && plan.ActionKind == "configure-building"
                && !string.IsNullOrEmpty(plan.PlanToken)
                && plan.PlannedMechaResearchAutoSupplyEnabled == Desired(request.Mode);
        }
    }
}
