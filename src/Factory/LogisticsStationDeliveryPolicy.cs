using Norretro.Contracts.Actions;
using Norretro.Contracts.Logistics;

namespace Norretro.Bridge.Core.Factory
{
    /// <summary>
    /// One entity-level interstellar Logistics Station vessel ingress authority.
    /// Applicability is deliberately small: the unique mode, one proved percent
     /// and every unrelated configure parameter remain neutral.
    /// </summary>
    public static class LogisticsStationDeliveryPolicy
    {
        /// <summary>
        /// True only for an idle interstellar vessel station (not a collector)
        /// whose valid setting differs from the requested percent.
        /// </summary>
        public static bool CanApply(PrepareConfigureBuildingRequest r, LogisticsStationSnapshot s)
        {
            if (r.Mode != "logistics-station-delivery") return false;
            if (r.RecipeId != 0 || r.TechId != 0 || r.FilterItemId != 0) return false;
            // StorageOperation must be exactly empty, so null is rejected too. The expected
            // station hash, by contrast, must be present.
            if (r.StorageOperation != string.Empty || r.StorageBannedGridCount != -1
                || r.EjectorOrbitId != -1 || r.StationStorageIndex != -1
                || r.StationBeltSlotIndex != -1 || r.StationBeltStorageIndex != -1
                || r.StationItemId != 0 || r.StationMaximumCount != 0
                || r.StationMaximumChargePowerWatts != 0
                || r.StationLocalLogic != "none" || r.StationRemoteLogic != "none"
                || string.IsNullOrEmpty(r.ExpectedStationConfigurationStateHash))
                return false;
            int wanted = r.StationVesselDeliveryMinimumPercent;
            // A percent outside 1..100 or a missing snapshot never applies.
            if (wanted < 1 || wanted > 100 || s == null) return false;
            // The snapshot must be the requested station, unchanged since the request's hash, with
            // no vessel or drone at work.
            if (s.EntityId != r.EntityId || !s.IsInterstellar || s.IsCollector
                || s.IsVeinCollector
                || s.ConfigurationStateHash != r.ExpectedStationConfigurationStateHash
                || s.WorkingVesselCount != 0 || s.WorkingDroneCount != 0)
                return false;
            int observed = s.VesselDeliverySetting;
            // A stored setting outside 1..100 is not accepted as a baseline.
            if (observed < 1 || observed > 100) return false;
            // A no-op is refused: stored 50 and requested 50 gives false.
            return s.VesselDeliverySetting != r.StationVesselDeliveryMinimumPercent;
        }

        /// <summary>
        /// Only the planned vessel delivery percent must echo the request.
        /// </summary>
        public static bool ConfirmsEcho(PrepareConfigureBuildingRequest r, PreparedNormalAction p)
        {
            // A null plan fails, and no other plan field is compared.
            return p != null && p.PlannedStationVesselDeliveryMinimumPercent
                == r.StationVesselDeliveryMinimumPercent;
        }
    }
}
