/*
 * Validates a configure-building command that turns on the mecha's construction drone master
 * switch. ValidateEnable runs the neutral-parameter check first, then requires a request matching
 * a rehashed player snapshot, a grounded idle player, and drones whose master switch is off while
 * building is on. Each validator returns null on success or the first failing reason string, and
 * ConfirmsPreparedEcho repeats the parameter check against a prepared plan.
 */
using Norretro.Contracts.Actions;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Factory
{
    /// <summary>
    /// Mecha construction drone enable command. This policy reports no item or
    /// research requirement; it checks parameters, player state and drone state.
    /// </summary>
    public static class MechaConstructionDronePolicy
    {
        /// <summary>
        /// A snapshot with Total 0 yields false even though every other count matches, because at
        /// least one drone is required.
        /// </summary>
        public static bool RemoteEmptyTargetsProved(ConstructionDroneSnapshot d)
        {
            return !d.Enabled && d.ConstructionEnabled && d.Total > 0
                && d.Alive == d.Total && d.Idle == d.Total && d.Working == 0
                && d.PendingBuildTargets == 0 && d.PendingRepairTargets == 0;
        }

        /// <summary>
        /// Checks in a fixed order and reports only the first miss; unlike ValidateEnable,
        /// readiness expects the master switch already on.
        /// </summary>
        public static string BuildReadiness(PlayerStateSnapshot player)
        {
            if (!player.ConstructionDrones.Enabled)
                return "construction_drone_master_switch_disabled";
            if (!player.ConstructionDrones.ConstructionEnabled)
                return "construction_drone_building_switch_disabled";
            if (player.ConstructionDrones.Alive <= 0)
                return "no_alive_construction_drone";
            return null;
        }

        public static string ValidateParameters(PrepareConfigureBuildingRequest request)
        {
            // Neutral means 0 for ids and counts, -1 for indices, orbit and banned grid count, a
            // null or empty storage operation, and none for both logics; the vessel delivery
            // percent is not tested here.
            if (request.Mode != "enable-mecha-construction-drones"
                || request.EntityId != 0 || request.RecipeId != 0 || request.TechId != 0
                || request.FilterItemId != 0 || request.EjectorOrbitId != -1
                || !string.IsNullOrEmpty(request.StorageOperation)
                || request.StorageBannedGridCount != -1
                || request.StationStorageIndex != -1 || request.StationBeltSlotIndex != -1
                || request.StationBeltStorageIndex != -1 || request.StationItemId != 0
                || request.StationMaximumCount != 0
                || request.StationMaximumChargePowerWatts != 0L
                || request.StationLocalLogic != "none"
                || request.StationRemoteLogic != "none"
                || !string.IsNullOrEmpty(request.ExpectedStationConfigurationStateHash))
                return "mecha_drone_enable_requires_exclusive_parameters";
            return null;
        }

        public static string ValidateEnable(PrepareConfigureBuildingRequest request,
            PlayerStateSnapshot player)
        {
            string error = ValidateParameters(request);
            if (error != null) return error;
            // Only hash version 1 is accepted, and the stored hash must equal both the request's
            // expectation and a fresh recomputation, so a stale request or an inconsistent
            // snapshot fails.
            if (request.StateHashVersion != 1
                || player.StateHashVersion != 1
                || request.PlanetId != player.PlanetId || string.IsNullOrEmpty(player.SessionId)
                || string.IsNullOrEmpty(player.StateHash)
                || request.ExpectedFactoryStateHash != player.StateHash
                || player.StateHash != Safety.CanonicalStateHash.PlayerAction(player))
                return "mecha_drone_player_state_changed";
            // !(CoreEnergy > 0.0) also rejects NaN energy, since every comparison with NaN is
            // false.
            if (!player.IsAlive || !player.IsOnPlanet
                || player.MovementState != "Walk"
                || player.IsFlying || player.IsSailing || float.IsNaN(player.Speed)
                || float.IsInfinity(player.Speed)
                || player.Speed < 0f
                || player.Speed > 0.1f
                || !(player.CoreEnergy > 0.0) || player.HandcraftQueue.Count != 0
                || player.ConstructionDrones.Working != 0)
                return "mecha_drone_enable_requires_grounded_idle_player";
            // Enabling needs the master switch currently off, the building switch on, and at least
            // one drone alive.
            if (player.ConstructionDrones.Enabled || !player.ConstructionDrones.ConstructionEnabled
                || player.ConstructionDrones.Alive <= 0)
                return "mecha_drone_enable_requires_disabled_master_and_available_build_drones";
            return null;
        }

        public static bool ConfirmsPreparedEcho(PrepareConfigureBuildingRequest request,
            PreparedNormalAction plan)
        {
            // Player state is not reread here; only the plan's flags, kind, token and planned
            // enabled value are checked.
            return ValidateParameters(request) == null && plan != null && plan.Prepared
                && plan.CommitAllowedNow
                && plan.PlannedMechaConstructionDronesEnabled == true
                && plan.ActionKind == "configure-building"
                && !string.IsNullOrEmpty(plan.PlanToken);
        }
    }
}
