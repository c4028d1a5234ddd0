/*
 * Decides which star and planet data the native observation level exposes, with the required level
 * rising with distance. It also decides whether resource summaries may be shown or used to prove a
 * resource absent. EvaluateStar and EvaluatePlanet produce a VoyagerResourceObservation, which
 * ProjectResources and CanClaimVeinResourceAbsent then consult. CanClaimSystemResourceAbsent
 * rebuilds such an observation from a star snapshot's own flags. The evaluators do not throw on
 * bad inputs; they return a disallowed observation with a reason code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Safety {
    public sealed class VoyagerResourceObservation {
        /// <summary>
        /// ResourceSummaryComplete is forced false unless observation is allowed and the scan is
        /// ready, and visibility reads observed only when it is true.
        /// </summary>
        internal VoyagerResourceObservation(int requiredLevel, bool allowed, bool scanReady, bool summaryComplete, string reasonCode) {
            RequiredObserveLevel = requiredLevel;
            ObservationAllowed = allowed;
            ScanReady = scanReady;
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

    /// <summary>
    /// Visibility decisions for stars, their planets and resource summaries,
    /// derived from the native observation level, locality and distance.
    /// </summary>
    public static class VoyagerVisibilityPolicy {
        public const double MetersPerLightYear = 2400000.0;
        public const double MetersPerAstronomicalUnit = 40000.0;
        /// <summary>
        /// Equals six times MetersPerLightYear; distances strictly below it count as nearby and
        /// need level 3 instead of 4.
        /// </summary>
        public const double NearbyObservationDistanceMeters = 14400000.0;
        public const int MinimumCatalogLimit = 1;
        public const int MaximumCatalogLimit = 32;
        public const string CompleteSystemResourceSummaryScope = "remaining_veins_and_native_gas_oceans";
        public static bool IsCatalogLimitValid(int limit) => limit >= MinimumCatalogLimit && limit <= MaximumCatalogLimit;

        /// <summary>
        /// Required level is 2 for the local star, 3 when nearer than
        /// NearbyObservationDistanceMeters and 4 beyond. For example, level 3 at 20,000,000 meters
        /// needs level 4 and gets native_observation_level_required. A negative level, or a NaN,
        /// infinite or negative distance, gives invalid_observation_inputs.
        /// </summary>
        public static VoyagerResourceObservation EvaluateStar(int observeLevel, bool isLocalStar, double distanceMeters, bool scanReady, bool summaryComplete) {
            bool valid = observeLevel >= 0 && IsFiniteDistance(distanceMeters);
            int required = isLocalStar ? 2 : (distanceMeters < NearbyObservationDistanceMeters ? 3 : 4);
            return Evaluate(required, valid && observeLevel >= required, scanReady, summaryComplete, valid);
        }

        public static VoyagerResourceObservation EvaluatePlanet(int observeLevel, bool isCurrentPlanet, bool isLocalStar, bool hasFactory, double distanceMeters, bool scanReady, bool summaryComplete) {
            bool valid = observeLevel >= 0 && IsFiniteDistance(distanceMeters);
            int required = isCurrentPlanet ? 1 : (isLocalStar ? 2 : (distanceMeters < NearbyObservationDistanceMeters ? 3 : 4));
            // Owning a factory lowers the bar to level 1 for any planet.
            bool allowed = valid && (observeLevel >= required || (hasFactory && observeLevel >= 1));
            return Evaluate(required, allowed, scanReady, summaryComplete, valid);
        }

        /// <summary>
        /// The local star's planets are always viewable with valid inputs; below level 3, other
        /// systems need an owned factory.
        /// </summary>
        public static bool CanViewStarPlanets(int observeLevel, bool isLocalStar, double distanceMeters, bool hasAnyFactory) {
            if (observeLevel < 0 || !IsFiniteDistance(distanceMeters)) return false;
            if (isLocalStar) return true;
            // Level 3 sees a nearby system, or any system once a factory is owned.
            if (observeLevel == 3) return distanceMeters < NearbyObservationDistanceMeters || hasAnyFactory;
            if (observeLevel >= 4) return true;
            return hasAnyFactory;
        }

        /// <summary>
        /// Returns copies rather than the caller's objects. Returns null, not an empty list, when
        /// the summary is incomplete or no resources are given.
        /// </summary>
        public static List<VoyagerResourceSummary> ProjectResources(VoyagerResourceObservation observation, IEnumerable<VoyagerResourceSummary> resources) {
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            return observation.ResourceSummaryComplete && resources != null ? resources.Select(resource => new VoyagerResourceSummary {
                Kind = resource.Kind, VeinType = resource.VeinType, ItemId = resource.ItemId, Name = resource.Name,
                Amount = resource.Amount, VeinCount = resource.VeinCount, RatePerSecond = resource.RatePerSecond
            }).ToList() : null;
        }

        /// <summary>
        /// A vein summary proves absence only when the observation is complete,
        /// the vein type lies from 1 to 14, the item is positive and both the
        /// amount and the vein count are zero.
        /// </summary>
        public static bool CanClaimVeinResourceAbsent(VoyagerResourceObservation observation, VoyagerResourceSummary resource) {
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            return observation.ResourceSummaryComplete && resource != null && resource.Kind == "vein" &&
                   resource.VeinType >= 1 && resource.VeinType <= 14 && resource.ItemId > 0 &&
                   resource.Amount == 0 && resource.VeinCount == 0;
        }
        public static bool CanClaimSystemResourceAbsent(VoyagerStarSnapshot star, int itemId) {
            if (star == null || itemId <= 0 || !string.Equals(star.ResourceVisibility, "observed", StringComparison.Ordinal) ||
                !star.ScanReady || !star.ResourceSummaryComplete || !string.Equals(star.ResourceSummaryScope, CompleteSystemResourceSummaryScope, StringComparison.Ordinal) ||
                star.Resources == null) return false;
            // The snapshot's flags were checked above, so a complete observation can be rebuilt
            // from them for CanClaimVeinResourceAbsent.
            VoyagerResourceObservation observation = new VoyagerResourceObservation(star.RequiredObserveLevel, true, true, true, string.Empty);
            bool exactItemSummaryFound = false;
            // Every entry for the item must be a zero vein summary, and at least one must exist. A
            // null entry anywhere, or a matching non-vein entry, refuses the claim.
            foreach (VoyagerResourceSummary resource in star.Resources) {
                if (resource == null) return false;
                if (resource.ItemId != itemId) continue;
                if (!CanClaimVeinResourceAbsent(observation, resource)) return false;
                exactItemSummaryFound = true;
            }
            return exactItemSummaryFound;
        }
        /// <summary>
        /// Reason priority is invalid input, then level, then pending scan, then incomplete
        /// summary; an empty string means fully observed.
        /// </summary>
        private static VoyagerResourceObservation Evaluate(int required, bool allowed, bool scanReady, bool complete, bool valid) => new VoyagerResourceObservation(required, allowed, scanReady, complete, !valid ? "invalid_observation_inputs" : !allowed ? "native_observation_level_required" : !scanReady ? "native_scan_pending" : !complete ? "native_resource_summary_incomplete" : string.Empty);
        private static bool IsFiniteDistance(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
    }
}
