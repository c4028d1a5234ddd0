/*
 * Decides whether a remote resume may go ahead after a landing. On consecutive game ticks it
 * requires native evidence that the player has settled onto supported ground, within tick,
 * wall-clock, motion and energy bounds. A caller builds the policy from the source tick;
 * ForNativeSupport picks relaxed terrain limits when a near-ground snapshot passes either
 * terrain-cast predicate. The caller may run PreflightBlocker before the first frame, then for
 * each tick calls ObserveUniverse followed by Observe with that tick's facts. Every check goes
 * through CommonBlocker, which rebuilds the shared decision evidence and records each named
 * predicate; the first rejection latches Failure, and a tick with strict idle plus a native ground
 * hit retires the policy as Ready.
 */
using System;
using System.Linq;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Bounded native settling proof after a landing.</summary>
    public sealed class NativeResumeContactPolicy
    {
        public const string GroundingPending = "remote_resume_native_contact_pending";
        /// <summary>
        /// Default limits for one attempt. With terrain settling, the constructor replaces the
        /// work-tick, cast, speed and inward limits with larger literals; the tangential limit
        /// below applies on both paths.
        /// </summary>
        public const int MaximumNativeWorkTicks = 8;
        public const double MaximumWallSeconds = 2.0;
        public const double MaximumCastDistanceMeters = 0.25;
        public const double MinimumNormalDotUp = 0.5;
        public const double MaximumInwardDisplacementMeters = 0.25;
        public const double MaximumTangentialDisplacementMeters = 0.05;
        public const double MaximumSpeedMetersPerSecond = 1.5;
        /// <summary>
        /// The work tick plus the stop tail that must be paid for. The journey check requires
        /// WorkGameTicks of 1 and TailGameTicks of 13, which sum to this value, and both the tick
        /// reserve and the energy requirement are scaled by it.
        /// </summary>
        public const int FundedTicks = 14;
        /// <summary>
        /// Evidence for the current decision, replaced at the start of every CommonBlocker call. It
        /// stays null until the first check runs, which is why Reject reads it with a
        /// null-conditional access.
        /// </summary>
        private NativeResumeDecisionEvidence _decision;

        /// <summary>
        /// Accepts a near-ground snapshot only when the native ground sphere missed but a cast hit
        /// an enabled, live, non-trigger current-terrain mesh collider within 0.25 m, with a normal
        /// dot up of at least 0.5. Comparing nullable flags against true makes any missing flag
        /// fail. The upper bound on the normal is 1.001 rather than 1, leaving a small margin for
        /// float rounding.
        /// </summary>
        public static bool LoadedTerrainCastProved(NativeNearGroundSupportSnapshot s)
        {
            return s.State == "observed"
                && s.ActualGroundSphereHit == false
                && s.CastAttempted == true
                && s.CastHit == true
                && s.CastLayerMask == int.MinValue
                && s.Layer == 31
                && s.Shape == "mesh"
                && s.OwnerType == "current_terrain"
                && s.CastDistance.HasValue && !float.IsNaN(s.CastDistance.Value)
                && s.CastDistance.Value >= 0 && s.CastDistance.Value <= MaximumCastDistanceMeters
                && s.NormalDotUp.HasValue && !float.IsNaN(s.NormalDotUp.Value)
                && s.NormalDotUp.Value >= MinimumNormalDotUp && s.NormalDotUp.Value <= 1.001f
                && s.Enabled == true && s.ActiveInHierarchy == true && s.IsTrigger == false
                && s.SameDefaultPhysicsScene == true && s.CurrentPoolReference == true
                && s.LiveObject == true && s.ColliderChain == true
                && s.NativeLiveFlag is null
                && s.FootOverlapComplete == true && s.FootOverlapCount is int n
                && n >= 0 && n <= 256
                && s.AllFootHitsCurrentSupportOrTerrain == true;
        }

        /// <summary>
        /// Same shape as the loaded-terrain predicate but with a different fixed mask and layer,
        /// and a cast distance allowed up to 0.5 m. ForNativeSupport treats a pass from either
        /// predicate alike.
        /// </summary>
        public static bool InitializedTerrainCastProved(NativeNearGroundSupportSnapshot s)
        {
            return s.State == "observed"
                && s.ActualGroundSphereHit == false
                && s.CastAttempted == true
                && s.CastHit == true
                && s.CastLayerMask == 15873
                && s.Layer == 9
                && s.Shape == "mesh"
                && s.OwnerType == "current_terrain"
                && s.CastDistance.HasValue && !float.IsNaN(s.CastDistance.Value)
                && s.CastDistance.Value >= 0
                && s.CastDistance.Value <= 0.5f
                && s.NormalDotUp.HasValue && !float.IsNaN(s.NormalDotUp.Value)
                && s.NormalDotUp.Value >= MinimumNormalDotUp && s.NormalDotUp.Value <= 1.001f
                && s.Enabled == true && s.ActiveInHierarchy == true && s.IsTrigger == false
                && s.SameDefaultPhysicsScene == true && s.CurrentPoolReference == true
                && s.LiveObject == true && s.ColliderChain == true
                && s.NativeLiveFlag is null
                && s.FootOverlapComplete == true && s.FootOverlapCount is int n
                && n >= 0 && n <= 256
                && s.AllFootHitsCurrentSupportOrTerrain == true;
        }

        /// <summary>
        /// Limits chosen once by the constructor for this attempt; they do not change afterwards.
        /// </summary>
        public int WorkTickLimit { get; }
        public double CastDistanceLimit { get; }
        public double SpeedLimit { get; }
        public double InwardLimit { get; }
        public double WallSecondsLimit { get; }
        public bool UsesTerrainSettling { get; }
        public long SourceGameTick { get; }
        /// <summary>
        /// Last tick accepted by Observe. Together with LastUniverseGameTick it enforces the
        /// alternation described at ObserveUniverse; both start at SourceGameTick.
        /// </summary>
        public long LastObservedGameTick { get; private set; }
        public long LastUniverseGameTick { get; private set; }
        public DateTimeOffset StartedUtc { get; }
        /// <summary>
        /// Set once Observe returns Ready; later calls then report the attempt as retired.
        /// </summary>
        public bool Retired { get; private set; }
        /// <summary>
        /// First rejection code. Once set it is never replaced, so later rejections only return
        /// Rejected.
        /// </summary>
        public string Failure { get; private set; }
        public string FailureDetail { get; private set; }
        public NativeResumeFailureSnapshot FailureEvidence { get; private set; }
        /// <summary>
        /// Evidence from the most recent failed check, cleared when CommonBlocker starts. Reject
        /// copies it when its code matches the rejection reason.
        /// </summary>
        public NativeResumeFailureSnapshot LastDecisionEvidence { get; private set; }

        public static NativeResumeContactPolicy ForNativeSupport(
            long sourceTick,
            DateTimeOffset started,
            NativeNearGroundSupportSnapshot source,
            double nativeFixedDeltaSeconds)
        {
            // Either terrain proof switches on terrain settling, which raises the tick, cast,
            // speed and inward limits; otherwise the default constants apply.
            var terrain = LoadedTerrainCastProved(source)
                || InitializedTerrainCastProved(source);
            return new NativeResumeContactPolicy(
                sourceTick, started, terrain, nativeFixedDeltaSeconds);
        }

        public NativeResumeContactPolicy(
            long sourceGameTick,
            DateTimeOffset startedUtc,
            bool initializedTerrain = false,
            double? nativeFixedDeltaSeconds = null)
        {
            // With terrain settling the attempt gets 32 work ticks, 0.5 m cast and inward limits
            // and 8 m/s speed; otherwise the class constants. Passing a fixed delta derives the
            // wall budget from the cadence policy instead of the 2 s default.
            UsesTerrainSettling = initializedTerrain;
            WorkTickLimit = initializedTerrain ? 32 : MaximumNativeWorkTicks;
            CastDistanceLimit = initializedTerrain
                ? 0.5
                : MaximumCastDistanceMeters;
            SpeedLimit = initializedTerrain
                ? 8.0
                : MaximumSpeedMetersPerSecond;
            InwardLimit = initializedTerrain
                ? 0.5
                : MaximumInwardDisplacementMeters;
            // If the cadence policy returns null the limit becomes NaN. Every comparison with NaN
            // is false, so contact_wall_remaining then fails on every call that reaches it.
            WallSecondsLimit = nativeFixedDeltaSeconds.HasValue
                ? NativeConstructionCadencePolicy.WallBudget(
                    WorkTickLimit, nativeFixedDeltaSeconds.Value) ?? double.NaN
                : MaximumWallSeconds;
            // The upper bound keeps SourceGameTick + WorkTickLimit and the +1 sequence steps from
            // overflowing; with the default 8-tick limit, any source tick above long.MaxValue - 9
            // is refused. A default start time throws the same exception.
            if (sourceGameTick < 0 || sourceGameTick > long.MaxValue - WorkTickLimit - 1
                || startedUtc == default)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceGameTick));
            }
            // All three tick markers start at the source tick, so the first universe and physics
            // observation accepted must be for SourceGameTick + 1.
            LastObservedGameTick = LastUniverseGameTick = SourceGameTick = sourceGameTick;
            StartedUtc = startedUtc;
        }

        /// <summary>
        /// Checks the state before the first frame without touching Failure or the tick markers.
        /// Beyond the shared checks, the journey must still be at the source tick with no native
        /// ground hit and not idle. Feet may overlap only when terrain settling owns every hit,
        /// speed must be at most 0.1 m/s, and inward and tangential displacement must be exactly
        /// zero. Returns null when all pass; otherwise returns a code whose evidence sits in
        /// LastDecisionEvidence.
        /// </summary>
        public string PreflightBlocker(
            NativeResumeContactFacts f,
            string stage = "load_preflight_before_first_frame")
        {
            var stop = CommonBlocker(f, stage, out _);
            if (stop is not null) return stop;
            // The || chain stops at the first failed requirement, so predicates after it are never
            // passed to Require for this decision.
            if (!_decision.Require(
                    "preflight_source_tick",
                    f.OriginalJourney.CurrentGameTick == SourceGameTick)
                || !_decision.Require(
                    "preflight_no_ground",
                    f.NativeGroundSphereHit == false)
                || !_decision.Require(
                    "preflight_not_idle",
                    f.StrictPhysicalIdleProved == false)
                || !_decision.Require(
                    "preflight_foot_cut",
                    f.FootOverlapCount == 0
                    || (UsesTerrainSettling && f.AllFootHitsOwned == true))
                || !_decision.Require(
                    "preflight_at_rest",
                    f.SpeedMetersPerSecond <= 0.1)
                || !_decision.Require(
                    "preflight_zero_inward",
                    f.InwardDisplacementMeters == 0)
                || !_decision.Require(
                    "preflight_zero_tangent",
                    f.TangentialDisplacementMeters == 0))
                return DecisionFailure("remote_resume_contact_preflight_unproved");
            return null;
        }

        /// <summary>
        /// First half of each tick. It accepts only the tick right after the last Observe, only
        /// while no universe tick is outstanding, and only within the work-tick budget. With source
        /// 100 and 8 work ticks the calls run ObserveUniverse(101), Observe(101),
        /// ObserveUniverse(102) and so on up to 108. Calling ObserveUniverse(102) twice, or
        /// skipping to 103, rejects.
        /// </summary>
        public string ObserveUniverse(NativeResumeContactFacts f)
        {
            // Failure is checked before Retired, so a latched rejection wins. Both cases return a
            // string without rejecting again.
            if (Failure is not null) return Failure;
            if (Retired) return "remote_resume_contact_attempt_retired";
            var stop = CommonBlocker(f, "native_universe_post151", out var detail);
            // Null-conditional access because a null facts object reaches here with stop already
            // set; a null tick also fails the != comparison.
            var tick = f?.OriginalJourney?.CurrentGameTick;
            if (stop is not null || tick != LastObservedGameTick + 1
                || tick > SourceGameTick + WorkTickLimit
                || LastUniverseGameTick != LastObservedGameTick)
            {
                // A shared-check failure keeps its own code and detail. Otherwise the sequence
                // code is used with the detail from CommonBlocker, which is null when every
                // premise passed.
                Reject(stop ?? "remote_resume_contact_universe_sequence_unproved",
                    detail);
                return Failure;
            }
            // Marks this tick as outstanding; Observe must now consume exactly this tick.
            LastUniverseGameTick = tick.Value;
            return null;
        }

        /// <summary>
        /// Second half of each tick. It reruns the shared checks for this stage and requires the
        /// tick to equal both LastObservedGameTick + 1 and the outstanding universe tick. The
        /// result is Ready when strict idle and a native ground hit both hold, Pending while ticks
        /// remain, and an exhaustion rejection on the last budgeted tick otherwise.
        /// </summary>
        public NativeResumeContactStep Observe(NativeResumeContactFacts f)
        {
            if (Failure is not null) return NativeResumeContactStep.Rejected;
            if (Retired) return NativeResumeContactStep.AlreadyRetired;
            var stop = CommonBlocker(
                f, "native_physics_post501", out var detail);
            if (stop is not null) return Reject(stop, detail);
            // OriginalJourney is non-null here because CommonBlocker fails journey_observed when
            // it is missing.
            var tick = f.OriginalJourney.CurrentGameTick;
            if (tick != LastObservedGameTick + 1L
                || tick != LastUniverseGameTick
                || tick > SourceGameTick + WorkTickLimit)
                return Reject(
                    "remote_resume_contact_sequence_unproved");
            // Advanced before the readiness test, so the next ObserveUniverse expects tick + 1
            // whatever the outcome.
            LastObservedGameTick = tick;
            if (f.StrictPhysicalIdleProved == true && f.NativeGroundSphereHit == true)
            {
                Retired = true;
                return NativeResumeContactStep.Ready;
            }
            // With source 100 and 8 work ticks, tick 108 that is not yet idle on ground rejects.
            // The universe check would refuse tick 109 in any case.
            if (tick >= SourceGameTick + WorkTickLimit)
                return Reject("remote_resume_contact_attempt_exhausted");
            return NativeResumeContactStep.Pending;
        }

        /// <summary>
        /// Latches the first rejection. Its evidence is a copy of LastDecisionEvidence when that
        /// carries the same code, else a fresh failure built from the current decision. Before any
        /// decision exists the evidence is null and the detail argument is kept; otherwise
        /// FailureDetail prefers the evidence's first failed predicate.
        /// </summary>
        public NativeResumeContactStep Reject(string reason, string detail = null)
        {
            if (Failure is null)
            {
                Failure = reason;
                var evidence = LastDecisionEvidence;
                FailureEvidence = evidence?.Code == reason
                    ? evidence.Copy()
                    : _decision?.Failure(reason, detail);
                FailureDetail = FailureEvidence?.FirstFailedPredicate ?? detail;
            }
            return NativeResumeContactStep.Rejected;
        }

        /// <summary>
        /// Records the current decision as failed and returns the code, so callers can return it
        /// directly.
        /// </summary>
        private string DecisionFailure(string code, string predicate = null)
        {
            LastDecisionEvidence = _decision.Failure(code, predicate);
            return code;
        }

        /// <summary>
        /// Merges a failure snapshot from the return-only budget into the current decision. Keys
        /// already in the snapshot win, keys only the decision has are added, and stage, tick and
        /// capture time are taken from the decision.
        /// </summary>
        private string DecisionFailure(NativeResumeFailureSnapshot failure)
        {
            var decision = _decision.Failure(failure.Code, null);
            foreach (var value in decision.Values)
                if (!failure.Values.ContainsKey(value.Key))
                    failure.Values[value.Key] = value.Value;
            foreach (var observation in decision.Observations)
                if (!failure.Observations.ContainsKey(observation.Key))
                    failure.Observations[observation.Key] = observation.Value;
            foreach (var predicate in decision.Predicates)
                if (!failure.Predicates.ContainsKey(predicate.Key))
                    failure.Predicates[predicate.Key] = predicate.Value;
            failure.Stage = decision.Stage;
            failure.CapturedAtGameTick = decision.CapturedAtGameTick;
            failure.CapturedAtUtc = decision.CapturedAtUtc;
            LastDecisionEvidence = failure.Copy();
            return failure.Code;
        }

        /// <summary>
        /// Checks shared by every stage, in a fixed order where the first failure returns its code.
        /// The order is: premises about the facts, the wall clock, cast support when airborne,
        /// motion bounds, the original journey, the return-only or original reserve, then energy
        /// funding. Clearing LastDecisionEvidence and starting a new decision first means each
        /// call's evidence stands alone. Returns null when all pass.
        /// </summary>
        private string CommonBlocker(
            NativeResumeContactFacts f, string stage, out string detail)
        {
            LastDecisionEvidence = null;
            _decision = CaptureEvidence(f, stage);
            // A null facts object fails at once with detail contact_facts_missing; detail must be
            // assigned on every path because it is an out parameter.
            if (f is null) { detail = "contact_facts_missing"; return DecisionFailure("remote_resume_contact_native_support_unproved", detail); }
            // The ternary chain sets detail to the label of the first failing premise, or null
            // when all pass. For facts whose values are checked later, only presence is tested
            // here, by passing null when absent and true otherwise. Airborne samples may touch
            // feet only when terrain settling owns every hit; grounded samples need at least one
            // foot hit, all owned; strict idle is accepted only with a native ground hit.
            detail = !Ok("contact_exact_recovery_binding_unproved", f.ExactRecoveryBinding)
                ? "contact_exact_recovery_binding_unproved"
                : !Ok("contact_non_ground_native_premises_unproved", f.NonGroundNativePremisesProved)
                ? "contact_non_ground_native_premises_unproved"
                : !Ok("contact_current_support_reference_unproved", f.CurrentSupportReferenceProved)
                ? "contact_current_support_reference_unproved"
                : !Ok("contact_foot_query_incomplete", f.FootQueryComplete)
                ? "contact_foot_query_incomplete"
                : !Ok("contact_native_ground_query_unavailable", f.NativeGroundSphereHit is null ? (bool?)null : true)
                ? "contact_native_ground_query_unavailable"
                : !Ok("contact_foot_count_unproved", f.FootOverlapCount is null ? (bool?)null : f.FootOverlapCount is >= 0 and <= 256)
                ? "contact_foot_count_unproved"
                : f.NativeGroundSphereHit == false
                && !Ok("contact_airborne_foot_overlap", f.FootOverlapCount == 0
                    || (UsesTerrainSettling && f.AllFootHitsOwned == true))
                ? "contact_airborne_foot_overlap"
                : f.NativeGroundSphereHit == true && !Ok("contact_grounded_foot_count", f.FootOverlapCount >= 1)
                ? "contact_grounded_foot_count"
                : f.NativeGroundSphereHit == true && !Ok("contact_grounded_foot_owner_unproved", f.AllFootHitsOwned)
                ? "contact_grounded_foot_owner_unproved"
                : !Ok("contact_idle_observation", f.StrictPhysicalIdleProved is null ? (bool?)null : true)
                ? "contact_idle_observation"
                : f.StrictPhysicalIdleProved == true && !Ok("contact_idle_without_native_ground", f.NativeGroundSphereHit == true)
                ? "contact_idle_without_native_ground"
                : null;
            if (detail is not null)
                return DecisionFailure("remote_resume_contact_native_support_unproved", detail);

            // Elapsed wall time must stay strictly under WallSecondsLimit. A clock earlier than
            // StartedUtc fails rather than counting as negative time.
            if (!Ok(
                    ("clock_present",
                        f.NowUtc != default),
                    ("clock_after_start",
                        f.NowUtc >= StartedUtc),
                    ("contact_wall_remaining",
                        (f.NowUtc - StartedUtc).TotalSeconds < WallSecondsLimit)))
                return DecisionFailure("remote_resume_contact_wall_exhausted");
            // Only an airborne sample needs cast proof: the distance must be finite, nonnegative
            // and within CastDistanceLimit, and the normal finite and between 0.5 and 1.0.
            if (f.NativeGroundSphereHit == false && !Ok(
                    ("cast_distance_known",
                        Known(f.CastDistanceMeters)),
                    ("cast_distance_bounded",
                        f.CastDistanceMeters <= CastDistanceLimit),
                    ("cast_normal_known",
                        Finite(f.CastNormalDotUp)),
                    ("cast_normal_supporting",
                        f.CastNormalDotUp >= MinimumNormalDotUp),
                    ("cast_normal_normalized",
                        f.CastNormalDotUp <= 1.0)))
                return DecisionFailure("remote_resume_contact_near_support_unproved");

            // Inward displacement may dip to -0.01 m, while tangential displacement and speed must
            // be nonnegative. A strictly idle sample must also move at no more than 0.1 m/s. A
            // missing value fails at its matching known check before its bound is tried.
            if (!Ok(
                    ("inward_known",
                        Finite(f.InwardDisplacementMeters)),
                    ("inward_lower_bound",
                        f.InwardDisplacementMeters >= -0.01),
                    ("inward_upper_bound",
                        f.InwardDisplacementMeters <= InwardLimit),
                    ("tangent_known",
                        Known(f.TangentialDisplacementMeters)),
                    ("tangent_bounded",
                        f.TangentialDisplacementMeters <=
                            MaximumTangentialDisplacementMeters),
                    ("speed_known",
                        Known(f.SpeedMetersPerSecond)),
                    ("speed_bounded",
                        f.SpeedMetersPerSecond <= SpeedLimit),
                    ("idle_speed_bounded",
                        f.StrictPhysicalIdleProved != true
                        || f.SpeedMetersPerSecond <= 0.1)))
                return DecisionFailure("remote_resume_contact_motion_unproved");

            var j = f.OriginalJourney;
            if (!Ok("journey_observed", j is not null))
                return DecisionFailure("remote_resume_contact_original_budget_unproved");
            // Requires the journey sample to be remotely bound, with idle agreeing with the
            // contact facts and landing no later than the current tick. The return reserve must
            // lie between 3600 and 108000 ticks, with one work tick plus 13 tail ticks. Warpers
            // must number at least 1 plus the original extra reserve, and the sample may be no
            // more than 2 s older than the contact clock.
            if (!Ok(
                    ("journey_binding",
                        j.ExactRemoteBinding),
                    ("journey_idle_consistent",
                        j.NativePlayerIdle == f.StrictPhysicalIdleProved),
                    ("last_landed_known",
                        j.LastLandedGameTick.HasValue),
                    ("last_landed_nonnegative",
                        j.LastLandedGameTick >= 0),
                    ("current_tick_after_landing",
                        j.CurrentGameTick >= j.LastLandedGameTick),
                    ("spent_nonnegative",
                        j.SpentGameTicks >= 0),
                    ("maximum_ticks_positive",
                        j.MaximumGameTicks >= 1),
                    ("return_ticks_minimum",
                        j.ReturnReserveGameTicks >= 3600),
                    ("return_ticks_maximum",
                        j.ReturnReserveGameTicks <= 108000),
                    ("current_work_tick",
                        j.WorkGameTicks == 1),
                    ("original_stop_ticks",
                        j.TailGameTicks == 13),
                    ("extra_warpers_nonnegative",
                        j.OriginalExtraWarperReserve >= 0),
                    ("extra_warpers_bounded",
                        j.OriginalExtraWarperReserve <= 100),
                    ("warpers_observed",
                        j.NativeWarperCount.HasValue),
                    ("original_warpers_retained",
                        j.NativeWarperCount >= 1
                        + j.OriginalExtraWarperReserve),
                    ("journey_clock_present",
                        j.NowUtc != default),
                    ("journey_clock_not_future",
                        f.NowUtc >= j.NowUtc),
                    ("journey_sample_fresh",
                        f.NowUtc - j.NowUtc <=
                            TimeSpan.FromSeconds(2))))
                return DecisionFailure("remote_resume_contact_original_budget_unproved");
            // When a return-only budget is present, its own time and reserve checks replace the
            // original tick and wall reserve checks below.
            var ro = f.ReturnOnlyBudget;
            if (ro is not null)
            {
                var stop = VoyagerReturnOnlyIdleBudget.TimeFailure(ro, j)
                    ?? VoyagerReturnOnlyIdleBudget.ReserveFailure(ro, j, false);
                // The returned snapshot is merged with the current decision before its code is
                // returned.
                if (stop is not null) return DecisionFailure(stop);
            }
            else
            {
                // The tick sum is done in decimal so it cannot overflow long. Spent 1000, current
                // 5000, landed 4990 and reserve 3600 need 1000 + 10 + 14 + 3600 = 4624 ticks
                // within MaximumGameTicks. The wall reserve needs more than reserve/60 + 1 + 1/60
                // seconds before the deadline, about 61.02 s for 3600 ticks.
                if (!Ok(
                        ("original_tick_reserve",
                            j.LastLandedGameTick is not null
                            && j.SpentGameTicks + (decimal)j.CurrentGameTick
                                - j.LastLandedGameTick.Value
                                + FundedTicks + j.ReturnReserveGameTicks
                                <= j.MaximumGameTicks),
                        ("original_wall_reserve",
                            (j.JourneyDeadlineUtc - f.NowUtc).TotalSeconds >
                            j.ReturnReserveGameTicks / 60.0 + 1.0
                            + 1.0 / 60.0)))
                    return DecisionFailure("remote_resume_contact_original_budget_unproved");
            }
            // All energy readings must be finite and nonnegative, and the per-tick cost must be
            // strictly positive.
            if (!Ok(
                    ("core_observed",
                        Known(f.CoreEnergyJoules)),
                    ("per_tick_observed",
                        Known(f.PerNativeTickEnergyJoules)),
                    ("per_tick_positive",
                        f.PerNativeTickEnergyJoules > 0),
                    ("loaded_observed",
                        Known(j.AvailableLoadedEnergyJoules)),
                    ("return_floor_observed",
                        Known(j.LockedReturnFloorJoules))))
                return DecisionFailure("remote_resume_contact_funding_unproved");
            // The null-forgiving accesses rely on the checks above, which fail on null. At 2000 J
            // per tick the funded ticks cost 28000 J; with a 500000 J return floor, loaded energy
            // must reach 528000 J and the core must hold at least 28000 J.
            var currentAndStop = f.PerNativeTickEnergyJoules!.Value * FundedTicks;
            var required = j.LockedReturnFloorJoules!.Value + currentAndStop;
            // The products are checked again for finiteness, because a large per-tick cost or
            // floor can overflow to infinity.
            if (!Ok(
                    ("current_and_stop_cost_finite",
                        Known(currentAndStop)),
                    ("loaded_requirement_finite",
                        Known(required)),
                    ("current_and_stop_core_funded",
                        f.CoreEnergyJoules >= currentAndStop),
                    ("current_and_stop_loaded_funded",
                        j.AvailableLoadedEnergyJoules >= required)))
                return DecisionFailure("remote_resume_contact_current_and_stop_unfunded");
            return null;
        }

        /// <summary>
        /// Builds the evidence for one decision from whatever facts exist, tolerating null facts
        /// and a null journey. The captured tick prefers CapturedAtGameTick over the journey tick,
        /// and a default clock is recorded as null. The limits in force are recorded too, so the
        /// evidence shows which path's limits applied.
        /// </summary>
        private NativeResumeDecisionEvidence CaptureEvidence(
            NativeResumeContactFacts f, string stage)
        {
            var evidence = new NativeResumeDecisionEvidence(
                stage,
                f?.CapturedAtGameTick ?? f?.OriginalJourney?.CurrentGameTick,
                f is not null && f.NowUtc != default ? f.NowUtc : (DateTimeOffset?)null,
                f is not null);
            evidence.Observe(
                "native_ground_sphere_hit",
                f?.NativeGroundSphereHit);
            evidence.Observe(
                "all_foot_hits_owned",
                f?.AllFootHitsOwned);
            evidence.Observe(
                "strict_physical_idle",
                f?.StrictPhysicalIdleProved);
            // The premise labels go to NotReached here because CommonBlocker's ternary chain uses
            // the single-check Ok, which does not register names.
            evidence.NotReached(new[]
            {
                "contact_exact_recovery_binding_unproved",
                "contact_non_ground_native_premises_unproved",
                "contact_current_support_reference_unproved",
                "contact_foot_query_incomplete",
                "contact_native_ground_query_unavailable",
                "contact_foot_count_unproved",
                "contact_airborne_foot_overlap",
                "contact_grounded_foot_count",
                "contact_grounded_foot_owner_unproved",
                "contact_idle_observation",
                "contact_idle_without_native_ground",
            });
            evidence.Number("foot_overlap_count", f?.FootOverlapCount);
            evidence.Number("cast_distance_m", f?.CastDistanceMeters);
            evidence.Number("cast_normal_dot_up", f?.CastNormalDotUp);
            evidence.Number("inward_displacement_m", f?.InwardDisplacementMeters);
            evidence.Number("tangential_displacement_m", f?.TangentialDisplacementMeters);
            evidence.Number("speed_mps", f?.SpeedMetersPerSecond);
            evidence.Number("core_j", f?.CoreEnergyJoules);
            evidence.Number("per_tick_j", f?.PerNativeTickEnergyJoules);
            evidence.Number("funded_ticks", FundedTicks);
            evidence.Number("maximum_contact_ticks", WorkTickLimit);
            evidence.Number("maximum_contact_wall_seconds", WallSecondsLimit);
            evidence.Number("maximum_contact_speed_mps", SpeedLimit);
            var j = f?.OriginalJourney;
            evidence.Number("spent_ticks", j?.SpentGameTicks);
            evidence.Number("last_landed_tick", j?.LastLandedGameTick);
            evidence.Number("maximum_journey_ticks", j?.MaximumGameTicks);
            evidence.Number("return_ticks", j?.ReturnReserveGameTicks);
            evidence.Number("loaded_j", j?.AvailableLoadedEnergyJoules);
            evidence.Number("return_floor_j", j?.LockedReturnFloorJoules);
            evidence.Number("warpers", j?.NativeWarperCount);
            evidence.Number("original_extra_warpers", j?.OriginalExtraWarperReserve);
            evidence.Observe("journey_exact_binding", j?.ExactRemoteBinding);
            evidence.Observe("journey_native_idle", j?.NativePlayerIdle);
            // Seconds left before the journey deadline at the sample time; negative once the
            // deadline has passed.
            evidence.Number(
                "return_wall_seconds",
                j is null || f is null
                    ? null
                    : (j.JourneyDeadlineUtc - f.NowUtc).TotalSeconds);
            return evidence;
        }

        /// <summary>
        /// Known means finite and nonnegative; Finite rejects null, NaN and both infinities.
        /// </summary>
        private static bool Known(double? n) =>
            Finite(n) && n >= 0;
        private static bool Finite(double? n) =>
            n is not null && !double.IsNaN(n.Value) &&
            !double.IsInfinity(n.Value);

        /// <summary>
        /// Records one named predicate on the current decision; _decision must already be set,
        /// which CommonBlocker does first.
        /// </summary>
        private bool Ok(string name, bool? value) =>
            _decision.Require(name, value);

        /// <summary>
        /// Passes every name to NotReached first, then requires each in order and stops at the
        /// first false, so later names are never passed to Require. All values are computed before
        /// the call, so the order affects only what is recorded.
        /// </summary>
        private bool Ok(params (string Name, bool? Value)[] checks)
        {
            _decision.NotReached(checks.Select(c => c.Name).ToArray());
            foreach (var check in checks)
                if (!Ok(check.Name, check.Value)) return false;
            return true;
        }
    }
}
