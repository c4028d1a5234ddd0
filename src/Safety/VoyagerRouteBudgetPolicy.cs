/*
 * Turns a client's cross-star voyage request and natively read player, mecha and journey facts
 * into a budget snapshot. The snapshot holds either computed energy, warper and time figures or a
 * list of blockers. ValidateRequest checks the request alone and returns a message or null.
 * Evaluate echoes the inputs first, calls ValidateRequest, then adds a blocker for each failed
 * gate, returning early only where later arithmetic would be meaningless. A non-empty JourneyId
 * makes the request the single return leg of a locked journey; otherwise it is an outbound leg
 * that must also pay for its return. The route hash binds every input that fed the decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Stateless; every method is static and works only on its arguments.
    /// </summary>
    public static class VoyagerRouteBudgetPolicy
    {
        /// <summary>
        /// Tick constants are game ticks at 60 per second (TicksPerSecond), so 7200 ticks is two
        /// minutes and 108000 is thirty minutes of game time.
        /// </summary>
        public const long MinimumFlightGameTicks = 7200;
        public const long MaximumFlightGameTicks = 108000;
        public const long MinimumLegGameTicks = 3600;
        /// <summary>
        /// Extra warpers beyond the per-leg entries; InputsAreFiniteAndValid also caps the native
        /// warper count at this plus 2.
        /// </summary>
        public const int MaximumExtraWarperReserve = 18;
        public const long MinimumWarpGameTicksPerLeg = 180;
        public const double MinimumArrivalOffsetMeters = 100000;
        public const double MaximumArrivalOffsetMeters = 3000000;
        /// <summary>
        /// Float increase of the warp state per tick used by BuildNativeStartRamp; its reciprocal
        /// is about 179.7, which gives a start ramp of 180 ticks.
        /// </summary>
        public const float NativeWarpStateRisePerTick = 0.0055655558f;
        public const double TicksPerSecond = 60;

        /// <summary>
        /// Checks only the request's own fields in a fixed order and returns the first failing
        /// rule's message, or null when all pass; it throws only on a null request. Evaluate reuses
        /// it, so any message here becomes the invalid_voyager_request blocker.
        /// </summary>
        public static string ValidateRequest(PreviewVoyagerRouteRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A non-empty JourneyId marks a return leg; a return inherits deadline, surface work
            // and horizon from the locked journey, so those fields must stay unset or zero.
            bool isReturn = !string.IsNullOrEmpty(request.JourneyId);
            if (!VoyagerWallWindowPolicy.ValidExplicit(request.MaximumRoundTripWallSeconds)
                || isReturn && request.MaximumRoundTripWallSeconds.HasValue)
                return "Explicit outbound wall seconds must be600..86400; a return inherits its protected original/effective deadline.";
            // 5184000 ticks at 60 per second is 24 hours of game time.
            if (request.PlannedSurfaceWorkGameTicks < 0
                || request.PlannedSurfaceWorkGameTicks > 5184000
                || isReturn && request.PlannedSurfaceWorkGameTicks != 0)
                return "Planned surface work must be a finite outbound allowance; a return inherits the original journey.";
            if (isReturn && !Guid.TryParse(request.JourneyId, out _))
                return "A return must name the exact protected journey identifier.";
            // Planet zero means star-only: PlanetId 5, DestinationPlanetId 0 and DestinationStarId
            // 3 pass, while planet 0 with star 0 fails. A positive destination planet may leave
            // the star at zero.
            if (request.PlanetId <= 0
                || request.DestinationPlanetId < 0
                || request.DestinationStarId < 0
                || request.DestinationPlanetId == 0 && request.DestinationStarId <= 0
                || request.PlanetId == request.DestinationPlanetId)
                return "Use a positive origin planet and either a different positive destination planet or an explicit positive destination star with planet zero.";
            if (request.StateHashVersion != 1 || string.IsNullOrWhiteSpace(request.ExpectedPlayerStateHash) ||
                string.IsNullOrWhiteSpace(request.ExpectedCatalogStateHash))
                return "State-hash version 1 and both exact inspected state hashes are required.";
            // Only outbound requests carry their own horizon. The reserve is the return leg and
            // the remainder is the outbound leg, each at least 3600 ticks. With
            // MaximumFlightGameTicks 7200 the reserve must be exactly 3600; with 10000 it may
            // range from 3600 to 6400.
            if (!isReturn
                && (request.MaximumFlightGameTicks < MinimumFlightGameTicks
                    || request.MaximumFlightGameTicks > MaximumFlightGameTicks
                    || request.ReturnReserveGameTicks < MinimumLegGameTicks
                    || request.ReturnReserveGameTicks > request.MaximumFlightGameTicks - MinimumLegGameTicks))
                return "The whole return-trip horizon must be 7200 through 108000 game ticks, with at least 3600 ticks reserved for each leg.";
            // Outbound: the per-leg warp cap must fit the shorter leg, e.g. flight 10000 and
            // reserve 4000 give min(6000, 4000) = 4000. Return: only the 108000 cap applies here;
            // Evaluate later compares the cap with the verified return-leg limit.
            if (request.MaximumWarpGameTicksPerLeg < MinimumWarpGameTicksPerLeg
                || request.MaximumWarpGameTicksPerLeg > (isReturn
                    ? MaximumFlightGameTicks
                    : Math.Min(request.MaximumFlightGameTicks - request.ReturnReserveGameTicks, request.ReturnReserveGameTicks)))
                return "Each native warp interval must be at least 180 ticks and fit inside both explicitly reserved leg horizons.";
            if (!IsFinite(request.MaximumArrivalOffsetMeters)
                || request.MaximumArrivalOffsetMeters < MinimumArrivalOffsetMeters
                || request.MaximumArrivalOffsetMeters > MaximumArrivalOffsetMeters)
                return "The declared maximum arrival offset must be finite and from 100000 through 3000000 game meters.";
            if (!IsFinite(request.MinimumCoreEnergyRatio) || request.MinimumCoreEnergyRatio < 0.8 || request.MinimumCoreEnergyRatio > 1.0)
                return "Minimum core-energy ratio must be finite and from 0.8 through 1.0.";
            if (request.ExtraWarperReserve < 0 || request.ExtraWarperReserve > MaximumExtraWarperReserve)
                return "Extra warper reserve must be from 0 through 18, in addition to the two normal leg entries.";
            return null;
        }

        /// <summary>
        /// Builds the snapshot in stages: echo, validation, outbound horizon, return-journey
        /// verification, identity and live-state gates, then energy, time and core-buffer
        /// arithmetic. Blockers accumulate, so a caller sees every failed gate at once. The early
        /// returns cover an invalid request, unusable return reserves, invalid native inputs and
        /// overflow, where no later figure could be trusted.
        /// </summary>
        public static VoyagerRouteBudgetSnapshot Evaluate(VoyagerRouteBudgetInput input,
            PreviewVoyagerRouteRequest request)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (request == null) throw new ArgumentNullException(nameof(request));
            bool isReturn = !string.IsNullOrEmpty(request.JourneyId);
            // Filled before validation so that even a blocked snapshot reports what was asked and
            // read; doubles pass through FiniteOrZero so NaN or infinity never reaches the output.
            var result = new VoyagerRouteBudgetSnapshot
            {
                MaximumRoundTripWallSeconds = request.MaximumRoundTripWallSeconds,
                SessionId = input.SessionId,
                OriginPlanetId = input.OriginPlanetId,
                OriginStarId = input.OriginStarId,
                DestinationPlanetId = input.DestinationPlanetId,
                DestinationStarId = input.DestinationStarId,
                CapturedAtGameTick = input.CapturedAtGameTick,
                ProtectedRemainingJourneyGameTicks = isReturn
                    ? input.ProtectedRemainingJourneyGameTicks
                    : null,
                PlayerStateHash = input.PlayerStateHash,
                CatalogStateHash = input.CatalogStateHash,
                DestinationVisible = input.DestinationVisible,
                DestinationIsStarOnly = input.DestinationIsStarOnly,
                IsReturnLeg = isReturn,
                BudgetBasis = isReturn
                    ? "finite_native_single_return_and_locked_journey_v3"
                    : "finite_native_warp_duration_and_explicit_return_recharge_v2",
                RequiresReturnCoreRecharge = !isReturn,
                DistanceMeters = FiniteOrZero(input.DistanceMeters),
                DistanceLightYears = FiniteOrZero(input.DistanceMeters / VoyagerVisibilityPolicy.MetersPerLightYear),
                ThrusterLevel = input.ThrusterLevel,
                MaxSailSpeed = FiniteOrZero(input.MaxSailSpeed),
                MaxWarpSpeed = FiniteOrZero(input.MaxWarpSpeed),
                CoreEnergyJoules = FiniteOrZero(input.CoreEnergyJoules),
                CoreCapacityJoules = FiniteOrZero(input.CoreCapacityJoules),
                MinimumCoreEnergyRatio = FiniteOrZero(request.MinimumCoreEnergyRatio),
                CoreGenerationLowerBoundWatts = FiniteOrZero(input.CoreGenerationLowerBoundWatts),
                NativeWarperCount = input.NativeWarperCount,
                PackageWarperCount = input.PackageWarperCount,
                AutoReplenishWarper = input.AutoReplenishWarper,
                PlannedSurfaceWorkGameTicks = request.PlannedSurfaceWorkGameTicks,
                MaximumFlightGameTicks = isReturn
                    ? input.RemainingJourneyGameTicks
                    : request.MaximumFlightGameTicks,
                ReturnReserveGameTicks = isReturn
                    ? 0
                    : request.ReturnReserveGameTicks,
                MaximumWarpGameTicksPerLeg = request.MaximumWarpGameTicksPerLeg,
                MaximumArrivalOffsetMeters = FiniteOrZero(request.MaximumArrivalOffsetMeters)
            };
            // Validation runs after the echo and before any arithmetic; its message is stored
            // verbatim.
            string invalid = ValidateRequest(request);
            if (invalid != null)
            {
                Block(result, "invalid_voyager_request", invalid);
                return result;
            }
            if (!isReturn)
            {
                // Outbound journey length is flight plus surface work, e.g. 10000 + 3600 = 13600
                // ticks; the wall-clock deadline comes from VoyagerWallWindowPolicy.
                result.MaximumJourneyGameTicks = request.MaximumFlightGameTicks + request.PlannedSurfaceWorkGameTicks;
                result.EffectiveRoundTripWallSeconds = VoyagerWallWindowPolicy.EffectiveOutboundSeconds(
                    request.MaximumFlightGameTicks, request.PlannedSurfaceWorkGameTicks, request.MaximumRoundTripWallSeconds);
            }
            // Adds a blocker without returning, so the return-reserve checks below still run. The
            // identifier match is ordinal and case-sensitive.
            if (isReturn
                && (!input.ReturnJourneyVerified
                    || !string.Equals(request.JourneyId, input.ReturnJourneyId, StringComparison.Ordinal)))
                Block(result, "return_journey_not_verified",
                    "The exact active protected journey, unexpired deadline and original remote/home direction must be freshly verified by the native reader.");
            // Every locked return figure comes from the native reader, not the request. The leg
            // limit needs at least 3600 ticks and must fit the remaining horizon. That horizon
            // must be at most 108000 and, when a protected remainder exists, equal its PlanTicks
            // projection. The locked energy floors must be positive and finite, and the request's
            // warp cap may not exceed the leg limit.
            if (isReturn
                && (input.ReturnLegMaximumGameTicks < MinimumLegGameTicks
                    || input.RemainingJourneyGameTicks < input.ReturnLegMaximumGameTicks
                    || input.RemainingJourneyGameTicks > MaximumFlightGameTicks
                    || input.ProtectedRemainingJourneyGameTicks.HasValue
                    && VoyagerReturnHorizonProjection.PlanTicks(input.ProtectedRemainingJourneyGameTicks.Value,
                           input.ReturnLegMaximumGameTicks) != input.RemainingJourneyGameTicks
                    || input.OriginalExtraWarperReserve < 0
                    || input.OriginalExtraWarperReserve > MaximumExtraWarperReserve
                    || !Positive(input.LockedReturnEnergyFloorJoules)
                    || !Positive(input.LockedWithdrawalReserveJoules)
                    || !Positive(input.LockedReturnCoreMinimumJoules)
                    || request.MaximumWarpGameTicksPerLeg > input.ReturnLegMaximumGameTicks))
            {
                Block(result, "return_journey_reserve_invalid",
                    "The protected remaining horizon, single return-leg limit and finite energy/core/extra-warper floors cannot be replaced by client declarations.");
                return result;
            }
            // The outbound leg is what remains after the return reserve, e.g. 10000 − 4000 = 6000
            // ticks; a return has one leg, limited by its locked maximum.
            result.OutboundMaximumGameTicks = isReturn
                ? input.ReturnLegMaximumGameTicks
                : request.MaximumFlightGameTicks - request.ReturnReserveGameTicks;
            // Outbound pays one entry per leg plus the reserve, so extra 3 gives 5. A return pays
            // its single entry plus the larger extra reserve, so requesting 1 against an original
            // 3 still needs 4.
            result.RequiredWarpers = isReturn
                ? 1 + Math.Max(request.ExtraWarperReserve, input.OriginalExtraWarperReserve)
                : 2 + request.ExtraWarperReserve;
            // Warp needs thruster level 3 or higher.
            result.TechnologyAllowsWarp = input.ThrusterLevel >= 3;
            if (!result.TechnologyAllowsWarp)
                Block(result, "warp_technology_required", "Native mecha thrusterLevel must be at least 3 before a cross-star warp entry.");
            // Binds native facts to the request: same origin and destination planet, distinct
            // positive stars, a star-only flag that agrees with planet zero, a matching star when
            // one was requested, and no star-only target marked as a gas giant.
            if (input.OriginPlanetId != request.PlanetId
                || input.DestinationPlanetId != request.DestinationPlanetId
                || input.OriginStarId <= 0
                || input.DestinationStarId <= 0
                || input.OriginStarId == input.DestinationStarId
                || input.DestinationIsStarOnly != (request.DestinationPlanetId == 0)
                || request.DestinationStarId > 0 && input.DestinationStarId != request.DestinationStarId
                || input.DestinationIsStarOnly && input.DestinationIsGasGiant)
                Block(result, "cross_star_route_identity_invalid",
                    "Bind the exact origin and either its legally visible destination planet or an explicit different target star, without inventing hidden planets.");
            if (!input.DestinationVisible)
                Block(result, "destination_not_natively_visible", "The target star or explicit planet is not legally visible; hidden data cannot establish destination visibility.");
            if (!input.DestinationIsStarOnly && input.DestinationIsGasGiant)
                Block(result, "destination_not_landable", "An explicitly selected planet must be a normal solid-planet landing destination.");
            // Ordinal comparison with the hashes supplied at inspection; any change forces a new
            // inspect and preview.
            if (!string.Equals(input.PlayerStateHash, request.ExpectedPlayerStateHash, StringComparison.Ordinal))
                Block(result, "stale_player_state", "The live player state changed after inspection; inspect and preview again.");
            if (!string.Equals(input.CatalogStateHash, request.ExpectedCatalogStateHash, StringComparison.Ordinal))
                Block(result, "stale_catalog_state", "The legally visible catalogue changed after inspection; inspect and preview again.");
            if (!input.IsAlive || !input.IsGrounded || !input.ControllerEnabled)
                Block(result, "grounded_live_player_required", "Departure requires an alive, grounded player with the native controller enabled.");
            if (!input.PlayerOrderIdle || !input.BuildUiIdle)
                Block(result, "native_movement_channel_busy", "A native player order or build preview still owns the movement channel.");
            if (input.NativeGuideRunning)
                Block(result, "native_guide_energy_mode_active", "Tutorial flight changes native energy accounting; this ordinary-flight budget does not adopt it.");
            // All later arithmetic relies on these bounds, notably a positive capacity and
            // positive speeds, so a failure stops evaluation here.
            if (!InputsAreFiniteAndValid(input))
            {
                Block(result, "invalid_native_budget_inputs", "Native distance, speed, energy, fuel, generation, coefficients or warper counts are invalid or non-finite; no budget was calculated.");
                return result;
            }
            // Package warpers count only when auto-replenishment is on. The sum is taken as long
            // and clamped so a huge package count cannot overflow int.
            result.AvailableWarpers = (int)Math.Min(int.MaxValue, (long)input.NativeWarperCount
                + (input.AutoReplenishWarper ? input.PackageWarperCount : 0));
            result.WarperReserveSufficient = result.AvailableWarpers >= result.RequiredWarpers;
            if (!result.WarperReserveSufficient)
                Block(result, "warper_reserve_insufficient", isReturn
                    ? "Native available warpers must cover the single original return entry and the larger original/requested extra reserve."
                    : "Real native warp-storage items plus proved native auto-replenishment must cover both leg entries and the declared extra reserve.");
            // startThreshold is the native entry gate. upperStart and keeping are scaled by the
            // consumption coefficient to give upper-bound start and sustained draws.
            double startThreshold = input.WarpStartPowerPerSpeed * input.MaxWarpSpeed;
            double upperStart = startThreshold * input.EnergyConsumptionCoefficient;
            double keeping = input.WarpKeepingPowerPerSpeed * input.MaxWarpSpeed * input.EnergyConsumptionCoefficient;
            double[] ramp = BuildNativeStartRamp();
            // Total start draw across the ramp: each ramp tick draws upperStart × ramp[i] / 60, as
            // in RequiredCoreBuffer, and the ramp sums to about 45.
            double upperInterval = upperStart * ramp.Sum() / TicksPerSecond;
            // The landing reserve is the larger of 1.5 core capacities and 3 × thrust power ×
            // coefficient × sail speed × 2.5; it is charged once per leg.
            double landingReserve = Math.Max(input.CoreCapacityJoules * 1.5,
                3 * input.ThrustPowerPerAcceleration * input.EnergyConsumptionCoefficient * input.MaxSailSpeed * 2.5);
            // The withdrawal reserve is kept back beyond the legs; a return cannot go below its
            // locked value.
            double withdrawalReserve = Math.Max(input.CoreCapacityJoules, startThreshold);
            if (isReturn) withdrawalReserve = Math.Max(withdrawalReserve, input.LockedWithdrawalReserveJoules);
            // One leg is the full start ramp, sustained warp for the whole per-leg warp cap, and a
            // landing reserve. An outbound request also pays an identical return leg now.
            double oneLeg = upperInterval + keeping * request.MaximumWarpGameTicksPerLeg / TicksPerSecond + landingReserve;
            double returnEnergy = isReturn ? 0 : oneLeg;
            double requiredEnergy = oneLeg + returnEnergy + withdrawalReserve;
            // A return never needs less than the floor locked for its journey.
            if (isReturn) requiredEnergy = Math.Max(requiredEnergy, input.LockedReturnEnergyFloorJoules);
            // Available energy counts core, reactor and loaded fuel together.
            double available = input.CoreEnergyJoules + input.ReactorEnergyJoules + input.FuelStorageEnergyJoules;
            // A star-only target adds the arrival offset because the stop point is not a planet.
            // Warp plus sail speed is a best case, so the tick count is a lower bound: 6000000 m
            // at a combined 10000 m/s is 600 s, or 36000 ticks.
            double optimisticDistance = input.DistanceMeters + (input.DestinationIsStarOnly
                ? request.MaximumArrivalOffsetMeters : 0);
            double optimisticSpeed = input.MaxWarpSpeed + input.MaxSailSpeed;
            double optimisticTicks = Math.Ceiling(optimisticDistance / optimisticSpeed * TicksPerSecond);
            var values = new[]
            {
                startThreshold, upperStart, keeping, upperInterval, landingReserve, withdrawalReserve,
                oneLeg, returnEnergy, requiredEnergy, available, optimisticDistance, optimisticSpeed, optimisticTicks
            };
            // Any NaN or infinity spoils the budget; the tick cap keeps the later long cast and
            // doubling in range.
            if (values.Any(value => !IsFinite(value)) || optimisticTicks >= long.MaxValue / 2)
            {
                Block(result, "native_budget_overflow", "Finite native inputs overflowed the route calculation; no partial budget is usable.");
                return result;
            }
            // The core-buffer need comes from a per-tick simulation over one leg's warp cap.
            var coreBuffer = RequiredCoreBuffer(input, request.MaximumWarpGameTicksPerLeg, startThreshold,
                upperStart, keeping, ramp);
            // The return-recharge minimum is the highest of the requested ratio of capacity, the
            // simulated buffer and the strict entry floor, e.g. ratio 0.9 of 1000000 J gives
            // 900000 unless one of the other two is higher.
            double absoluteFloor = Math.Max(request.MinimumCoreEnergyRatio * input.CoreCapacityJoules,
                Math.Max(coreBuffer.RequiredEnergy, StrictEntryFloor(startThreshold)));
            if (isReturn)
                absoluteFloor = Math.Max(absoluteFloor, input.LockedReturnCoreMinimumJoules);
            if (!IsFinite(coreBuffer.RequiredEnergy) || !IsFinite(coreBuffer.RequiredCapacity)
                || !IsFinite(absoluteFloor))
            {
                Block(result, "native_budget_overflow", "The single-leg core/recharge calculation overflowed; no partial budget is usable.");
                return result;
            }

            // Figures are stored only after every overflow check, so BudgetComputed never marks
            // partial results.
            result.BudgetComputed = true;
            result.AvailableEnergyJoules = available;
            result.RequiredEnergyJoules = requiredEnergy;
            result.OutboundEnergyBudgetJoules = oneLeg;
            result.ReturnEnergyBudgetJoules = returnEnergy;
            // The reported landing reserve covers both legs for outbound and one for a return; the
            // minimum flight ticks below are doubled for outbound in the same way.
            result.LandingReserveJoules = landingReserve * (isReturn ? 1 : 2);
            result.WithdrawalReserveJoules = withdrawalReserve;
            result.WarpStartEnergyThresholdJoules = startThreshold;
            result.WarpStartEnergyUpperBoundJoules = upperInterval;
            result.WarpKeepingPowerUpperBoundWatts = keeping;
            result.MinimumFlightGameTicksAtMaximumSpeed = (long)optimisticTicks * (isReturn ? 1 : 2);
            // The optimistic time must fit the outbound leg for both kinds and, for outbound, the
            // return reserve as well.
            if (optimisticTicks > result.OutboundMaximumGameTicks || !isReturn && optimisticTicks > request.ReturnReserveGameTicks)
                Block(result, "route_exceeds_even_maximum_speed_horizon",
                    "Even the optimistic maximum-speed time for the declared distance envelope exceeds a whole reserved leg.");
            // It must also fit the warp cap, because the energy budget pays for only that many
            // warp ticks.
            if (optimisticTicks > request.MaximumWarpGameTicksPerLeg)
                Block(result, "route_exceeds_finite_warp_duration",
                    "Even the optimistic maximum-speed time for the declared distance envelope exceeds the locked native-warp duration; it cannot prove safe travel time.");
            // Strictly greater, as the native gate requires; equality fails.
            result.NativeWarpEntryEnergySufficient = input.CoreEnergyJoules > startThreshold;
            if (!result.NativeWarpEntryEnergySufficient)
                Block(result, "native_warp_start_energy_insufficient",
                    "The native entry gate requires current core energy strictly greater than warpStartPowerPerSpeed times maxWarpSpeed.");
            // Capacity is positive here, so the division is defined; the 1e-12 slack lets a full
            // core pass a 1.0 ratio despite rounding.
            if (input.CoreEnergyJoules / input.CoreCapacityJoules + 1e-12
                < request.MinimumCoreEnergyRatio)
                Block(result, "core_energy_ratio_insufficient", "Current core-energy ratio is below the declared departure minimum.");
            result.StoredEnergySufficient = available >= requiredEnergy;
            if (!result.StoredEnergySufficient)
                Block(result, "fuel_energy_reserve_insufficient", "Current core, unspent reactor energy and already loaded native fuel do not cover outbound, return and withdrawal reserves.");
            result.CoreBufferRequiredJoules = coreBuffer.RequiredEnergy;
            result.ReturnCoreEnergyMinimumJoules = absoluteFloor;
            // Sufficient when capacity holds the simulation's peak, current charge covers its
            // starting need, the floor fits capacity and, on a return, current charge already
            // meets the floor.
            result.CoreBufferSufficient = coreBuffer.RequiredCapacity <= input.CoreCapacityJoules
                                          && coreBuffer.RequiredEnergy <= input.CoreEnergyJoules
                                          && absoluteFloor <= input.CoreCapacityJoules
                                          && (!isReturn || input.CoreEnergyJoules >= absoluteFloor);
            if (!result.CoreBufferSufficient)
                Block(result, "core_buffer_or_generation_insufficient", "Native core capacity, current charge or conservative generation cannot sustain one finite warp leg and its declared return-recharge minimum.");
            // Optional fields are folded in only when set, so a request without a wall limit or
            // surface work keeps the base hash, and setting either one changes it.
            result.RouteStateHash = BuildRouteStateHash(input, request);
            if (request.MaximumRoundTripWallSeconds.HasValue)
                result.RouteStateHash = CanonicalStateHash.Combine(
                    "voyager-explicit-wall-v1", result.RouteStateHash,
                    request.MaximumRoundTripWallSeconds.Value);
            if (request.PlannedSurfaceWorkGameTicks != 0)
                result.RouteStateHash = CanonicalStateHash.Combine(
                    "voyager-planned-surface-work-v1", result.RouteStateHash,
                    request.PlannedSurfaceWorkGameTicks, result.EffectiveRoundTripWallSeconds);
            // A single blocker makes the route insufficient, even when the budget was computed.
            result.BudgetSufficient = result.Blockers.Count == 0;
            return result;
        }

        /// <summary>
        /// Walks the leg backwards from its last warp tick. At each tick, stored is the energy
        /// needed there to finish the leg: this tick's draw (keeping power plus any ramp start
        /// power, divided by 60) plus whatever the later need exceeds one tick of guaranteed
        /// generation. With keeping 120 W, no ramp, generation 60 W and two ticks, tick 1 needs 2
        /// and tick 0 needs 2 + (2 − 1) = 3. Returns the need at tick 0, raised to the strict entry
        /// floor, and the peak over all ticks as required capacity.
        /// </summary>
        private static (double RequiredEnergy, double RequiredCapacity) RequiredCoreBuffer(
            VoyagerRouteBudgetInput input, long warpTicks, double threshold,
            double startPower, double keepingPower, double[] ramp)
        {
            double stored = 0, minimum = 0;
            double generationPerTick = input.CoreGenerationLowerBoundWatts / TicksPerSecond;
            // Runs once per warp tick; the validated cap bounds it at 108000 iterations.
            for (long tick = warpTicks - 1; tick >= 0; tick--)
            {
                double start = tick < ramp.Length ? startPower * ramp[tick] : 0;
                stored = (keepingPower + start) / TicksPerSecond + Math.Max(0, stored - generationPerTick);
                minimum = Math.Max(minimum, stored);
            }
            stored = Math.Max(stored, StrictEntryFloor(threshold));
            return (stored, Math.Max(minimum, stored));
        }

        /// <summary>
        /// The smallest charge strictly above the threshold: at least 1 more, or a relative 1e-12
        /// for very large thresholds, e.g. 1e15 gives a margin of 1000.
        /// </summary>
        private static double StrictEntryFloor(double threshold)
            => threshold + Math.Max(1, threshold * 1e-12);

        /// <summary>
        /// Steps a float warp state up from 0 by the rise per tick and records the remaining start
        /// fraction (1 − speed)^3 at each step, so the first entry is 1. Clamping speed to 1 ends
        /// the loop, after 180 entries.
        /// </summary>
        private static double[] BuildNativeStartRamp()
        {
            var values = new System.Collections.Generic.List<double>();
            float speed = 0;
            while (speed < 1)
            {
                values.Add(Math.Pow(1 - speed, 3));
                speed = Math.Min(1, speed + NativeWarpStateRisePerTick);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Binds every native fact and request field that can change the result, plus the session
        /// and native version, into one canonical hash.
        /// </summary>
        private static string BuildRouteStateHash(VoyagerRouteBudgetInput input,
            PreviewVoyagerRouteRequest request)
        {
            return CanonicalStateHash.Combine("voyager-route-budget-native-warp-recharge-v2",
                input.SessionId,
                input.NativeVersion,
                input.OriginPlanetId,
                input.OriginStarId,
                input.DestinationPlanetId,
                input.DestinationStarId,
                input.CapturedAtGameTick,
                input.PlayerStateHash,
                input.CatalogStateHash,
                input.DestinationVisible,
                input.DestinationIsGasGiant,
                input.DestinationIsStarOnly,
                HashNumber(input.DistanceMeters),
                input.IsAlive,
                input.IsGrounded,
                input.ControllerEnabled,
                input.PlayerOrderIdle,
                input.BuildUiIdle,
                input.NativeGuideRunning,
                input.ThrusterLevel,
                HashNumber(input.MaxSailSpeed),
                HashNumber(input.MaxWarpSpeed),
                HashNumber(input.CoreEnergyJoules),
                HashNumber(input.CoreCapacityJoules),
                HashNumber(input.ReactorEnergyJoules),
                HashNumber(input.FuelStorageEnergyJoules),
                HashNumber(input.CoreGenerationLowerBoundWatts),
                HashNumber(input.WarpKeepingPowerPerSpeed),
                HashNumber(input.WarpStartPowerPerSpeed),
                HashNumber(input.EnergyConsumptionCoefficient),
                HashNumber(input.ThrustPowerPerAcceleration),
                input.NativeWarperCount,
                input.PackageWarperCount,
                input.AutoReplenishWarper,
                input.ReturnJourneyVerified,
                input.ReturnJourneyId,
                input.ReturnLegMaximumGameTicks,
                input.RemainingJourneyGameTicks,
                input.ProtectedRemainingJourneyGameTicks,
                HashNumber(input.LockedReturnEnergyFloorJoules),
                HashNumber(input.LockedWithdrawalReserveJoules),
                HashNumber(input.LockedReturnCoreMinimumJoules),
                input.OriginalExtraWarperReserve,
                request.PlanetId,
                request.DestinationPlanetId,
                request.DestinationStarId,
                request.ExpectedPlayerStateHash,
                request.ExpectedCatalogStateHash,
                request.StateHashVersion,
                request.MaximumFlightGameTicks,
                request.ReturnReserveGameTicks,
                request.MaximumWarpGameTicksPerLeg,
                HashNumber(request.MaximumArrivalOffsetMeters),
                HashNumber(request.MinimumCoreEnergyRatio),
                request.ExtraWarperReserve,
                request.JourneyId);
        }

        /// <summary>
        /// The round-trip format with invariant culture gives one exact, locale-independent string
        /// per double.
        /// </summary>
        private static string HashNumber(double value)
            => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Range gate for every native number used in the arithmetic. NaN and infinity fail through
        /// Positive and Nonnegative, and the native warper count is capped at 20.
        /// </summary>
        private static bool InputsAreFiniteAndValid(VoyagerRouteBudgetInput input)
            => Positive(input.DistanceMeters)
               && Positive(input.MaxSailSpeed)
               && Positive(input.MaxWarpSpeed)
               && Positive(input.CoreCapacityJoules)
               && Nonnegative(input.CoreEnergyJoules)
               && input.CoreEnergyJoules <= input.CoreCapacityJoules
               && Nonnegative(input.ReactorEnergyJoules)
               && Nonnegative(input.FuelStorageEnergyJoules)
               && Nonnegative(input.CoreGenerationLowerBoundWatts)
               && Positive(input.WarpKeepingPowerPerSpeed)
               && Positive(input.WarpStartPowerPerSpeed)
               && Positive(input.EnergyConsumptionCoefficient)
               && Positive(input.ThrustPowerPerAcceleration)
               && input.NativeWarperCount >= 0
               && input.NativeWarperCount <= VoyagerRouteBudgetPolicy.MaximumExtraWarperReserve + 2
               && input.PackageWarperCount >= 0;

        /// <summary>
        /// Only appends; blockers are never deduplicated or removed.
        /// </summary>
        private static void Block(VoyagerRouteBudgetSnapshot result, string code, string message)
            => result.Blockers.Add(new VoyagerRouteBlocker { Code = code, Message = message });

        private static bool Positive(double value) => IsFinite(value) && value > 0;

        private static bool Nonnegative(double value) => IsFinite(value) && value >= 0;

        private static double FiniteOrZero(double value) => IsFinite(value) ? value : 0;

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
