/*
 * Decides which native observe level allows viewing stars, planets and their resources, and when
 * resource data may be reported or used to claim absence. EvaluateStar and EvaluatePlanet choose a
 * required level from locality and distance, then pass through Evaluate. Evaluate produces a
 * VoyagerResourceObservation that marks a summary complete only when access, scan readiness and
 * completeness all hold. ProjectResources and the absence checks act only on that complete flag.
 * CanClaimSystemResourceAbsent works from a star snapshot and builds its own internal observation
 * to reuse the per-vein rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Live native scan readiness and scan-read absence gate the complete
    /// resource summary. The constructor stays internal so public callers
    /// cannot force-grant an observation.
    /// </summary>
    public sealed class VoyagerResourceObservation
    {
        internal VoyagerResourceObservation(
            int requiredLevel,
            bool allowed,
            bool scanReady,
            bool summaryComplete,
            string reasonCode)
        {
            RequiredObserveLevel = requiredLevel;
            ObservationAllowed = allowed;
            ScanReady = scanReady;
            // Completeness is re-derived here, so a summary flagged complete stays incomplete
            // while access or the scan is missing.
            ResourceSummaryComplete = allowed && scanReady && summaryComplete;
            ResourceVisibility = ResourceSummaryComplete ? "observed" : "unknown";
            ReasonCode = reasonCode;
        }

        public int RequiredObserveLevel { get; }
        public bool ObservationAllowed { get; }
        public bool ScanReady { get; }
        public bool ResourceSummaryComplete { get; }
        public string ResourceVisibility { get; }
        public string ReasonCode { get; }
    }

    public static class VoyagerVisibilityPolicy
    {
        public const double MetersPerLightYear = 2.4e6;
        public const double MetersPerAstronomicalUnit = 40000.0;
        /// <summary>
        /// 360 AU at 40000 m each is 14,400,000 m, the distance that separates nearby systems from
        /// distant ones.
        /// </summary>
        public const double NearbyObservationDistanceMeters =
            360.0 * MetersPerAstronomicalUnit;
        public const int MinimumCatalogLimit = 1;
        public const int MaximumCatalogLimit = 32;
        public const string CompleteSystemResourceSummaryScope =
            "remaining_veins_and_native_gas_oceans";

        public static bool IsCatalogLimitValid(int limit)
        {
            return limit >= MinimumCatalogLimit && limit <= MaximumCatalogLimit;
        }

        public static VoyagerResourceObservation EvaluateStar(
            int observeLevel,
            bool isLocalStar,
            double distanceMeters,
            bool scanReady,
            bool summaryComplete)
        {
            // A negative level, or a NaN, infinite or negative distance, makes the result invalid.
            // That forces allowed to false and the reason to invalid_observation_inputs.
            bool valid = observeLevel >= 0 && IsFiniteDistance(distanceMeters);
            // The local star needs level 2, a star closer than 14,400,000 m needs 3, and any
            // farther star needs 4.
            int required = isLocalStar ? 2 :
                distanceMeters < NearbyObservationDistanceMeters ? 3 : 4;
            return Evaluate(
                required,
                valid && observeLevel >= required,
                scanReady,
                summaryComplete,
                valid);
        }

        public static VoyagerResourceObservation EvaluatePlanet(
            int observeLevel,
            bool isCurrentPlanet,
            bool isLocalStar,
            bool hasFactory,
            double distanceMeters,
            bool scanReady,
            bool summaryComplete)
        {
            bool valid = observeLevel >= 0 && IsFiniteDistance(distanceMeters);
            // Example: a planet 10,000,000 m away around another star needs level 3. A factory on
            // it lets level 1 suffice.
            int required = isCurrentPlanet ? 1 :
                isLocalStar ? 2 :
                distanceMeters < NearbyObservationDistanceMeters ? 3 : 4;
            bool allowed = valid && (observeLevel >= required ||
                (hasFactory && observeLevel >= 1));
            return Evaluate(required, allowed, scanReady, summaryComplete, valid);
        }

        public static bool CanViewStarPlanets(
            int observeLevel,
            bool isLocalStar,
            double distanceMeters,
            bool hasAnyFactory)
        {
            // Invalid inputs deny the view before locality is considered; the local star is always
            // viewable once the inputs are valid.
            if (observeLevel < 0 || !IsFiniteDistance(distanceMeters)) return false;
            if (isLocalStar) return true;
            // At level 3 a nearby system or any factory suffices; below level 3 only a factory.
            if (observeLevel == 3) return distanceMeters < NearbyObservationDistanceMeters || hasAnyFactory;
            // Levels 4 and above see every system. Levels 0 to 2 fall through, so only a factory
            // allows the view.
            if (observeLevel >= 4) return true;
            return hasAnyFactory;
        }

        public static List<VoyagerResourceSummary> ProjectResources(
            VoyagerResourceObservation observation,
            IEnumerable<VoyagerResourceSummary> resources)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            // Returns null rather than an empty list when the summary is incomplete, so a caller
            // can tell unknown from observed-empty. The returned entries are new objects copied
            // field by field.
            if (!observation.ResourceSummaryComplete || resources == null) return null;
            return resources.Select(r => new VoyagerResourceSummary
            {
                Kind = r.Kind,
                VeinType = r.VeinType,
                ItemId = r.ItemId,
                Name = r.Name,
                Amount = r.Amount,
                VeinCount = r.VeinCount,
                RatePerSecond = r.RatePerSecond,
            }).ToList();
        }

        public static bool CanClaimVeinResourceAbsent(
            VoyagerResourceObservation observation,
            VoyagerResourceSummary resource)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            // A vein counts as absent only when its vein type is 1 to 14, its item id is positive,
            // and both its amount and vein count are zero.
            return observation.ResourceSummaryComplete && resource != null
                && resource.Kind == "vein" && resource.VeinType >= 1
                && resource.VeinType <= 14 && resource.ItemId > 0
                && resource.Amount == 0 && resource.VeinCount == 0;
        }

        /// <summary>
        /// Only a complete projection of every native resource in an observed
        /// system can support a negative no-vein-resource claim. UniverseGen
        /// geometry and information-level metadata are intentionally irrelevant.
        /// </summary>
        public static bool CanClaimSystemResourceAbsent(
            VoyagerStarSnapshot star,
            int itemId)
        {
            if (star == null || itemId <= 0 || star.ResourceVisibility != "observed" ||
                !star.ScanReady || !star.ResourceSummaryComplete ||
                star.ResourceSummaryScope !=
                    CompleteSystemResourceSummaryScope || star.Resources == null)
                return false;
            // The snapshot's own flags were checked above, so this observation is built as fully
            // granted only to satisfy the per-vein check.
            var observation = new VoyagerResourceObservation(
                star.RequiredObserveLevel,
                true,
                true,
                true,
                string.Empty);
            bool observedMineral = false;
            // A null entry anywhere fails the whole claim. Every entry with the item must be a
            // zero vein, and at least one must exist, so an item not listed at all cannot be
            // claimed absent.
            foreach (var resource in star.Resources)
            {
                if (resource == null) return false;
                if (resource.ItemId != itemId) continue;
                if (!CanClaimVeinResourceAbsent(observation, resource))
                    return false;
                observedMineral = true;
            }
            return observedMineral;
        }

        private static VoyagerResourceObservation Evaluate(
            int required,
            bool allowed,
            bool scanReady,
            bool complete,
            bool valid)
        {
            // The reasons are checked in priority order, and the first failing condition names the
            // result. An empty string means every check passed.
            string reason = !valid ? "invalid_observation_inputs" :
                !allowed ? "native_observation_level_required" :
                !scanReady ? "native_scan_pending" :
                !complete ? "native_resource_summary_incomplete" : string.Empty;
            return new VoyagerResourceObservation(
                required, allowed, scanReady, complete, reason);
        }

        private static bool IsFiniteDistance(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
    }
}
