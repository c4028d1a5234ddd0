/*
 * Decides whether a stopped-in-space return to the home star may run one more native tick, and
 * records why not when it may not. FirstBlocker runs a fixed sequence of checks over one facts
 * object and returns the code of the first check that fails, or null when all pass;
 * AllowsNextNativeTick is that null test. CaptureFailure runs the same checks and, when one fails,
 * packs every predicate flag and numeric fact into a failure snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    public static class StoppedSpaceReturnRuntimePolicy
    {
/// <summary>
/// Returns null when nothing blocks. Otherwise all six boolean predicates are recorded whichever
/// check failed, and non-finite numbers are stored as null.
/// </summary>
public static NativeResumeFailureSnapshot CaptureFailure(
    StoppedSpaceReturnRuntimeFacts f)
{
    string Flag(bool v) => v ? "true" : "false";
    var blocker = FirstBlocker(f);
    if (blocker == null) return null;
    return new NativeResumeFailureSnapshot
    {
        Code = "ACTION_REJECTED",
        Stage = "stopped_space_home_return_guard",
        FirstFailedPredicate = blocker,
        CapturedAtGameTick = f.CurrentTick,
        CapturedAtUtc = f.Now,
        FactsState = "observed",
        Predicates = new Dictionary<string, string>
        {
            ["exact_native_binding"] = Flag(f.ExactNativeBinding),
            ["exact_source_quarantine"] = Flag(f.ExactSourceQuarantine),
            ["exact_original_ledger"] = Flag(f.ExactOriginalLedger),
            ["native_observer_bound"] = Flag(f.NativeObserverBound),
            ["native_control_available"] = Flag(f.NativeControlAvailable),
            ["player_order_absent_or_owned"] = Flag(f.PlayerOrderAbsentOrOwned)
        },
        Observations = new Dictionary<string, string>
        {
            ["movement_state"] = f.MovementState
        },
        Values = new Dictionary<string, double?>
        {
            ["core_j"] = FiniteOrNull(f.Core),
            ["one_native_tick_upper_j"] = FiniteOrNull(f.NextTickUpper),
            ["required_two_native_ticks_j"] = FiniteOrNull(2.0 * f.NextTickUpper),
            ["loaded_energy_j"] = FiniteOrNull(f.LoadedEnergy),
            ["loaded_control_margin_j"] = FiniteOrNull(f.LoadedControlMargin),
            ["withdrawal_floor_j"] = FiniteOrNull(f.WithdrawalFloor),
            ["elapsed_game_ticks"] = f.CurrentTick - f.SourceTick,
            ["maximum_game_ticks"] = f.MaximumTicks,
            ["stored_warpers"] = f.StoredWarpers,
            ["starting_warpers"] = f.StartingWarpers,
            ["current_star"] = f.CurrentStar,
            ["home_star"] = f.HomeStar
        }
    };
}

/// <summary>
/// Maps NaN and both infinities to null; every other value, zero and negatives included, passes
/// through unchanged.
/// </summary>
private static double? FiniteOrNull(double v)
    => double.IsNaN(v) || double.IsInfinity(v) ? (double?)null : v;
        public static bool AllowsNextNativeTick(StoppedSpaceReturnRuntimeFacts f)
            => FirstBlocker(f) == null;

        /// <summary>
        /// Order matters: the code returned names only the earliest failing check, so reordering
        /// changes which blocker is reported.
        /// </summary>
        public static string FirstBlocker(StoppedSpaceReturnRuntimeFacts f)
        {
            bool Finite(double v)
                => !double.IsNaN(v) && !double.IsInfinity(v);
            if (!f.ExactNativeBinding) return "space_return_native_binding";
            if (!f.ExactSourceQuarantine) return "space_return_source_quarantine";
            if (!f.ExactOriginalLedger) return "space_return_original_ledger";
            if (!f.NativeObserverBound) return "space_return_native_observer";
            if (!f.NativeControlAvailable) return "space_return_native_control";
            if (!f.PlayerOrderAbsentOrOwned) return "space_return_order_owner";
            // Matching against these four modes is exact and case-sensitive, and a null movement
            // state blocks.
            if (!new[] { "Sail", "Fly", "Drift", "Walk" }
                .Contains(f.MovementState))
                return "space_return_movement_mode";
            // A home star id of zero or below blocks even when the current star equals it.
            if (f.HomeStar <= 0 || f.CurrentStar != f.HomeStar)
                return "space_return_original_star";
            // Elapsed ticks must stay below the maximum. With source 100 and maximum 10, tick 109
            // passes and tick 110 blocks. A current tick earlier than the source tick also blocks.
            if (f.SourceTick < 0 || f.CurrentTick < f.SourceTick
                || f.MaximumTicks <= 0
                || f.CurrentTick - f.SourceTick >= f.MaximumTicks)
                return "space_return_tick_budget";
            // A missing deadline blocks, and reaching the deadline exactly already counts as
            // expired; the lease check below uses the same rule.
            if (f.Deadline == null || f.Now >= f.Deadline.Value)
                return "space_return_wall_budget";
            if (f.Now >= f.ObservationLease)
                return "space_return_observation_lease";
            if (f.WarpCommand != false || f.Warping != false
                || f.WarpState != 0.0f)
                return "space_return_warp_exit";
            if (f.StartingWarpers < 0
                || f.StoredWarpers != f.StartingWarpers)
                return "space_return_warper_conservation";

            // The per-tick upper bound and the withdrawal floor must be finite and positive, while
            // the control margin may be zero but not negative.
            if (!Finite(f.NextTickUpper)
                || f.NextTickUpper <= 0.0
                || !Finite(f.WithdrawalFloor) || f.WithdrawalFloor <= 0.0
                || !Finite(f.LoadedControlMargin)
                || f.LoadedControlMargin < 0.0)
                return "space_return_energy_facts";
            // The core must cover two ticks of the upper bound: with a bound of 5 J, a core of 10
            // J passes and 9.9 J blocks.
            if (!Finite(f.Core) || f.Core < 2.0 * f.NextTickUpper)
                return "space_return_core_two_native_ticks";
            // The amount tested against the floor is the control margin plus two ticks of the
            // bound, so a 3 J margin and a 5 J bound ask for 13 J.
            if (!Finite(f.LoadedEnergy)
                || !VoyagerControlReservePolicy.CanSpendBeforeFloor(
                    f.LoadedEnergy,
                    f.WithdrawalFloor,
                    f.LoadedControlMargin + 2.0 * f.NextTickUpper,
                    0.0))
                return "space_return_loaded_control_reserve";

            return null;
        }
    }
}
