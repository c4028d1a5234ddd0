/*
 * Decides whether a requested voyager route from an origin planet to a destination planet or star
 * can be budgeted from native game readings. It also provides a separate warper-count check and a
 * data model for mid-warp surface-recovery observations. ValidateRequest checks only the request's
 * shape and ranges. Evaluate copies the input into a snapshot, runs ValidateRequest, and then adds
 * coded blockers for identity, staleness, player state, warpers, travel time and energy; it
 * returns early only where later arithmetic would be meaningless. A non-empty JourneyId marks a
 * return leg, whose limits and floors come from locked input values rather than the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Pure native-input budget. It grants no credentials and issues no native actions.</summary>
    public static class VoyagerRouteBudgetPolicy
    {
        /// <summary>
        /// Outbound horizon bounds: the whole round trip must fit in
        /// MinimumFlightGameTicks..MaximumFlightGameTicks, and each leg must get at least
        /// MinimumLegGameTicks, so the smallest horizon of 7200 leaves exactly 3600 per leg.
        /// </summary>
        public const long MinimumFlightGameTicks = 7200, MaximumFlightGameTicks = 108000, MinimumLegGameTicks = 3600;
        /// <summary>
        /// Upper bound on extra warpers, shared by ValidateRequest, the return-leg original reserve
        /// check and VoyagerStoredWarperReservePolicy.
        /// </summary>
        public const int MaximumExtraWarperReserve = 18;
        public const long MinimumWarpGameTicksPerLeg = 180;
        /// <summary>
        /// Bounds for the declared arrival offset, which Evaluate adds to the distance only when
        /// the destination is a star without a planet.
        /// </summary>
        public const double MinimumArrivalOffsetMeters = 100000.0, MaximumArrivalOffsetMeters = 3000000.0;
        /// <summary>Exact single-leg session accumulator increment in PlayerNavigation.CheckAndPrepareWarp.</summary>
        public const float NativeWarpStateRisePerTick = 0.0055655558f;
        /// <summary>
        /// Converts per-second powers and speeds to per-tick amounts and tick counts throughout the
        /// budget.
        /// </summary>
        public const double TicksPerSecond = 60.0;

        /// <summary>
        /// Returns null when the request is acceptable and otherwise the first failing rule's
        /// message; only a null request throws. Checks run in a fixed order, so one bad request
        /// yields one message.
        /// </summary>
        public static string ValidateRequest(PreviewVoyagerRouteRequest request) {
            if (request == null) throw new ArgumentNullException("request");
            // Any non-empty JourneyId makes this a return leg, even before it is checked as a Guid
            // below.
            var returnLeg = !string.IsNullOrEmpty(request.JourneyId);
            // A return leg may not carry its own wall-seconds value at all, even one that would
            // pass the explicit-window check.
            if (!VoyagerWallWindowPolicy.ValidExplicit(request.MaximumRoundTripWallSeconds) || (returnLeg && request.MaximumRoundTripWallSeconds != null))
                return "Explicit outbound wall seconds must be600..86400; a return inherits its protected original/effective deadline.";
            Guid parsed;
            if (returnLeg && !Guid.TryParse(request.JourneyId, out parsed)) return "A return must name the exact protected journey identifier.";
            // Destination planet zero means the destination is a star, which then must be
            // positive. A positive destination planet may come with star zero or an explicit star,
            // and it must differ from the origin.
            if (request.PlanetId <= 0 || request.DestinationPlanetId < 0 || request.DestinationStarId < 0 ||
                (request.DestinationPlanetId == 0 && request.DestinationStarId <= 0) || request.PlanetId == request.DestinationPlanetId)
                return "Use a positive origin planet and either a different positive destination planet or an explicit positive destination star with planet zero.";
            if (request.StateHashVersion != 1 || string.IsNullOrWhiteSpace(request.ExpectedPlayerStateHash) || string.IsNullOrWhiteSpace(request.ExpectedCatalogStateHash))
                return "State-hash version 1 and both exact inspected state hashes are required.";
            // Outbound only, because a return leg takes its horizon from the input. The reserve
            // must leave at least 3600 ticks for the outbound part: with a maximum of 10000, the
            // reserve may be 3600 through 6400.
            if (!returnLeg && (request.MaximumFlightGameTicks < MinimumFlightGameTicks || request.MaximumFlightGameTicks > MaximumFlightGameTicks ||
                request.ReturnReserveGameTicks < MinimumLegGameTicks || request.ReturnReserveGameTicks > request.MaximumFlightGameTicks - MinimumLegGameTicks))
                return "The whole return-trip horizon must be 7200 through 108000 game ticks, with at least 3600 ticks reserved for each leg.";
            // For an outbound request, the per-leg warp cap is the smaller of the two leg
            // horizons. For example, a maximum of 10000 with a reserve of 4000 gives min(6000,
            // 4000) = 4000. A return leg only gets the global ceiling here, and Evaluate later
            // bounds it by the locked return-leg limit.
            if (request.MaximumWarpGameTicksPerLeg < MinimumWarpGameTicksPerLeg ||
                request.MaximumWarpGameTicksPerLeg > (returnLeg ? MaximumFlightGameTicks : Math.Min(request.MaximumFlightGameTicks - request.ReturnReserveGameTicks, request.ReturnReserveGameTicks)))
                return "Each native warp interval must be at least 180 ticks and fit inside both explicitly reserved leg horizons.";
            if (!IsFinite(request.MaximumArrivalOffsetMeters) || request.MaximumArrivalOffsetMeters < MinimumArrivalOffsetMeters || request.MaximumArrivalOffsetMeters > MaximumArrivalOffsetMeters)
                return "The declared maximum arrival offset must be finite and from 100000 through 3000000 game meters.";
            // Ratio of current core energy to core capacity that Evaluate requires at departure
            // and that feeds the return core minimum.
            if (!IsFinite(request.MinimumCoreEnergyRatio) || request.MinimumCoreEnergyRatio < 0.8 || request.MinimumCoreEnergyRatio > 1.0)
                return "Minimum core-energy ratio must be finite and from 0.8 through 1.0.";
            if (request.ExtraWarperReserve < 0 || request.ExtraWarperReserve > MaximumExtraWarperReserve)
                return "Extra warper reserve must be from 0 through 18, in addition to the two normal leg entries.";
            return null;
        }

        /// <summary>
        /// Always returns a snapshot and never signals failure by throwing, except for null
        /// arguments. Most failures add a blocker and continue, so one call reports every
        /// independent problem. Early returns happen only for an invalid request, an unverifiable
        /// return reserve, invalid native inputs or an arithmetic overflow, and these leave
        /// BudgetComputed unset.
        /// </summary>
        public static VoyagerRouteBudgetSnapshot Evaluate(VoyagerRouteBudgetInput input, PreviewVoyagerRouteRequest request) {
            if (input == null) throw new ArgumentNullException("input");
            if (request == null) throw new ArgumentNullException("request");
            var returnLeg = !string.IsNullOrEmpty(request.JourneyId);
            // The snapshot is filled before any validation, so even a blocked result echoes the
            // inputs. Non-finite doubles are recorded as zero rather than copied.
            var result = new VoyagerRouteBudgetSnapshot {
                MaximumRoundTripWallSeconds = request.MaximumRoundTripWallSeconds,
                SessionId = input.SessionId, OriginPlanetId = input.OriginPlanetId, OriginStarId = input.OriginStarId,
                DestinationPlanetId = input.DestinationPlanetId, DestinationStarId = input.DestinationStarId, CapturedAtGameTick = input.CapturedAtGameTick,
                PlayerStateHash = input.PlayerStateHash, CatalogStateHash = input.CatalogStateHash,
                DestinationVisible = input.DestinationVisible, DestinationIsStarOnly = input.DestinationIsStarOnly,
                ProtectedRemainingJourneyGameTicks = returnLeg ? input.ProtectedRemainingJourneyGameTicks : null,
                IsReturnLeg = returnLeg, BudgetBasis = returnLeg
                    ? "finite_native_single_return_and_locked_journey_v3"
                    : "finite_native_warp_duration_and_explicit_return_recharge_v2", RequiresReturnCoreRecharge = !returnLeg,
                DistanceMeters = FiniteOrZero(input.DistanceMeters), DistanceLightYears = FiniteOrZero(input.DistanceMeters / 2400000.0),
                ThrusterLevel = input.ThrusterLevel, MaxSailSpeed = FiniteOrZero(input.MaxSailSpeed), MaxWarpSpeed = FiniteOrZero(input.MaxWarpSpeed),
                CoreEnergyJoules = FiniteOrZero(input.CoreEnergyJoules), CoreCapacityJoules = FiniteOrZero(input.CoreCapacityJoules),
                MinimumCoreEnergyRatio = FiniteOrZero(request.MinimumCoreEnergyRatio),
                CoreGenerationLowerBoundWatts = FiniteOrZero(input.CoreGenerationLowerBoundWatts), NativeWarperCount = input.NativeWarperCount,
                PackageWarperCount = input.PackageWarperCount, AutoReplenishWarper = input.AutoReplenishWarper,
                MaximumFlightGameTicks = returnLeg ? input.RemainingJourneyGameTicks : request.MaximumFlightGameTicks,
                ReturnReserveGameTicks = returnLeg ? 0 : request.ReturnReserveGameTicks, MaximumWarpGameTicksPerLeg = request.MaximumWarpGameTicksPerLeg,
                MaximumArrivalOffsetMeters = FiniteOrZero(request.MaximumArrivalOffsetMeters),
            };
            var requestError = ValidateRequest(request);
            // A request error stops evaluation before any input is trusted, so the result carries
            // exactly this one blocker.
            if (requestError != null) { Block(result, "invalid_voyager_request", requestError); return result; }
            if (returnLeg) {
                // A failed verification only blocks and continues. The reserve checks below still
                // run, so both problems can be reported together.
                if (!input.ReturnJourneyVerified || !string.Equals(request.JourneyId, input.ReturnJourneyId, StringComparison.Ordinal))
                    Block(result, "return_journey_not_verified", "The exact active protected journey, unexpired deadline and original remote/home direction must be freshly verified by the native reader.");
                // Each of these values is locked in the input for the return leg. The remaining
                // horizon must contain the single return leg, stay under the global ceiling and
                // match the projection of the protected remaining ticks when those are present.
                // Every locked energy floor must be positive and finite. The requested warp cap
                // may not exceed the return-leg limit.
                if (input.ReturnLegMaximumGameTicks < MinimumLegGameTicks || input.RemainingJourneyGameTicks < input.ReturnLegMaximumGameTicks ||
                    input.RemainingJourneyGameTicks > MaximumFlightGameTicks ||
                    (input.ProtectedRemainingJourneyGameTicks != null &&
                    VoyagerReturnHorizonProjection.PlanTicks(input.ProtectedRemainingJourneyGameTicks.Value, input.ReturnLegMaximumGameTicks) != input.RemainingJourneyGameTicks) ||
                    input.OriginalExtraWarperReserve < 0 || input.OriginalExtraWarperReserve > MaximumExtraWarperReserve ||
                    !Positive(input.LockedReturnEnergyFloorJoules) || !Positive(input.LockedWithdrawalReserveJoules) ||
                    !Positive(input.LockedReturnCoreMinimumJoules) ||
                    request.MaximumWarpGameTicksPerLeg > input.ReturnLegMaximumGameTicks)
                {
                    Block(result, "return_journey_reserve_invalid", "The protected remaining horizon, single return-leg limit and finite energy/core/extra-warper floors cannot be replaced by client declarations.");
                    return result;
                }
            }
            // The outbound leg gets the horizon minus the reserve kept for the return; a return
            // leg gets its locked limit.
            result.OutboundMaximumGameTicks = returnLeg ? input.ReturnLegMaximumGameTicks : request.MaximumFlightGameTicks - request.ReturnReserveGameTicks;
            // An outbound trip needs one warper per leg plus extras: an extra reserve of 3 gives 2
            // + 3 = 5. A return needs one entry plus the larger of the requested and original
            // extras, so a request cannot lower the original reserve.
            result.RequiredWarpers = returnLeg ? 1 + Math.Max(request.ExtraWarperReserve, input.OriginalExtraWarperReserve) : 2 + request.ExtraWarperReserve;
            result.TechnologyAllowsWarp = input.ThrusterLevel >= 3;
            if (!result.TechnologyAllowsWarp) Block(result, "warp_technology_required", "Native mecha thrusterLevel must be at least 3 before a cross-star warp entry.");
            // Binds the live reading to the request. Planet ids must match exactly, the stars must
            // be distinct and positive, star-only status must agree with destination planet zero,
            // an explicit star must match, and a star-only destination flagged as a gas giant is
            // refused.
            if (input.OriginPlanetId != request.PlanetId || input.DestinationPlanetId != request.DestinationPlanetId ||
                input.OriginStarId <= 0 || input.DestinationStarId <= 0 || input.OriginStarId == input.DestinationStarId ||
                input.DestinationIsStarOnly != (request.DestinationPlanetId == 0) ||
                (request.DestinationStarId > 0 && input.DestinationStarId != request.DestinationStarId) ||
                (input.DestinationIsStarOnly && input.DestinationIsGasGiant)) Block(result, "cross_star_route_identity_invalid", "Bind the exact origin and either its legally visible destination planet or an explicit different target star, without inventing hidden planets.");
            if (!input.DestinationVisible) Block(result, "destination_not_natively_visible", "The target star or explicit planet is not legally visible; hidden data cannot establish destination visibility.");
            if (!input.DestinationIsStarOnly && input.DestinationIsGasGiant) Block(result, "destination_not_landable", "An explicitly selected planet must be a normal solid-planet landing destination.");
            if (!string.Equals(input.PlayerStateHash, request.ExpectedPlayerStateHash, StringComparison.Ordinal)) Block(result, "stale_player_state", "The live player state changed after inspection; inspect and preview again.");
            if (!string.Equals(input.CatalogStateHash, request.ExpectedCatalogStateHash, StringComparison.Ordinal)) Block(result, "stale_catalog_state", "The legally visible catalogue changed after inspection; inspect and preview again.");
            // The checks from here on share no early return, so every failing player-state
            // condition becomes its own blocker.
            if (!input.IsAlive || !input.IsGrounded || !input.ControllerEnabled) Block(result, "grounded_live_player_required", "Departure requires an alive, grounded player with the native controller enabled.");
            if (!input.PlayerOrderIdle || !input.BuildUiIdle) Block(result, "native_movement_channel_busy", "A native player order or build preview still owns the movement channel.");
            if (input.NativeGuideRunning) Block(result, "native_guide_energy_mode_active", "Tutorial flight changes native energy accounting; this ordinary-flight budget does not adopt it.");
            // All later arithmetic divides by speeds and capacity, so invalid values stop
            // evaluation before any budget is produced.
            if (!InputsAreFiniteAndValid(input))
            {
                Block(result, "invalid_native_budget_inputs", "Native distance, speed, energy, fuel, generation, coefficients or warper counts are invalid or non-finite; no budget was calculated.");
                return result;
            }
            // Package warpers count only when auto-replenish is on. The sum is done in long and
            // clamped to int.MaxValue so it cannot wrap.
            result.AvailableWarpers = (int)Math.Min(int.MaxValue, (long)input.NativeWarperCount + (long)(input.AutoReplenishWarper ? input.PackageWarperCount : 0));
            result.WarperReserveSufficient = result.AvailableWarpers >= result.RequiredWarpers;
            if (!result.WarperReserveSufficient) Block(result, "warper_reserve_insufficient", returnLeg ? "Native available warpers must cover the single original return entry and the larger original/requested extra reserve." : "Real native warp-storage items plus proved native auto-replenishment must cover both leg entries and the declared extra reserve.");

            // startTarget is the raw entry energy compared with current core energy.
            // startThreshold scales it by the consumption coefficient and drives the ramp energy.
            // keepingPerTick is in fact a per-second power, which is why it is later divided by
            // TicksPerSecond.
            var startTarget = input.WarpStartPowerPerSpeed * input.MaxWarpSpeed;
            var startThreshold = startTarget * input.EnergyConsumptionCoefficient;
            var keepingPerTick = input.WarpKeepingPowerPerSpeed * input.MaxWarpSpeed * input.EnergyConsumptionCoefficient;
            var startRamp = BuildNativeStartRamp();
            // Start energy is the scaled threshold times the summed cubic ramp, converted from
            // per-second power to energy over the ramp's ticks.
            var startEnergy = startThreshold * startRamp.Sum() / TicksPerSecond;
            // The landing buffer is the larger of 1.5 core capacities and a sail-thrust term. It
            // is counted once per leg inside legReserve.
            var landingBuffer = Math.Max(input.CoreCapacityJoules * 1.5, 3.0 * input.ThrustPowerPerAcceleration * input.EnergyConsumptionCoefficient * input.MaxSailSpeed * 2.5);
            var withdrawalReserve = Math.Max(input.CoreCapacityJoules, startTarget);
            if (returnLeg) withdrawalReserve = Math.Max(withdrawalReserve, input.LockedWithdrawalReserveJoules);
            // One leg costs the start ramp, keeping power over the full allowed warp ticks and a
            // landing buffer. For example, keeping 6000 W with 180 ticks adds 6000 * 180 / 60 =
            // 18000 J.
            var legReserve = startEnergy + keepingPerTick * request.MaximumWarpGameTicksPerLeg / TicksPerSecond + landingBuffer;
            // An outbound trip must carry energy for the return leg as well, so its required
            // energy counts the leg twice. A return leg counts it once, raised to the locked
            // floor.
            var returnReserve = returnLeg ? 0.0 : legReserve;
            var requiredEnergy = legReserve + returnReserve + withdrawalReserve;
            if (returnLeg) requiredEnergy = Math.Max(requiredEnergy, input.LockedReturnEnergyFloorJoules);
            var available = input.CoreEnergyJoules + input.ReactorEnergyJoules + input.FuelStorageEnergyJoules;
            // For a star-only destination, the worst-case arrival offset is added because no
            // planet fixes the endpoint.
            var bodyDistance = input.DistanceMeters + (input.DestinationIsStarOnly ? request.MaximumArrivalOffsetMeters : 0.0);
            var maximumSpeed = input.MaxWarpSpeed + input.MaxSailSpeed;
            // Assumes the full warp plus sail speed for the whole distance, so this is a lower
            // bound. For example, 24000000 m at 400000 m/s gives 60 s, which is 3600 ticks.
            var optimisticTicks = Math.Ceiling(bodyDistance / maximumSpeed * TicksPerSecond);
            var numbers = new[] { startTarget, startThreshold, keepingPerTick, startEnergy, landingBuffer, withdrawalReserve, legReserve, returnReserve, requiredEnergy, available, bodyDistance, maximumSpeed, optimisticTicks };
            // Any non-finite intermediate value, or a tick count too large to cast to long safely,
            // discards the whole budget instead of reporting partial figures.
            if (numbers.Any(value => !IsFinite(value)) || optimisticTicks >= (double)(long.MaxValue / 2))
            {
                Block(result, "native_budget_overflow", "Finite native inputs overflowed the route calculation; no partial budget is usable.");
                return result;
            }
            var coreRequirement = RequiredCoreBuffer(input, request.MaximumWarpGameTicksPerLeg, startTarget, startThreshold, keepingPerTick, startRamp);
            // The return core minimum is the highest of the declared ratio of capacity, the
            // simulated start buffer and an energy amount just above the entry threshold. A return
            // leg also cannot go below its locked minimum.
            var returnCoreMinimum = Math.Max(request.MinimumCoreEnergyRatio * input.CoreCapacityJoules, Math.Max(coreRequirement.Item1, StrictEntryFloor(startTarget)));
            if (returnLeg) returnCoreMinimum = Math.Max(returnCoreMinimum, input.LockedReturnCoreMinimumJoules);
            if (!IsFinite(coreRequirement.Item1) || !IsFinite(coreRequirement.Item2) || !IsFinite(returnCoreMinimum))
            {
                Block(result, "native_budget_overflow", "The single-leg core/recharge calculation overflowed; no partial budget is usable.");
                return result;
            }
            result.BudgetComputed = true;
            result.AvailableEnergyJoules = available;
            result.RequiredEnergyJoules = requiredEnergy;
            result.OutboundEnergyBudgetJoules = legReserve;
            result.ReturnEnergyBudgetJoules = returnReserve;
            // Landing reserve reports a buffer for each leg counted, so it is doubled for an
            // outbound trip.
            result.LandingReserveJoules = landingBuffer * (returnLeg ? 1.0 : 2.0);
            result.WithdrawalReserveJoules = withdrawalReserve;
            result.WarpStartEnergyThresholdJoules = startTarget;
            result.WarpStartEnergyUpperBoundJoules = startEnergy;
            result.WarpKeepingPowerUpperBoundWatts = keepingPerTick;
            result.MinimumFlightGameTicksAtMaximumSpeed = (returnLeg ? 1L : 2L) * (long)optimisticTicks;
            // The optimistic time must fit both the outbound horizon and, for an outbound trip,
            // the return reserve, since the return covers the same distance.
            if (optimisticTicks > result.OutboundMaximumGameTicks || (!returnLeg && optimisticTicks > request.ReturnReserveGameTicks)) Block(result, "route_exceeds_even_maximum_speed_horizon", "Even the optimistic maximum-speed time for the declared distance envelope exceeds a whole reserved leg.");
            if (optimisticTicks > request.MaximumWarpGameTicksPerLeg) Block(result, "route_exceeds_finite_warp_duration", "Even the optimistic maximum-speed time for the declared distance envelope exceeds the locked native-warp duration; it cannot prove safe travel time.");
            // Strictly greater, which matches StrictEntryFloor adding at least 1 J to the
            // threshold.
            result.NativeWarpEntryEnergySufficient = input.CoreEnergyJoules > startTarget;
            if (!result.NativeWarpEntryEnergySufficient) Block(result, "native_warp_start_energy_insufficient", "The native entry gate requires current core energy strictly greater than warpStartPowerPerSpeed times maxWarpSpeed.");
            // The 1e-12 tolerance keeps a core that is exactly at the ratio from failing because
            // of division rounding.
            if (input.CoreEnergyJoules / input.CoreCapacityJoules + 1e-12 < request.MinimumCoreEnergyRatio)
                Block(result, "core_energy_ratio_insufficient", "Current core-energy ratio is below the declared departure minimum.");
            result.StoredEnergySufficient = available >= requiredEnergy;
            if (!result.StoredEnergySufficient) Block(result, "fuel_energy_reserve_insufficient", "Current core, unspent reactor energy and already loaded native fuel do not cover outbound, return and withdrawal reserves.");
            result.CoreBufferRequiredJoules = coreRequirement.Item1;
            result.ReturnCoreEnergyMinimumJoules = returnCoreMinimum;
            // The peak simulated debt must fit in the core, the starting debt must already be in
            // the core, and the return minimum must be reachable within capacity. A return leg
            // must also already hold that minimum.
            result.CoreBufferSufficient = coreRequirement.Item2 <= input.CoreCapacityJoules && coreRequirement.Item1 <= input.CoreEnergyJoules &&
                returnCoreMinimum <= input.CoreCapacityJoules && (!returnLeg || input.CoreEnergyJoules >= returnCoreMinimum);
            if (!result.CoreBufferSufficient) Block(result, "core_buffer_or_generation_insufficient", "Native core capacity, current charge or conservative generation cannot sustain one finite warp leg and its declared return-recharge minimum.");
            // The hash covers every input and request field, so any change in the readings or the
            // request yields a different route hash.
            result.RouteStateHash = BuildRouteStateHash(input, request);
            if (request.MaximumRoundTripWallSeconds != null)
                result.RouteStateHash = CanonicalStateHash.Combine("voyager-explicit-wall-v1", result.RouteStateHash, request.MaximumRoundTripWallSeconds.Value);
            // Sufficient only when no blocker of any kind was added, including the non-fatal ones
            // above.
            result.BudgetSufficient = result.Blockers.Count == 0;
            return result;
        }

        /// <summary>
        /// Walks the warp ticks backwards to find the core energy needed at each tick so that no
        /// later tick runs short, letting per-tick generation pay down future debt. For two ticks
        /// with demands d0 and d1 and generation g, the result is d0 + max(0, d1 - g). Item1 is the
        /// debt at entry, floored just above the threshold; Item2 is the peak debt, which must fit
        /// in the capacity.
        /// </summary>
        private static Tuple<double, double> RequiredCoreBuffer(VoyagerRouteBudgetInput input, long warpTicks, double threshold, double startThreshold, double keepingPower, double[] startRamp) {
            double debt = 0.0, maximum = 0.0;
            var generationPerTick = input.CoreGenerationLowerBoundWatts / TicksPerSecond;
            for (long tick = warpTicks - 1; tick >= 0; tick--) {
                // Ramp power applies only during the first startRamp.Length ticks; after that only
                // keeping power remains.
                var startPower = tick < startRamp.Length ? startThreshold * startRamp[(int)tick] : 0.0;
                var demandPerTick = (keepingPower + startPower) / TicksPerSecond;
                debt = demandPerTick + Math.Max(0.0, debt - generationPerTick);
                maximum = Math.Max(maximum, debt);
            }
            // The entry debt must also exceed the strict entry threshold even when generation
            // covers the flight.
            debt = Math.Max(debt, StrictEntryFloor(threshold));
            return Tuple.Create(debt, Math.Max(maximum, debt));
        }

        private static double StrictEntryFloor(double threshold) {
            // Adds at least 1 J, or a relative 1e-12 margin for large thresholds, so that "greater
            // than" holds under floating-point rounding. For example, a threshold of 1000 gives
            // 1001.
            return threshold + Math.Max(1.0, threshold * 1e-12);
        }

        private static double[] BuildNativeStartRamp() {
            var list = new List<double>();
            // Math.Min caps the last step at exactly 1, so the loop always ends and its final
            // entry is the smallest positive remainder.
            for (var state = 0f; state < 1f; state = Math.Min(1f, state + NativeWarpStateRisePerTick)) {
                var remaining = 1f - state;
                list.Add(Math.Pow(remaining, 3.0));
            }
            return list.ToArray();
        }

        private static string BuildRouteStateHash(VoyagerRouteBudgetInput input, PreviewVoyagerRouteRequest request) {
            return CanonicalStateHash.Combine("voyager-route-budget-native-warp-recharge-v2",
                input.SessionId, input.NativeVersion, input.OriginPlanetId, input.OriginStarId, input.DestinationPlanetId, input.DestinationStarId, input.CapturedAtGameTick, input.PlayerStateHash, input.CatalogStateHash,
                input.DestinationVisible, input.DestinationIsGasGiant, input.DestinationIsStarOnly, HashNumber(input.DistanceMeters), input.IsAlive, input.IsGrounded, input.ControllerEnabled,
                input.PlayerOrderIdle, input.BuildUiIdle, input.NativeGuideRunning, input.ThrusterLevel, HashNumber(input.MaxSailSpeed), HashNumber(input.MaxWarpSpeed), HashNumber(input.CoreEnergyJoules),
                HashNumber(input.CoreCapacityJoules), HashNumber(input.ReactorEnergyJoules), HashNumber(input.FuelStorageEnergyJoules), HashNumber(input.CoreGenerationLowerBoundWatts), HashNumber(input.WarpKeepingPowerPerSpeed), HashNumber(input.WarpStartPowerPerSpeed),
                HashNumber(input.EnergyConsumptionCoefficient), HashNumber(input.ThrustPowerPerAcceleration), input.NativeWarperCount, input.PackageWarperCount, input.AutoReplenishWarper, input.ReturnJourneyVerified, input.ReturnJourneyId, input.ReturnLegMaximumGameTicks, input.RemainingJourneyGameTicks,
                input.ProtectedRemainingJourneyGameTicks, HashNumber(input.LockedReturnEnergyFloorJoules), HashNumber(input.LockedWithdrawalReserveJoules), HashNumber(input.LockedReturnCoreMinimumJoules), input.OriginalExtraWarperReserve, request.PlanetId, request.DestinationPlanetId, request.DestinationStarId, request.ExpectedPlayerStateHash, request.ExpectedCatalogStateHash, request.StateHashVersion, request.MaximumFlightGameTicks,
                request.ReturnReserveGameTicks, request.MaximumWarpGameTicksPerLeg, HashNumber(request.MaximumArrivalOffsetMeters), HashNumber(request.MinimumCoreEnergyRatio), request.ExtraWarperReserve, request.JourneyId);
        }
        /// <summary>
        /// Round-trip formatting with the invariant culture makes the hashed text for a double
        /// exact and independent of locale.
        /// </summary>
        private static string HashNumber(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Speeds, capacity, powers and coefficients must be finite and positive. Energies and
        /// generation may be zero. Core energy may not exceed capacity, and native warpers are
        /// capped at 20.
        /// </summary>
        private static bool InputsAreFiniteAndValid(VoyagerRouteBudgetInput input) {
            return Positive(input.DistanceMeters) && Positive(input.MaxSailSpeed) && Positive(input.MaxWarpSpeed) &&
                Positive(input.CoreCapacityJoules) && Nonnegative(input.CoreEnergyJoules) && input.CoreEnergyJoules <= input.CoreCapacityJoules &&
                Nonnegative(input.ReactorEnergyJoules) && Nonnegative(input.FuelStorageEnergyJoules) && Nonnegative(input.CoreGenerationLowerBoundWatts) &&
                Positive(input.WarpKeepingPowerPerSpeed) && Positive(input.WarpStartPowerPerSpeed) && Positive(input.EnergyConsumptionCoefficient) &&
                Positive(input.ThrustPowerPerAcceleration) && input.NativeWarperCount >= 0 && input.NativeWarperCount <= 20 && input.PackageWarperCount >= 0;
        }
        /// <summary>
        /// Blockers accumulate in call order, and BudgetSufficient depends only on whether the list
        /// is empty.
        /// </summary>
        private static void Block(VoyagerRouteBudgetSnapshot result, string code, string message) { result.Blockers.Add(new VoyagerRouteBlocker { Code = code, Message = message }); }
        private static bool Positive(double value) { return IsFinite(value) && value > 0.0; }
        private static bool Nonnegative(double value) { return IsFinite(value) && value >= 0.0; }
        /// <summary>
        /// Used only for values echoed into the snapshot. The budget math instead rejects
        /// non-finite values through InputsAreFiniteAndValid and the overflow checks.
        /// </summary>
        private static double FiniteOrZero(double value) { return IsFinite(value) ? value : 0.0; }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>Pure native two-bucket arithmetic. It never seeds, counts or consumes package items.</summary>
    public sealed class VoyagerStoredWarperReserveDecision {
        /// <summary>
        /// Set only when the native count covers the required total; an invalid input leaves it
        /// false and RequiredWarpers null.
        /// </summary>
        public bool Proved { get; internal set; }
        public int? RequiredWarpers { get; internal set; }
        public string Code { get; internal set; }
        public string Message { get; internal set; }
    }

    public static class VoyagerStoredWarperReservePolicy {
        /// <summary>
        /// Counts only native warpers against the current entry, remaining return entries and
        /// extras. For example, 4 native warpers with 1 current, 1 return and 2 extra entries
        /// require 4, which is proved.
        /// </summary>
        public static VoyagerStoredWarperReserveDecision Evaluate(int nativeCount, int currentEntries, int returnEntries, int extra) {
            // Summed in long so that large counts can be rejected against int.MaxValue instead of
            // wrapping.
            var required = (long)currentEntries + returnEntries + extra;
            // At least one current entry is mandatory, and extras share the route policy's upper
            // bound of 18.
            if (nativeCount < 0 || currentEntries < 1 || returnEntries < 0 || extra < 0 || extra > VoyagerRouteBudgetPolicy.MaximumExtraWarperReserve || required > int.MaxValue)
                return new VoyagerStoredWarperReserveDecision { Code = "invalid_remaining_warper_reserve", Message = "Real native counts and all remaining entry reservations must be valid; the current entry is included." };
            return new VoyagerStoredWarperReserveDecision { Proved = nativeCount >= required, RequiredWarpers = (int)required,
                Code = nativeCount >= required ? null : "warper_return_reserve_insufficient",
                Message = nativeCount >= required ? null : "Real native warpers must cover this leg, remaining return entries and declared extras; package items are not reserved here." };
        }
    }

    /// <summary>Pure native-observation model for a mid-warp surface return. No coordinate may be invented.</summary>
    public sealed class VoyagerSurfaceRecoveryFacts {
        /// <summary>
        /// Plain settable observations with no validation here. The energy fields are nullable, so
        /// an absent reading stays distinguishable from zero.
        /// </summary>
        public long GameTick { get; set; }
        public DateTimeOffset NowUtc { get; set; }
        public bool ExactSourceWorldAndScene { get; set; }
        public bool NativeModesCostsAndOrderProved { get; set; }
        public string NativeModeBlocker { get; set; }
        public bool CurrentTerrainSupportProved { get; set; }
        public bool DryLandingPatchProved { get; set; }
        public bool StrictGroundedWalkWithZeroTail { get; set; }
        public bool OriginalOrderAbsent { get; set; }
        public double DistanceFromSourceMeters { get; set; }
        public double DistanceToTargetMeters { get; set; }
        /// <summary>
        /// Carries the original journey's budget facts alongside the current observation.
        /// </summary>
        public VoyagerLocalActionBudgetFacts OriginalJourney { get; set; }
        public double? CoreEnergyJoules { get; set; }
        public double? PerNativeTickEnergyJoules { get; set; }
        /// <summary>
        /// Defaults to one second when a caller does not set it.
        /// </summary>
        public double StopWallPatienceSeconds { get; set; } = 1;
    }
}
