/*
 * Decides whether a warp entry may start and how a later stop is going, working only from the
 * values passed in, and reports every failed check as a coded blocker rather than stopping at the
 * first. EvaluateEntry combines the entry facts, a stored-warper reserve check and a worst-case
 * exit distance from CalculateExitDistanceUpperBound into one verdict. EvaluateStop reads the same
 * control state afterwards to decide whether the reserved warp command may be cleared and whether
 * the stop has settled. Each decision carries the control state to use next, with a sticky stop
 * latch and an entry-attempted flag.
 */
using System;
using Norretro.Contracts.Celestial;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Pure fail-closed model for the native Sailing warp state machine. It neither
    /// sets nor clears game fields; it decides only whether an already-proved cyclic
    /// warper reservation and exact owned command may participate.
    /// </summary>
    public static class VoyagerWarpControlPolicy
    {
        /// <summary>
        /// Fifteen of these decrements add up to slightly more than 1, so a state starting at 1
        /// reaches zero within MaximumNativeDecayGameTicks.
        /// </summary>
        public const float NativeWarpStateDecayPerTick = 0.06667667f;
        /// <summary>
        /// Caps the decay loop. A state still above zero after this many ticks yields the overflow
        /// blocker instead of a bound.
        /// </summary>
        public const int MaximumNativeDecayGameTicks = 15;
        public const int DefaultControlLatencyGameTicks = 2;
        /// <summary>
        /// Inclusive upper limit; a latency above it, or below zero, makes the exit bound fail with
        /// invalid_warp_exit_inputs.
        /// </summary>
        public const int MaximumControlLatencyGameTicks = 120;
        public const double MaximumHeadingErrorDegrees = 0.25;
        /// <summary>
        /// Inclusive threshold: a speed of exactly 0.1 counts as stopped, and only a speed above it
        /// requires braking.
        /// </summary>
        public const double StoppedOrdinarySpeedMetersPerSecond = 0.1;

        public static VoyagerWarpEntryDecision EvaluateEntry(
            VoyagerWarpControlState state,
            VoyagerWarpEntryFacts facts)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            // A stop request or a lost binding latches the stop even when the entry is refused, so
            // the returned NextState keeps that cancellation for later calls.
            var latchedState = facts.StopRequested || !facts.OwnedBindingVerified ? state.LatchStop() : state;
            var decision = new VoyagerWarpEntryDecision { NextState = latchedState };
            void Block(string code, string message) => decision.Blockers.Add(new VoyagerRouteBlocker { Code = code, Message = message });

            if (!facts.OwnedBindingVerified) Block("owned_binding_required", "The original owned session, world, player and controller must still match.");
            if (!facts.ExclusiveBindingVerified) Block("exclusive_movement_binding_required", "The exact action must exclusively own its native movement/warp channel.");
            if (!facts.FactsFresh) Block("fresh_entry_facts_required", "Native facts and the proved path envelope must be fresh for this entry.");
            // Reads the latched copy, so a stop requested in this same call already blocks entry.
            if (latchedState.StopLatched) Block("warp_stop_latched", "Cancellation or binding loss is sticky for this planned entry.");
            // Checked on the incoming state: once an entry was claimed, every later evaluation is
            // refused, even if all other facts pass.
            if (state.EntryAttempted) Block("warp_entry_already_attempted", "Reconcile the original entry; do not consume another warper or retry an unknown dispatch.");

            if (!facts.IsAlive || !facts.IsSailing || !facts.ControllerEnabled || facts.NativeGuideRunning || facts.LocalPlanetId != 0)
                Block("native_sailing_entry_conditions_required", "Entry requires an alive sailing player, enabled controller, no guide and no local planet.");
            if (facts.ThrusterLevel < 3) Block("warp_technology_required", "Native thrusterLevel must be at least 3.");
            // The warp state must be exactly zero with no pending command; a NaN or out-of-range
            // state fails IsWarpState and lands here too.
            if (!IsWarpState(facts.WarpState) || facts.WarpCommand || facts.WarpState != 0f)
                Block("native_warp_exit_required_before_entry", "A prior warp command or nonzero/invalid warp state cannot be re-entered.");
            // The energy comparison runs only when both values are valid. Equality blocks, because
            // the core energy must be strictly greater than the threshold.
            if (!FiniteNonnegative(facts.CoreEnergyJoules) || !FiniteNonnegative(facts.NativeStartThresholdJoules))
                Block("invalid_native_entry_energy", "Core energy and the native start threshold must be finite and nonnegative.");
            else if (facts.CoreEnergyJoules <= facts.NativeStartThresholdJoules)
                Block("native_warp_start_energy_insufficient", "Current core energy must be strictly greater than the unscaled native start threshold.");

            // The reserve policy reports the warper count it requires whether or not it is proved,
            // so the decision records RequiredWarpers even on refusal.
            var reserve = VoyagerStoredWarperReservePolicy.Evaluate(
                facts.NativeWarperCount,
                facts.CurrentLegRemainingEntries,
                facts.ReturnRemainingEntries,
                facts.ExtraWarperReserve);
            decision.RequiredWarpers = reserve.RequiredWarpers;
            if (!reserve.Proved) Block(reserve.Code, reserve.Message);

            // Example: a locked leg of 5e9 J plus a return floor of 2e9 J gives 7e9 J, so 6.9e9 J
            // available is refused. The sum is checked for overflow before use.
            var requiredEnergy = facts.LockedRemainingLegEnergyJoules + facts.ReturnEnergyFloorJoules;
            // The leg budget must be strictly positive, and a zero return floor is accepted only
            // when no return entries remain.
            if (!facts.RemainingBudgetLocked || !FiniteNonnegative(facts.AvailableEnergyJoules) ||
                !FinitePositive(facts.LockedRemainingLegEnergyJoules) || !FiniteNonnegative(facts.ReturnEnergyFloorJoules) ||
                (facts.ReturnRemainingEntries > 0 && facts.ReturnEnergyFloorJoules <= 0d) || !IsFinite(requiredEnergy))
                Block("invalid_locked_remaining_energy", "A finite locked current-leg budget and protected return floor are required; no partial budget is usable.");
            else
            {
                decision.RequiredEnergyJoules = requiredEnergy;
                if (facts.AvailableEnergyJoules < requiredEnergy)
                    Block("fuel_return_reserve_insufficient", "Available loaded energy must still cover the locked remaining leg plus the protected return floor.");
            }

            // NaN fails the finiteness test, so an unknown heading blocks. An error of exactly
            // 0.25 degrees passes.
            if (!FiniteNonnegative(facts.HeadingErrorDegrees) || facts.HeadingErrorDegrees > MaximumHeadingErrorDegrees)
                Block("warp_heading_not_aligned", "Heading error must be finite and no greater than 0.25 degrees.");

            if (!facts.TargetNativelyVisible || !facts.PathEnvelopeLegallyObservable ||
                facts.PathEnvelope != VoyagerWarpPathEnvelope.Clear)
                Block("lawful_clear_path_envelope_required", "A hidden, unknown or blocked path cannot be represented as a proved clear envelope.");

            // Bounds the exit from a full warp state of 1, the worst case, no matter what the
            // current state is.
            decision.ExitBound = CalculateExitDistanceUpperBound(
                1f,
                facts.MaxWarpSpeed,
                facts.OrdinarySpeedUpperBound,
                facts.ControlLatencyGameTicks);
            if (!decision.ExitBound.Computed)
                Block(decision.ExitBound.BlockerCode, "No finite native warp-exit distance bound could be established.");
            // Clearance must strictly exceed the bound. If no bound was computed, only the
            // positivity test runs here, because the bound failure has already added its own
            // blocker.
            if (!FinitePositive(facts.ClearPathDistanceMeters) ||
                (decision.ExitBound.Computed && facts.ClearPathDistanceMeters <= decision.ExitBound.DistanceUpperBoundMeters))
                Block("warp_exit_clearance_insufficient", "The fresh proved clear distance must be strictly greater than the full-warp exit bound including declared latency.");

            decision.Allowed = decision.Blockers.Count == 0;
            // The entry is claimed only when nothing blocked it, so a refused call never marks the
            // entry as attempted.
            if (decision.Allowed) decision.NextState = latchedState.ClaimEntry();
            return decision;
        }

        public static VoyagerWarpStopDecision EvaluateStop(
            VoyagerWarpControlState state,
            bool ownedBinding,
            bool stopRequested,
            bool warpCommand,
            float warpState,
            double ordinarySpeed)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Any unusable reading latches the stop too: an invalid warp state or unknown speed is
            // treated like a stop request.
            var nextState = stopRequested || !ownedBinding || !IsWarpState(warpState) || !FiniteNonnegative(ordinarySpeed)
                ? state.LatchStop() : state;
            var decision = new VoyagerWarpStopDecision { NextState = nextState };
            void Block(string code, string message) => decision.Blockers.Add(new VoyagerRouteBlocker { Code = code, Message = message });

            if (!ownedBinding) Block("owned_binding_required", "Do not release another session, player, controller or action's command.");
            // A clear command may be a retry of the reserved command; never invent a reservation.
            decision.ClearOwnedWarpCommand = nextState.StopLatched && ownedBinding && state.EntryAttempted && warpCommand;
            if (nextState.StopLatched && ownedBinding && warpCommand && !state.EntryAttempted)
                Block("warp_command_not_owned", "No command was reserved by this entry; do not clear an external warp command.");
            if (!IsWarpState(warpState)) Block("invalid_native_warp_state", "The copied native warp state must be finite and within zero through one.");
            if (!FiniteNonnegative(ordinarySpeed)) Block("invalid_ordinary_speed", "Ordinary speed must be finite and nonnegative; unknown is not stopped.");

            // Worked out whether or not the stop is latched; it needs an exact zero warp state
            // with no command still set.
            decision.NativeExitObserved = ownedBinding && IsWarpState(warpState) && !warpCommand && warpState == 0f;
            decision.NormalBrakingRequired = nextState.StopLatched && ownedBinding && FiniteNonnegative(ordinarySpeed) &&
                ordinarySpeed > StoppedOrdinarySpeedMetersPerSecond;
            // This blocker and the settle test below apply only to a latched stop. An unlatched
            // call can come back with no blockers and StopSettled false.
            if (nextState.StopLatched && !decision.NativeExitObserved)
                Block("native_warp_exit_not_observed", "Clearing a command or stopping the Host is not evidence of a completed native exit.");
            if (decision.NormalBrakingRequired)
                Block("normal_braking_still_required", "Warp exit does not stop ordinary velocity; continue only the bounded normal braking/withdrawal path.");
            // Example: once latched, a state of 0 with no command and a speed of 0.08 settles,
            // while a speed of 0.3 instead requires braking. With a valid speed the two outcomes
            // cannot both be true.
            decision.StopSettled = nextState.StopLatched && decision.NativeExitObserved && FiniteNonnegative(ordinarySpeed) &&
                ordinarySpeed <= StoppedOrdinarySpeedMetersPerSecond;
            return decision;
        }

        /// <summary>
        /// Deterministically decays the copied game float until its zero branch and integrates
        /// both warp displacement and ordinary coasting during the declared cancellation latency.
        /// Float/double rounding gets an extra positive margin; callers still require clearance
        /// to be strictly larger than the returned upper bound.
        /// </summary>
        public static VoyagerWarpExitDistanceBound CalculateExitDistanceUpperBound(
            float warpState,
            double maxWarpSpeed,
            double ordinarySpeedUpperBound,
            int controlLatencyGameTicks = DefaultControlLatencyGameTicks)
        {
            var result = new VoyagerWarpExitDistanceBound();
            // Every input is validated before looping, so NaN or infinite speeds and out-of-range
            // latency never reach the arithmetic.
            if (!IsWarpState(warpState) || !FinitePositive(maxWarpSpeed) ||
                !FiniteNonnegative(ordinarySpeedUpperBound) || controlLatencyGameTicks < 0 ||
                controlLatencyGameTicks > MaximumControlLatencyGameTicks)
            {
                result.BlockerCode = "invalid_warp_exit_inputs";
                return result;
            }

            var state = warpState;
            double warpDistance = 0d;
            // During the latency ticks the state keeps rising by the shared rise rate, clamped at
            // 1, because cancellation has not yet taken effect.
            for (int i = 0; i < controlLatencyGameTicks; i++) state = Math.Min(1f, state + VoyagerRouteBudgetPolicy.NativeWarpStateRisePerTick);
            // The latency ticks are charged at full maxWarpSpeed, whatever the state is, with each
            // tick scaled by 1/60.
            warpDistance += maxWarpSpeed * (controlLatencyGameTicks / 60d);
            int nativeTicks = 0;
            // Each decay tick adds distance at the post-decrement state. The factor (1001^state -
            // 1)/1000 is 1 at state 1 and 0 at state 0, and about 0.0306 at state 0.5. The final
            // tick that clamps to zero therefore adds nothing.
            while (state > 0f && nativeTicks < MaximumNativeDecayGameTicks)
            {
                state -= NativeWarpStateDecayPerTick;
                if (state <= 0f) state = 0f;
                warpDistance += maxWarpSpeed * ((Math.Pow(1001d, state) - 1d) / 1000d) / 60d;
                nativeTicks++;
            }
            // Ordinary coasting is charged across both the latency and the decay ticks. Example:
            // latency 2 from a full state gives 2 + 15 ticks, so speed × 17/60.
            var ordinaryDistance = ordinarySpeedUpperBound * ((controlLatencyGameTicks + nativeTicks) / 60d);
            var rawSum = warpDistance + ordinaryDistance;
            // Adds at least 1e-6 m of headroom. The relative term governs only above 1e6 m: a raw
            // sum of 1e7 m gets 1e-5 m, and a raw sum of 1000 m gets 1e-6 m.
            var upperBound = rawSum == 0d ? 0d : rawSum + Math.Max(1e-6, rawSum * 1e-12);
            // A state left above zero means decay did not finish within the tick cap, so no bound
            // is reported. The finiteness checks catch products that overflowed to infinity.
            if (state != 0f || !FiniteNonnegative(warpDistance) || !FiniteNonnegative(ordinaryDistance) || !FiniteNonnegative(upperBound))
            {
                result.BlockerCode = "warp_exit_bound_overflow";
                return result;
            }
            result.Computed = true;
            result.ControlLatencyGameTicks = controlLatencyGameTicks;
            result.NativeDecayGameTicks = nativeTicks;
            result.WarpDistanceUpperBoundMeters = warpDistance;
            result.OrdinaryCoastUpperBoundMeters = ordinaryDistance;
            result.DistanceUpperBoundMeters = upperBound;
            return result;
        }

        /// <summary>
        /// NaN fails every comparison, so it is rejected explicitly along with infinities, leaving
        /// only the closed range 0 to 1.
        /// </summary>
        private static bool IsWarpState(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
        private static bool FiniteNonnegative(double value) => IsFinite(value) && value >= 0d;
        private static bool FinitePositive(double value) => IsFinite(value) && value > 0d;
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
