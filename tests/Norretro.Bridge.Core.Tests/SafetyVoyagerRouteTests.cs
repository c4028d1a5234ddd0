/*
 * Tests the Voyager safety policies by changing one or two fields of a healthy baseline and
 * asserting the exact blocker codes, rejection strings and derived numbers that come back. The
 * builder helpers return a fresh object on every call, so a mutation in one test never reaches
 * another. Route budgeting, warp entry and walking plans are mostly checked through single static
 * calls. Surface observation, surface recovery and warp stop/entry state are driven call by call,
 * so the tests also pin down the order and timing in which samples and steps must arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Tests;

/// <summary>
/// Tests are grouped by prefix: S61 route budgets, S62 same-session surface source binding, S63
/// surface recovery runs, S64 visibility, S65 wall windows, S66/S67 warp entry and stop, S68
/// walking routes.
/// </summary>
public class SafetyVoyagerRouteTests
{
    /// <summary>
    /// Fixed reference instant that every wall-clock value below is offset from, so time-window
    /// assertions stay deterministic.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The same id appears as the session's WriteQuarantineActionId and as OriginalMove.ActionId,
    /// and binding.OriginalActionId is expected to equal it.
    /// </summary>
    private const string MoveId = "11111111-1111-1111-1111-111111111111";
    /// <summary>
    /// Reused as the return journey id, the original move's idempotency key and both the journey
    /// and expected journey ids of a surface source, so these values agree in the baseline.
    /// </summary>
    private const string JourneyGuid = "22222222-2222-2222-2222-222222222222";

    /// <summary>
    /// Takes doubles for convenience and narrows each component to float, which is what the
    /// snapshot stores.
    /// </summary>
    private static Vector3Snapshot V(double x, double y, double z) => new() { X = (float)x, Y = (float)y, Z = (float)z };

    /// <summary>
    /// Projects blockers to their codes in list order, so assertions on the result also check the
    /// order in which a policy reports blockers.
    /// </summary>
    private static string[] Codes(IEnumerable<VoyagerRouteBlocker> blockers) => blockers.Select(b => b.Code).ToArray();

    /// <summary>
    /// With no journey id the request is an outbound leg with a 36000-tick horizon and an
    /// 18000-tick return reserve. With a journey id it is a return leg and both values are zero,
    /// because the return inherits its horizon from the stored journey.
    /// </summary>
    private static PreviewVoyagerRouteRequest Route(string? journeyId = null) => new()
    {
        JourneyId = journeyId, PlanetId = 1, DestinationPlanetId = 20, StateHashVersion = 1,
        ExpectedPlayerStateHash = "p", ExpectedCatalogStateHash = "c",
        MaximumFlightGameTicks = journeyId == null ? 36000 : 0, ReturnReserveGameTicks = journeyId == null ? 18000 : 0,
        MaximumWarpGameTicksPerLeg = 1800, MaximumArrivalOffsetMeters = 200000, MinimumCoreEnergyRatio = 0.9
    };

    /// <summary>
    /// Baseline budget facts that pass every check for the outbound Route(). PlayerStateHash and
    /// CatalogStateHash equal the request's expected hashes "p" and "c", and ReturnJourneyId equals
    /// JourneyGuid so the return-leg case verifies too.
    /// </summary>
    private static VoyagerRouteBudgetInput Budget() => new()
    {
        SessionId = "s", NativeVersion = "v", PlayerStateHash = "p", CatalogStateHash = "c",
        OriginPlanetId = 1, OriginStarId = 1, DestinationPlanetId = 20, DestinationStarId = 2, CapturedAtGameTick = 500,
        DestinationVisible = true, DistanceMeters = 4820000, IsAlive = true, IsGrounded = true, ControllerEnabled = true,
        PlayerOrderIdle = true, BuildUiIdle = true, ThrusterLevel = 3, MaxSailSpeed = 2000, MaxWarpSpeed = 480000,
        CoreEnergyJoules = 1e8, CoreCapacityJoules = 1e8, FuelStorageEnergyJoules = 5e8, WarpKeepingPowerPerSpeed = 1,
        WarpStartPowerPerSpeed = 10, EnergyConsumptionCoefficient = 1, ThrustPowerPerAcceleration = 1, NativeWarperCount = 2,
        ReturnJourneyVerified = true, ReturnJourneyId = JourneyGuid, ReturnLegMaximumGameTicks = 7200,
        RemainingJourneyGameTicks = 7200, ProtectedRemainingJourneyGameTicks = 9000, LockedReturnEnergyFloorJoules = 1e8,
        LockedWithdrawalReserveJoules = 1e8, LockedReturnCoreMinimumJoules = 5e7, OriginalExtraWarperReserve = 1
    };

    /// <summary>
    /// The baseline route is accepted. The outbound maximum is 36000 − 18000 = 18000 ticks, and the
    /// return core minimum is 0.9 × the 1e8 J core capacity = 9e7 J. A ratio outside 0.8..1.0 is
    /// reported both by ValidateRequest and as a single blocker from Evaluate.
    /// </summary>
    [Fact]
    public void S61_OutboundRouteIsBudgetedAndBadRatioRefused()
    {
        // A null result from ValidateRequest means the request is acceptable.
        Assert.Null(VoyagerRouteBudgetPolicy.ValidateRequest(Route()));
        var budget = VoyagerRouteBudgetPolicy.Evaluate(Budget(), Route());
        Assert.Empty(budget.Blockers);
        Assert.True(budget.BudgetSufficient);
        Assert.Equal("finite_native_warp_duration_and_explicit_return_recharge_v2", budget.BudgetBasis);
        Assert.Equal(2, budget.RequiredWarpers);
        Assert.Equal(18000, budget.OutboundMaximumGameTicks);
        Assert.Equal(36000, budget.MaximumJourneyGameTicks);
        Assert.Null(budget.EffectiveRoundTripWallSeconds);
        Assert.Equal(1200, budget.MinimumFlightGameTicksAtMaximumSpeed);
        Assert.Equal(3e8, budget.LandingReserveJoules);
        Assert.Equal(9e7, budget.ReturnCoreEnergyMinimumJoules);
        Assert.Equal(18033642.467090316, budget.CoreBufferRequiredJoules, 6);
        Assert.Equal(436067284.9341806, budget.RequiredEnergyJoules, 5);
        // Expected route hash for the baseline inputs; any change to the hashed fields or their
        // canonical form changes this value.
        Assert.Equal("sha256:b2f70481ab813af8ccdf823c1a2410bf642001cc9e41b86f0a30ed08758e8e37", budget.RouteStateHash);

        const string ratio = "Minimum core-energy ratio must be finite and from 0.8 through 1.0.";
        var bad = Route();
        bad.MinimumCoreEnergyRatio = 0.5;
        Assert.Equal(ratio, VoyagerRouteBudgetPolicy.ValidateRequest(bad));
        var refused = VoyagerRouteBudgetPolicy.Evaluate(Budget(), bad);
        // An invalid request stops Evaluate before budgeting, so only the request blocker is
        // listed and BudgetComputed is false.
        Assert.Equal(new[] { "invalid_voyager_request" }, Codes(refused.Blockers));
        Assert.Equal(ratio, refused.Blockers[0].Message);
        Assert.False(refused.BudgetComputed);
        Assert.False(refused.BudgetSufficient);
        // ValidateRequest rejects a null request by throwing rather than by returning a message.
        Assert.Throws<ArgumentNullException>(() => VoyagerRouteBudgetPolicy.ValidateRequest(null!));
    }

    /// <summary>
    /// An explicit wall of 300 s is under the 600 s floor. A return leg may not carry an explicit
    /// wall at all, even a valid 600. The same origin and destination is refused. A 34000-tick
    /// reserve leaves 36000 − 34000 = 2000 outbound ticks, below the 3600 per-leg minimum.
    /// </summary>
    [Fact]
    public void S61_RequestRulesRefuseWallOnReturnAndSameDestination()
    {
        var wall = Route();
        wall.MaximumRoundTripWallSeconds = 300;
        const string wallMessage = "Explicit outbound wall seconds must be600..86400; a return inherits its protected original/effective deadline.";
        Assert.Equal(wallMessage, VoyagerRouteBudgetPolicy.ValidateRequest(wall));
        var returnWall = Route(JourneyGuid);
        returnWall.MaximumRoundTripWallSeconds = 600;
        Assert.Equal(wallMessage, VoyagerRouteBudgetPolicy.ValidateRequest(returnWall));
        var same = Route();
        same.DestinationPlanetId = 1;
        Assert.Equal("Use a positive origin planet and either a different positive destination planet or an explicit positive destination star with planet zero.",
            VoyagerRouteBudgetPolicy.ValidateRequest(same));
        var reserve = Route();
        reserve.ReturnReserveGameTicks = 34000;
        Assert.Equal("The whole return-trip horizon must be 7200 through 108000 game ticks, with at least 3600 ticks reserved for each leg.",
            VoyagerRouteBudgetPolicy.ValidateRequest(reserve));
    }

    /// <summary>
    /// Evaluate keeps going after the first problem: a thruster level of 2 and a changed player
    /// hash both show up, in that order, while the budget still counts as computed but
    /// insufficient. Planned surface work adds to the journey and to the route hash.
    /// </summary>
    [Fact]
    public void S61_EvaluateListsEveryBlockerAndFoldsSurfaceWorkIntoHash()
    {
        var input = Budget();
        input.ThrusterLevel = 2;
        input.PlayerStateHash = "changed";
        var blocked = VoyagerRouteBudgetPolicy.Evaluate(input, Route());
        Assert.Equal(new[] { "warp_technology_required", "stale_player_state" }, Codes(blocked.Blockers));
        Assert.True(blocked.BudgetComputed);
        Assert.False(blocked.BudgetSufficient);

        var baseHash = VoyagerRouteBudgetPolicy.Evaluate(Budget(), Route()).RouteStateHash;
        var work = Route();
        work.PlannedSurfaceWorkGameTicks = 3600;
        var withWork = VoyagerRouteBudgetPolicy.Evaluate(Budget(), work);
        Assert.True(withWork.BudgetSufficient);
        // 36000 flight ticks plus 3600 ticks of planned surface work gives 39600.
        Assert.Equal(39600, withWork.MaximumJourneyGameTicks);
        Assert.Equal(1440, withWork.EffectiveRoundTripWallSeconds);
        // The expected hash is the baseline route hash folded together with a fixed tag, the work
        // ticks as a long and the derived 1440 seconds as a nullable int.
        Assert.Equal(CanonicalStateHash.Combine("voyager-planned-surface-work-v1", baseHash, 3600L, (int?)1440), withWork.RouteStateHash);
    }

    /// <summary>
    /// A return leg takes its outbound maximum from ReturnLegMaximumGameTicks (7200) and reports
    /// the protected 9000 ticks. PlanTicks passes through a non-negative value and gives null for
    /// −1.
    /// </summary>
    [Fact]
    public void S61_ReturnLegKeepsLockedReserveAndRefusesWidenedHorizon()
    {
        var back = VoyagerRouteBudgetPolicy.Evaluate(Budget(), Route(JourneyGuid));
        Assert.Empty(back.Blockers);
        Assert.True(back.IsReturnLeg);
        Assert.Equal(2, back.RequiredWarpers);
        Assert.Equal(7200, back.OutboundMaximumGameTicks);
        Assert.Equal(9000, back.ProtectedRemainingJourneyGameTicks);
        Assert.Equal(0, back.ReturnEnergyBudgetJoules);
        Assert.Equal(5000, VoyagerReturnHorizonProjection.PlanTicks(5000, 7200));
        Assert.Null(VoyagerReturnHorizonProjection.PlanTicks(-1, 7200));

        // Two faults at once: a foreign return journey id and remaining ticks widened to equal the
        // protected 9000. Both are listed, no warpers are required, and the budget is not
        // computed.
        var widened = Budget();
        widened.RemainingJourneyGameTicks = 9000;
        widened.ReturnJourneyId = "other";
        var refused = VoyagerRouteBudgetPolicy.Evaluate(widened, Route(JourneyGuid));
        Assert.Equal(new[] { "return_journey_not_verified", "return_journey_reserve_invalid" }, Codes(refused.Blockers));
        Assert.Equal(0, refused.RequiredWarpers);
        Assert.False(refused.BudgetComputed);
    }

    /// <summary>
    /// Original journey funding facts relative to the given tick and instant. The landing is 100
    /// ticks back, and the journey deadline is an hour after T0, which leaves wall reserve for
    /// captures near T0.
    /// </summary>
    private static VoyagerLocalActionBudgetFacts Journey(long tick, DateTimeOffset now) => new()
    {
        ExactRemoteBinding = true, CurrentGameTick = tick, LastLandedGameTick = tick - 100, SpentGameTicks = 1000,
        MaximumGameTicks = 36000, ReturnReserveGameTicks = 3600, WorkGameTicks = 1, TailGameTicks = 13, NowUtc = now,
        JourneyDeadlineUtc = T0.AddHours(1), AvailableLoadedEnergyJoules = 1e7, LockedReturnFloorJoules = 1e6,
        NativeWarperCount = 1
    };

    /// <summary>
    /// Surface recovery facts with every proof flag set and the original journey built for the same
    /// tick and instant. The tests then break one fact at a time.
    /// </summary>
    private static VoyagerSurfaceRecoveryFacts Funding(long tick, DateTimeOffset now) => new()
    {
        GameTick = tick, NowUtc = now, ExactSourceWorldAndScene = true, NativeModesCostsAndOrderProved = true,
        CurrentTerrainSupportProved = true, DryLandingPatchProved = true, StrictGroundedWalkWithZeroTail = true,
        OriginalOrderAbsent = true, DistanceFromSourceMeters = 2, DistanceToTargetMeters = 3,
        OriginalJourney = Journey(tick, now), CoreEnergyJoules = 1e6, PerNativeTickEnergyJoules = 100
    };

    /// <summary>
    /// Nine distinct objects stand in for the native references. Sources built from one array share
    /// identity, and a second Refs() call differs in every slot.
    /// </summary>
    private static object[] Refs() => Enumerable.Range(0, 9).Select(_ => new object()).ToArray();

    /// <summary>
    /// Builds a frozen surface source at a given render frame, captured `seconds` after T0. Every
    /// other value is identical between calls, so two sources differ only in frame, time and
    /// whatever a test mutates.
    /// </summary>
    private static VoyagerSameSessionSurfaceSourceFacts Source(object[] refs, int frame, double seconds)
    {
        var at = T0.AddSeconds(seconds);
        // A stationary player drifting on planet 3 at (0, 0, 200) with all velocities zero and
        // tick 5000. That tick matches the session GameTick and the Funding tick passed below.
        var player = new PlayerStateSnapshot
        {
            SessionId = "s1", PlanetId = 3, CapturedAtGameTick = 5000, IsAlive = true, IsOnPlanet = true,
            MovementState = "Drift", StateHashVersion = 1, Position = V(0, 0, 200), CoreEnergy = 1e6,
            ConstructionDrones = new ConstructionDroneSnapshot { ActiveObservationsComplete = true, Total = 2, Alive = 2, Idle = 2 },
            NativeLocalControlEnergy = new NativeLocalControlEnergySnapshot
                { CostInputsProved = true, IndependentDebitsExcluded = true, Basis = "b", PerNativeTickEnergyUpperJoules = 100 },
            NativePhysics = new NativePlayerPhysicsSnapshot
            {
                State = "observed", SimulationMode = "FixedUpdate", AutoSimulation = true, AutoSyncTransforms = false,
                FixedDeltaTimeSeconds = 1 / 60f, UseGravity = true, Constraints = "None", CollisionDetectionMode = "Discrete",
                GroundContact = new NativePlayerGroundContactSnapshot
                    { State = "observed", CapturedAtGameTick = 5000, CheckSphereHit = false, QueriesHitTriggers = false },
                SameDefaultPhysicsScene = true, CollidersComplete = true, CollidersTruncated = false, IsKinematic = false,
                DetectCollisions = true, ControllerMovementStateInFrame = "Drift", CurrentOrderPresent = false,
                Velocity = V(0, 0, 0), WalkRtsVelocity = V(0, 0, 0), DriftRtsVelocity = V(0, 0, 0),
                WalkManualVelocity = V(0, 0, 0), DriftManualVelocity = V(0, 0, 0), ControllerVerticalSpeed = 0f
            }
        };
        // Hashed only after every field is set, so the stored StateHash matches the snapshot that
        // the policy rehashes.
        player.StateHash = CanonicalStateHash.PlayerAction(player);
        // The session is write-quarantined by MoveId, and the original move is a terminal
        // outcome_unknown failure on the native tail. These are the conditions the tests expect a
        // same-session surface source to require.
        return new VoyagerSameSessionSurfaceSourceFacts
        {
            World = refs[0], Player = refs[1], Controller = refs[2], Rigidbody = refs[3], Factory = refs[4],
            NativeSceneBinding = refs[5], NativeTransformBinding = refs[6], JourneyStore = refs[7], OriginalActionRecord = refs[8],
            ExactNativeReferencesProved = true, SceneAndColliderOwnershipProved = true, NativeTransformStillMatches = true,
            DurableEvidenceVerified = true, JourneySnapshotFingerprint = CanonicalStateHash.Combine("journey"),
            DurableEvidenceFingerprint = CanonicalStateHash.Combine("durable"),
            Session = new SessionState
            {
                GameLoaded = true, OwnedByNorretro = true, WriteHealth = "quarantined", SessionId = "s1", SaveName = "save",
                GameVersion = "1.0", PeacefulMode = "confirmed_peaceful", SandboxMode = "confirmed_disabled",
                ResourceMultiplier = 1f, LocalPlanetId = 3, GameTick = 5000, Revision = 1, WriteQuarantineActionId = MoveId,
                WriteBlockers = new() { new WriteBlocker { Code = "WRITE_SUBSYSTEM_QUARANTINED", Message = "m" } }
            },
            OriginalMove = new ActionResultSnapshot
            {
                ActionId = MoveId, IdempotencyKey = JourneyGuid, ActionKind = "move", State = "outcome_unknown", Terminal = true,
                FailureKind = "voyager_local_native_tail_unproved", BeforeStateHash = CanonicalStateHash.Combine("before"),
                Message = "m", SessionId = "s1", PlanetId = 3, StartedAtGameTick = 4900, CompletedAtGameTick = 4990,
                NativeFirstFailure = new NativeResumeFailureSnapshot
                {
                    Code = "voyager_local_native_tail_unproved", Stage = "original_move_stop_pre_player", FactsState = "observed",
                    FirstFailedPredicate = "strict_ground_sphere", CapturedAtGameTick = 4990, CapturedAtUtc = T0.AddSeconds(-60),
                    Predicates = { ["strict_ground_sphere"] = "false" }, Observations = { ["original_order_absent"] = "true" }
                }
            },
            NativePaused = true, RenderFrame = frame, CapturedAtUtc = at, NoOtherActiveActions = true, NativeInputIdle = true,
            PlayerState = player, RigidbodyVelocity = V(0, 0, 0), RigidbodyAngularVelocity = V(0, 0, 0), Target = V(0, 3, 200),
            JourneyId = JourneyGuid, ExpectedJourneyId = JourneyGuid, Funding = Funding(5000, at),
            OriginalJourneyIssuedAtUtc = T0.AddMinutes(-10), OriginalJourneyDeadlineUtc = T0.AddHours(1)
        };
    }

    /// <summary>
    /// Runs a single Observe on a baseline source altered by `change`. It returns the rejection
    /// code, or null when the first sample is not rejected.
    /// </summary>
    private static string? FirstRejection(Action<VoyagerSameSessionSurfaceSourceFacts> change)
    {
        var facts = Source(Refs(), 10, 0);
        change(facts);
        var observation = new VoyagerSameSessionSurfaceObservation();
        return observation.Observe(facts) == VoyagerSameSessionSurfaceObservationState.Rejected ? observation.Rejection : null;
    }

    /// <summary>
    /// Two samples on consecutive frames half a second apart bind the source. The binding copies
    /// the target and source tick, carries a canonical fingerprint and does not itself grant a
    /// resume. A third capture a second after T0 with the same references still matches.
    /// </summary>
    [Fact]
    public void S62_TwoFrozenFramesBindTheSourceAndNullIsRefused()
    {
        var refs = Refs();
        var observation = new VoyagerSameSessionSurfaceObservation();
        Assert.Equal(VoyagerSameSessionSurfaceObservationState.FirstSampleObserved, observation.Observe(Source(refs, 10, 0)));
        Assert.Equal(VoyagerSameSessionSurfaceObservationState.Bound, observation.Observe(Source(refs, 11, 0.5)));
        var binding = observation.Binding;
        Assert.Equal(MoveId, binding.OriginalActionId);
        Assert.Equal(5000, binding.SourceGameTick);
        Assert.Equal((0f, 3f, 200f), (binding.Target.X, binding.Target.Y, binding.Target.Z));
        Assert.True(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(binding.Fingerprint));
        Assert.False(binding.GrantsResume);
        Assert.True(binding.MatchesFresh(Source(refs, 12, 1), out var rejection));
        // On success the out rejection is the empty string, not null.
        Assert.Equal("", rejection);

        var refused = new VoyagerSameSessionSurfaceObservation();
        // A null sample is rejected with a code rather than an exception, unlike the static
        // ValidateRequest methods.
        Assert.Equal(VoyagerSameSessionSurfaceObservationState.Rejected, refused.Observe(null!));
        Assert.Equal("same_session_surface_native_binding_unproved", refused.Rejection);
    }

    /// <summary>
    /// The second sample must arrive soon: 3 s is too late. The first sample object must not change
    /// after it is observed. A repeated frame is tolerated only while its content is unchanged.
    /// </summary>
    [Fact]
    public void S62_ObservationRejectsLateChangedOrRepeatedSamples()
    {
        var refs = Refs();
        var late = new VoyagerSameSessionSurfaceObservation();
        late.Observe(Source(refs, 10, 0));
        Assert.Equal(VoyagerSameSessionSurfaceObservationState.Rejected, late.Observe(Source(refs, 11, 3)));
        Assert.Equal("same_session_surface_observation_expired", late.Rejection);

        var mutated = new VoyagerSameSessionSurfaceObservation();
        var first = Source(refs, 10, 0);
        mutated.Observe(first);
        // Mutating `first` after it was observed is detected at the next Observe, so the
        // observation keeps hold of the object it was given.
        first.Target = V(0, 4, 200);
        mutated.Observe(Source(refs, 11, 0.5));
        Assert.Equal("same_session_surface_first_sample_changed", mutated.Rejection);

        var repeated = new VoyagerSameSessionSurfaceObservation();
        repeated.Observe(Source(refs, 10, 0));
        // A sample with the same frame number leaves the state at FirstSampleObserved instead of
        // binding; a later frame is needed.
        Assert.Equal(VoyagerSameSessionSurfaceObservationState.FirstSampleObserved, repeated.Observe(Source(refs, 10, 0.2)));
        var moved = Source(refs, 10, 0.3);
        moved.Target = V(0, 4, 200);
        repeated.Observe(moved);
        Assert.Equal("same_session_surface_same_frame_changed", repeated.Rejection);
        // Once rejected, no binding is exposed.
        Assert.Null(repeated.Binding);
    }

    /// <summary>
    /// TryBind needs a later frame within the window: a repeated frame and a 2.5 s gap are both
    /// refused, while 2 s is accepted. It also needs the same reference objects and an unchanged
    /// fingerprint. The resulting binding then screens fresh captures for reference identity, age
    /// and bound state.
    /// </summary>
    [Fact]
    public void S62_TryBindNeedsLaterFrameSameObjectsAndSameFingerprint()
    {
        var refs = Refs();
        Assert.False(VoyagerSameSessionSurfaceSourcePolicy.TryBind(Source(refs, 10, 0), Source(refs, 10, 0.5), out var none, out var rejection));
        Assert.Null(none);
        Assert.Equal("same_session_surface_stable_pause_unproved", rejection);
        Assert.False(VoyagerSameSessionSurfaceSourcePolicy.TryBind(Source(refs, 10, 0), Source(refs, 11, 2.5), out _, out rejection));
        Assert.Equal("same_session_surface_stable_pause_unproved", rejection);
        // A fresh Refs() array gives every native reference a new identity, which is reported as a
        // changed frozen source.
        Assert.False(VoyagerSameSessionSurfaceSourcePolicy.TryBind(Source(refs, 10, 0), Source(Refs(), 11, 0.5), out _, out rejection));
        Assert.Equal("same_session_surface_frozen_source_changed", rejection);
        var moved = Source(refs, 11, 0.5);
        moved.Target = V(0, 4, 200);
        Assert.False(VoyagerSameSessionSurfaceSourcePolicy.TryBind(Source(refs, 10, 0), moved, out _, out rejection));
        Assert.Equal("same_session_surface_frozen_source_changed", rejection);
        Assert.True(VoyagerSameSessionSurfaceSourcePolicy.TryBind(Source(refs, 10, 0), Source(refs, 11, 2), out var binding, out rejection));
        Assert.Equal("", rejection);

        // Only the first slot, the World reference, is replaced, and that alone fails
        // MatchesFresh.
        var rebuilt = (object[])refs.Clone();
        rebuilt[0] = new object();
        Assert.False(binding.MatchesFresh(Source(rebuilt, 12, 2), out rejection));
        Assert.Equal("same_session_surface_native_reference_changed", rejection);
        Assert.False(binding.MatchesFresh(Source(refs, 12, 4.5), out rejection));
        Assert.Equal("same_session_surface_capture_expired", rejection);
        var changed = Source(refs, 12, 2.5);
        changed.Target = V(0, 4, 200);
        Assert.False(binding.MatchesFresh(changed, out rejection));
        Assert.Equal("same_session_surface_bound_state_changed", rejection);
    }

    /// <summary>
    /// One mutation per capture group, each producing its own rejection code, so the screening
    /// order and grouping are visible. StopWallPatienceSeconds and a journey deadline only 61 s
    /// past the capture each exhaust the original journey's reserve.
    /// </summary>
    [Fact]
    public void S62_EachCaptureGroupIsScreened()
    {
        Assert.Equal("same_session_surface_quarantine_unproved", FirstRejection(f => f.Session.WritesAllowed = true));
        Assert.Equal("same_session_surface_original_move_unproved", FirstRejection(f => f.OriginalMove.Message = "other"));
        Assert.Equal("same_session_surface_paused_order_unproved", FirstRejection(f => f.NativePaused = null));
        Assert.Equal("same_session_surface_player_unproved", FirstRejection(f => f.PlayerState.Speed = 0.1f));
        Assert.Equal("same_session_surface_frozen_pose_unproved", FirstRejection(f => f.RigidbodyVelocity = V(0, 0.01, 0)));
        Assert.Equal("same_session_surface_target_or_support_unproved", FirstRejection(f => f.Target = V(0, 0, 205)));
        Assert.Equal("same_session_surface_original_reserve_unproved", FirstRejection(f => f.Funding.StopWallPatienceSeconds = 2));
        Assert.Equal("same_session_surface_original_wall_reserve_unproved",
            FirstRejection(f => f.Funding.OriginalJourney.JourneyDeadlineUtc = T0.AddSeconds(61)));
        // A proposed recovery deadline 30 minutes after the capture is outside the allowed window.
        Assert.Equal("same_session_surface_proposed_window_invalid", FirstRejection(f => f.ProposedRecoveryDeadlineUtc = T0.AddMinutes(30)));
    }

    private static PrepareOwnedWorldResumeRequest Resume(Vector3Snapshot? target) => new()
    {
        SurfaceRecoveryTarget = target, RecoveryMode = "authorize_remote_primary_recovery",
        MaximumChargeGameTicks = 600, MaximumChargeWallSeconds = 20
    };

    /// <summary>
    /// An empty request is valid because it asks for no surface recovery. A run started at tick
    /// 1000 completes on its first universe-then-physics pair and refuses any step after
    /// completion.
    /// </summary>
    [Fact]
    public void S63_RecoveryRunCompletesOnGroundedWalkAndNearTargetIsRefused()
    {
        Assert.Null(VoyagerSurfaceRecoveryPolicy.ValidateRequest(new PrepareOwnedWorldResumeRequest()));
        Assert.Null(VoyagerSurfaceRecoveryPolicy.ValidateRequest(Resume(V(0, 0, 200))));
        // The run starts at tick 1000 at T0. Later steps are checked against that tick and that
        // instant.
        var run = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        Assert.Null(run.ObserveUniverse(1001, T0.AddSeconds(0.5), true));
        Assert.Equal(VoyagerSurfaceRecoveryStep.Complete, run.ObservePhysics(Funding(1001, T0.AddSeconds(0.6))));
        Assert.True(run.Completed);
        Assert.Equal(1001, run.LastPhysicsTick);
        Assert.Equal("surface_recovery_already_completed", run.ObserveUniverse(1002, T0.AddSeconds(0.7), true));

        // A target only 0.5 m from the coordinate origin is refused with the general authorization
        // message.
        Assert.Equal("Surface recovery requires explicit finite current-world authorization, one finite target and charge caps at least600 ticks/20 seconds; no default fallback or replay.",
            VoyagerSurfaceRecoveryPolicy.ValidateRequest(Resume(V(0, 0, 0.5))));
        // An expected source tick without a target is a separate, specific error.
        Assert.Equal("An expected surface-source tick requires an explicit surface target.",
            VoyagerSurfaceRecoveryPolicy.ValidateRequest(new PrepareOwnedWorldResumeRequest { SurfaceRecoveryExpectedSourceGameTick = 5 }));
        // A negative starting tick is rejected by the constructor.
        Assert.Throws<ArgumentOutOfRangeException>(() => new VoyagerSurfaceRecoveryPolicy(-1, T0));
    }

    /// <summary>
    /// A physics step before any universe step fails the sequence. A universe step 3 s after start
    /// fails the clock, while 1.9 s passes. A physics step at 2.1 s exhausts the wall. Null facts
    /// fail with their own code, and the first failure is kept and returned for every later step.
    /// </summary>
    [Fact]
    public void S63_StepsMustAlternateWithinClockAndKeepTheFirstFailure()
    {
        var unordered = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        Assert.Equal(VoyagerSurfaceRecoveryStep.Rejected, unordered.ObservePhysics(Funding(1001, T0.AddSeconds(0.5))));
        Assert.Equal("surface_recovery_native151_501_sequence_unproved", unordered.Failure);
        // After a failure, ObserveUniverse returns the stored failure instead of evaluating the
        // new step.
        Assert.Equal("surface_recovery_native151_501_sequence_unproved", unordered.ObserveUniverse(1001, T0.AddSeconds(0.6), true));

        var slow = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        Assert.Equal("surface_recovery_native151_binding_or_clock_unproved", slow.ObserveUniverse(1001, T0.AddSeconds(3), true));

        var lateFirstStep = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        Assert.Null(lateFirstStep.ObserveUniverse(1001, T0.AddSeconds(1.9), true));
        Assert.Equal(VoyagerSurfaceRecoveryStep.Rejected, lateFirstStep.ObservePhysics(Funding(1001, T0.AddSeconds(2.1))));
        Assert.Equal("surface_recovery_wall_exhausted", lateFirstStep.Failure);

        var missing = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        Assert.Equal(VoyagerSurfaceRecoveryStep.Rejected, missing.ObservePhysics(null!));
        Assert.Equal("surface_recovery_facts_missing", missing.Failure);
    }

    /// <summary>
    /// Alternating steps 0.01 s apart from tick 1001 through 1599 keep continuing while the native
    /// mode blocker holds. The physics step at tick 1600, 600 ticks after the start, is refused as
    /// work exhausted.
    /// </summary>
    [Fact]
    public void S63_WorkStopsAt600TicksAndIdleContactNeverCompletes()
    {
        var run = new VoyagerSurfaceRecoveryPolicy(1000, T0);
        for (long tick = 1001; tick < 1600; tick++)
        {
            var now = T0.AddSeconds((tick - 1000) * 0.01);
            Assert.Null(run.ObserveUniverse(tick, now, true));
            var facts = Funding(tick, now);
            // Idle ground contact that is not proved keeps the run going instead of completing or
            // rejecting it.
            facts.NativeModeBlocker = "remote_idle_ground_contact_unproved";
            Assert.Equal(VoyagerSurfaceRecoveryStep.Continue, run.ObservePhysics(facts));
        }
        Assert.Null(run.ObserveUniverse(1600, T0.AddSeconds(6), true));
        Assert.Equal(VoyagerSurfaceRecoveryStep.Rejected, run.ObservePhysics(Funding(1600, T0.AddSeconds(6))));
        Assert.Equal("surface_recovery_work_exhausted", run.Failure);

        // The reserve check is tested on its own. A deadline 61 s past NowUtc fails and 61.02 s
        // passes, so the cutoff lies between those two values.
        var tight = Funding(1001, T0.AddSeconds(0.5));
        tight.OriginalJourney.JourneyDeadlineUtc = T0.AddSeconds(0.5 + 61);
        Assert.False(VoyagerSurfaceRecoveryPolicy.OriginalReserveAllows(tight));
        tight.OriginalJourney.JourneyDeadlineUtc = T0.AddSeconds(0.5 + 61.02);
        Assert.True(VoyagerSurfaceRecoveryPolicy.OriginalReserveAllows(tight));
    }

    /// <summary>
    /// The request raises its own tick cap to 1200, but the plan must echo the policy caps of 600
    /// ticks and 20 seconds. Echoing 1200, claiming a successful outbound source, or a request
    /// without a target each break the match.
    /// </summary>
    [Fact]
    public void S63_EchoMustCopyTargetAndCarryThePolicyCaps()
    {
        var request = Resume(V(0, 0, 200));
        request.MaximumChargeGameTicks = 1200;
        var plan = new PreparedOwnedWorldResumePlan
        {
            SurfaceRecoveryTarget = VoyagerSurfaceRecoveryPolicy.CopyTarget(request.SurfaceRecoveryTarget),
            RecoveryMode = request.RecoveryMode, RemotePrimaryRecoveryAuthorizationUsed = true,
            CompletedSavedLandingAdmissionUsed = true, SurfaceRecoveryMaximumWorkGameTicks = 600,
            SurfaceRecoveryMaximumWallSeconds = 20, UserConfirmationRequired = true, ConfirmationDigest = "d"
        };
        Assert.True(VoyagerSurfaceRecoveryPolicy.HasMatchingEcho(request, plan));
        plan.SurfaceRecoveryMaximumWorkGameTicks = 1200;
        Assert.False(VoyagerSurfaceRecoveryPolicy.HasMatchingEcho(request, plan));
        plan.SurfaceRecoveryMaximumWorkGameTicks = 600;
        plan.SuccessfulOutboundSurfaceSourceUsed = true;
        Assert.False(VoyagerSurfaceRecoveryPolicy.HasMatchingEcho(request, plan));
        Assert.False(VoyagerSurfaceRecoveryPolicy.HasMatchingEcho(Resume(null), plan));
    }

    /// <summary>
    /// A local star at level 2 is observed with no reason code. A star 2e7 m away requires level 4,
    /// so level 2 gets no observation and unknown resources.
    /// </summary>
    [Fact]
    public void S64_LocalStarIsObservedAndFarStarNeedsLevelFour()
    {
        var local = VoyagerVisibilityPolicy.EvaluateStar(2, true, 0, true, true);
        Assert.Equal((2, true, "observed", ""), (local.RequiredObserveLevel, local.ObservationAllowed, local.ResourceVisibility, local.ReasonCode));

        var far = VoyagerVisibilityPolicy.EvaluateStar(2, false, 2e7, true, true);
        Assert.Equal((4, false, "unknown", "native_observation_level_required"),
            (far.RequiredObserveLevel, far.ObservationAllowed, far.ResourceVisibility, far.ReasonCode));
    }

    /// <summary>
    /// The level needed for a far star steps from 3 to 4 at exactly 14400000 m. Bad inputs, a
    /// pending scan and an incomplete summary each give their own reason. A planet can be observed
    /// at level 1 when the fourth flag is set.
    /// </summary>
    [Fact]
    public void S64_DistanceFactoryAndReasonOrderDecideObservation()
    {
        Assert.Equal(3, VoyagerVisibilityPolicy.EvaluateStar(3, false, 14399999, true, true).RequiredObserveLevel);
        Assert.Equal(4, VoyagerVisibilityPolicy.EvaluateStar(3, false, 14400000, true, true).RequiredObserveLevel);
        // A NaN distance is treated as invalid input before any level comparison.
        Assert.Equal("invalid_observation_inputs", VoyagerVisibilityPolicy.EvaluateStar(1, false, double.NaN, false, false).ReasonCode);
        var pending = VoyagerVisibilityPolicy.EvaluateStar(2, true, 0, false, true);
        Assert.Equal(("native_scan_pending", "unknown"), (pending.ReasonCode, pending.ResourceVisibility));
        Assert.Equal("native_resource_summary_incomplete", VoyagerVisibilityPolicy.EvaluateStar(2, true, 0, true, false).ReasonCode);

        var owned = VoyagerVisibilityPolicy.EvaluatePlanet(1, false, false, true, 5e7, true, true);
        Assert.Equal((4, true, "observed"), (owned.RequiredObserveLevel, owned.ObservationAllowed, owned.ResourceVisibility));
        Assert.False(VoyagerVisibilityPolicy.EvaluatePlanet(1, false, false, false, 5e7, true, true).ObservationAllowed);

        // Level 3 sees a star's planets at 1e7 m but not at 2e7 m. With the last argument true,
        // planets are visible at 2e7 m even at level 2.
        Assert.True(VoyagerVisibilityPolicy.CanViewStarPlanets(3, false, 1e7, false));
        Assert.False(VoyagerVisibilityPolicy.CanViewStarPlanets(3, false, 2e7, false));
        Assert.True(VoyagerVisibilityPolicy.CanViewStarPlanets(3, false, 2e7, true));
        Assert.True(VoyagerVisibilityPolicy.CanViewStarPlanets(2, false, 2e7, true));
        // A catalog limit of 32 is accepted and 33 is not.
        Assert.True(VoyagerVisibilityPolicy.IsCatalogLimitValid(32));
        Assert.False(VoyagerVisibilityPolicy.IsCatalogLimitValid(33));
    }

    /// <summary>
    /// Resources are projected only from an observed star, and each row comes back as a new object.
    /// Absence can be claimed only from a zero-count vein row, or from a complete star summary that
    /// has no null rows.
    /// </summary>
    [Fact]
    public void S64_ResourcesAndAbsenceNeedACompleteSummary()
    {
        var observed = VoyagerVisibilityPolicy.EvaluateStar(2, true, 0, true, true);
        var iron = new VoyagerResourceSummary { Kind = "vein", VeinType = 1, ItemId = 1001, Name = "Iron", Amount = 0, VeinCount = 0 };
        var copy = Assert.Single(VoyagerVisibilityPolicy.ProjectResources(observed, new[] { iron }));
        Assert.NotSame(iron, copy);
        Assert.Equal(("vein", 1, 1001, "Iron"), (copy.Kind, copy.VeinType, copy.ItemId, copy.Name));
        // The same resource row gives null once the scan is not ready, instead of an empty list.
        Assert.Null(VoyagerVisibilityPolicy.ProjectResources(VoyagerVisibilityPolicy.EvaluateStar(2, true, 0, false, true), new[] { iron }));
        Assert.Throws<ArgumentNullException>(() => VoyagerVisibilityPolicy.ProjectResources(null!, new[] { iron }));
        Assert.True(VoyagerVisibilityPolicy.CanClaimVeinResourceAbsent(observed, iron));
        Assert.False(VoyagerVisibilityPolicy.CanClaimVeinResourceAbsent(observed, new VoyagerResourceSummary { Kind = "vein", VeinType = 1, ItemId = 1001, VeinCount = 1 }));

        // A star snapshot whose summary is marked complete for the given scope, holding exactly
        // the given rows.
        VoyagerStarSnapshot Star(params VoyagerResourceSummary[] rows) => new()
        {
            RequiredObserveLevel = 3, ResourceVisibility = "observed", ScanReady = true, ResourceSummaryComplete = true,
            ResourceSummaryScope = "remaining_veins_and_native_gas_oceans", Resources = rows.ToList()
        };
        // The system summary contains item 1001 only as a zero row, which supports absence. Item
        // 1002 is not listed at all, and that is refused.
        Assert.True(VoyagerVisibilityPolicy.CanClaimSystemResourceAbsent(Star(iron), 1001));
        Assert.False(VoyagerVisibilityPolicy.CanClaimSystemResourceAbsent(Star(iron), 1002));
        // One null row makes the whole summary unusable for an absence claim.
        Assert.False(VoyagerVisibilityPolicy.CanClaimSystemResourceAbsent(Star(null!, iron), 1001));
    }

    /// <summary>
    /// The expected derived windows fit 2 × ticks / 60 + 120 seconds over the summed ticks. For
    /// example, 36000 + 36000 = 72000 gives 2520, and 7200 + 3600 = 10800 gives 480, raised to the
    /// 600 floor. Zero surface work gives no derived window, and an explicit value wins.
    /// </summary>
    [Fact]
    public void S65_DerivedWindowIsClampedAndOutOfRangeTicksThrow()
    {
        Assert.Equal(2520, VoyagerWallWindowPolicy.EffectiveOutboundSeconds(36000, 36000, null));
        Assert.Equal(600, VoyagerWallWindowPolicy.EffectiveOutboundSeconds(7200, 3600, null));
        Assert.Null(VoyagerWallWindowPolicy.EffectiveOutboundSeconds(36000, 0, null));
        Assert.Equal(900, VoyagerWallWindowPolicy.EffectiveOutboundSeconds(36000, 3600, 900));
        // The exception names surfaceWorkTicks even though the surface-work argument passed is
        // zero.
        Assert.Equal("surfaceWorkTicks", Assert.Throws<ArgumentOutOfRangeException>(() => VoyagerWallWindowPolicy.EffectiveOutboundSeconds(7000, 0, null)).ParamName);
        Assert.True(VoyagerWallWindowPolicy.ValidExplicit(null));
        Assert.False(VoyagerWallWindowPolicy.ValidExplicit(599));
    }

    /// <summary>
    /// With no explicit seconds, 108000 ticks gives a deadline 3720 s after issue, which fits the
    /// same formula. An explicit 600 s is used as given, and a default issue time is rejected.
    /// </summary>
    [Fact]
    public void S65_DeadlinesAndStoredRecordsFollowTheWindow()
    {
        Assert.Equal(T0.AddSeconds(3720), VoyagerWallWindowPolicy.OutboundDeadline(T0, 108000, null));
        Assert.Equal(T0.AddSeconds(600), VoyagerWallWindowPolicy.OutboundDeadline(T0, 108000, 600));
        Assert.Equal("explicitSeconds", Assert.Throws<ArgumentOutOfRangeException>(() => VoyagerWallWindowPolicy.OutboundDeadline(default, 108000, null)).ParamName);
        // A stored record with explicit seconds must have its deadline exactly that far after
        // issue; one extra second fails. Without explicit seconds, two hours is accepted and three
        // hours is not.
        Assert.True(VoyagerWallWindowPolicy.ValidRecord(T0, T0.AddSeconds(600), 600));
        Assert.False(VoyagerWallWindowPolicy.ValidRecord(T0, T0.AddSeconds(601), 600));
        Assert.True(VoyagerWallWindowPolicy.ValidRecord(T0, T0.AddHours(2), null));
        Assert.False(VoyagerWallWindowPolicy.ValidRecord(T0, T0.AddHours(3), null));
    }

    // S66 / S67 ------------------------------------------------------------------------------

    private static VoyagerWarpEntryFacts Entry() => new()
    {
        OwnedBindingVerified = true, ExclusiveBindingVerified = true, FactsFresh = true, IsAlive = true, IsSailing = true,
        ControllerEnabled = true, ThrusterLevel = 3, CoreEnergyJoules = 6e6, NativeStartThresholdJoules = 5e6,
        NativeWarperCount = 3, CurrentLegRemainingEntries = 1, ReturnRemainingEntries = 1, RemainingBudgetLocked = true,
        AvailableEnergyJoules = 2e8, LockedRemainingLegEnergyJoules = 1e8, ReturnEnergyFloorJoules = 5e7, HeadingErrorDegrees = 0.1,
        TargetNativelyVisible = true, PathEnvelopeLegallyObservable = true, PathEnvelope = VoyagerWarpPathEnvelope.Clear,
        ClearPathDistanceMeters = 1e6, MaxWarpSpeed = 6000, OrdinarySpeedUpperBound = 100
    };

    /// <summary>
    /// The baseline entry is allowed. It needs 1 + 1 = 2 warpers for the current and return
    /// entries, and 1e8 + 5e7 = 1.5e8 J of locked leg and return-floor energy. The ordinary coast
    /// bound is 100 m/s over 2 + 15 = 17 ticks at 60 ticks per second, about 28.33 m, and it is
    /// added to the warp bound for about 397.74 m in total.
    /// </summary>
    [Fact]
    public void S66_OneOwnedEntryIsAllowedAndOldThrusterRefused()
    {
        var decision = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, Entry());
        Assert.Empty(decision.Blockers);
        Assert.True(decision.Allowed);
        Assert.Equal(2, decision.RequiredWarpers);
        Assert.Equal(1.5e8, decision.RequiredEnergyJoules);
        Assert.True(decision.NextState.EntryAttempted);
        Assert.False(decision.NextState.StopLatched);
        Assert.Equal((true, 2, 15), (decision.ExitBound.Computed, decision.ExitBound.ControlLatencyGameTicks, decision.ExitBound.NativeDecayGameTicks));
        Assert.Equal(369.40877812123273, decision.ExitBound.WarpDistanceUpperBoundMeters, 9);
        Assert.Equal(28.333333333333332, decision.ExitBound.OrdinaryCoastUpperBoundMeters, 12);
        Assert.Equal(397.74211245456604, decision.ExitBound.DistanceUpperBoundMeters, 9);

        var old = Entry();
        old.ThrusterLevel = 2;
        var refused = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, old);
        Assert.Equal(new[] { "warp_technology_required" }, Codes(refused.Blockers));
        Assert.False(refused.Allowed);
        // A refused entry returns the very same state instance, so nothing is recorded as
        // attempted.
        Assert.Same(VoyagerWarpControlState.Ready, refused.NextState);
        Assert.Throws<ArgumentNullException>(() => VoyagerWarpControlPolicy.EvaluateEntry(null!, Entry()));
    }

    /// <summary>
    /// A second entry from an entered state is refused. A stop request latches and keeps refusing
    /// later entries. Losing the owned binding also latches the stop. A clear path exactly equal to
    /// the exit bound is not enough, and a partial warp state must finish exiting first.
    /// </summary>
    [Fact]
    public void S66_EntryIsSingleStopIsStickyAndClearanceIsStrict()
    {
        var entered = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, Entry()).NextState;
        Assert.Equal(new[] { "warp_entry_already_attempted" }, Codes(VoyagerWarpControlPolicy.EvaluateEntry(entered, Entry()).Blockers));

        var stop = Entry();
        stop.StopRequested = true;
        var stopped = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, stop);
        Assert.Equal(new[] { "warp_stop_latched" }, Codes(stopped.Blockers));
        Assert.True(stopped.NextState.StopLatched);
        Assert.False(stopped.NextState.EntryAttempted);
        Assert.Equal(new[] { "warp_stop_latched" }, Codes(VoyagerWarpControlPolicy.EvaluateEntry(stopped.NextState, Entry()).Blockers));

        var lost = Entry();
        lost.OwnedBindingVerified = false;
        // The binding failure is listed before the stop latch it causes.
        Assert.Equal(new[] { "owned_binding_required", "warp_stop_latched" },
            Codes(VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, lost).Blockers));

        var shortPath = Entry();
        shortPath.ClearPathDistanceMeters = 397.74211245456604;
        Assert.Equal(new[] { "warp_exit_clearance_insufficient" },
            Codes(VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, shortPath).Blockers));

        var partial = Entry();
        partial.WarpState = 0.5f;
        Assert.Equal(new[] { "native_warp_exit_required_before_entry" },
            Codes(VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, partial).Blockers));
    }

    /// <summary>
    /// One warper is below the two needed. 1.4e8 J is below the 1.5e8 J requirement. A zero return
    /// floor makes the locked energy invalid, so no required energy is reported. Stored reserve 6
    /// equals 1 + 2 + 3 and is proved, while an all-zero breakdown is invalid.
    /// </summary>
    [Fact]
    public void S66_WarperAndEnergyReservesCoverTheReturn()
    {
        var few = Entry();
        few.NativeWarperCount = 1;
        var refused = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, few);
        Assert.Equal(new[] { "warper_return_reserve_insufficient" }, Codes(refused.Blockers));
        Assert.Equal(2, refused.RequiredWarpers);

        var poor = Entry();
        poor.AvailableEnergyJoules = 1.4e8;
        Assert.Equal(new[] { "fuel_return_reserve_insufficient" }, Codes(VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, poor).Blockers));
        var noFloor = Entry();
        noFloor.ReturnEnergyFloorJoules = 0;
        var unlocked = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, noFloor);
        Assert.Equal(new[] { "invalid_locked_remaining_energy" }, Codes(unlocked.Blockers));
        Assert.Null(unlocked.RequiredEnergyJoules);

        var reserve = VoyagerStoredWarperReservePolicy.Evaluate(6, 1, 2, 3);
        Assert.Equal((true, (int?)6, (string?)null), (reserve.Proved, reserve.RequiredWarpers, reserve.Code));
        var invalid = VoyagerStoredWarperReservePolicy.Evaluate(5, 0, 0, 0);
        Assert.Equal((false, (int?)null, "invalid_remaining_warper_reserve"), (invalid.Proved, invalid.RequiredWarpers, invalid.Code));

        // Zero speeds are invalid exit inputs, and so is a fourth argument of 121 even with valid
        // speeds.
        Assert.Equal("invalid_warp_exit_inputs", VoyagerWarpControlPolicy.CalculateExitDistanceUpperBound(1, 0, 0).BlockerCode);
        Assert.Equal("invalid_warp_exit_inputs", VoyagerWarpControlPolicy.CalculateExitDistanceUpperBound(1, 6000, 100, 121).BlockerCode);
    }

    /// <summary>
    /// EvaluateStop takes the state, two flags, a third flag for clearing the command, the native
    /// warp state and the ordinary speed. Here warp state 0 and speed 0.05 settle the stop after an
    /// owned entry, but settling is not counted as a successful flight. A warp state of 1.5 and a
    /// NaN speed are rejected.
    /// </summary>
    [Fact]
    public void S67_StopAfterOwnedEntrySettlesAndBadStateIsRefused()
    {
        var entered = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, Entry()).NextState;
        var stop = VoyagerWarpControlPolicy.EvaluateStop(entered, true, true, false, 0f, 0.05);
        Assert.Empty(stop.Blockers);
        Assert.Equal((true, true, false, false), (stop.NativeExitObserved, stop.StopSettled, stop.NormalBrakingRequired, stop.ClearOwnedWarpCommand));
        Assert.False(stop.FlightSucceeded);
        Assert.True(stop.NextState.StopLatched && stop.NextState.EntryAttempted);

        var bad = VoyagerWarpControlPolicy.EvaluateStop(entered, true, false, false, 1.5f, 0);
        Assert.Equal(new[] { "invalid_native_warp_state", "native_warp_exit_not_observed" }, Codes(bad.Blockers));
        // Even a refused stop leaves the stop latched in the next state.
        Assert.True(bad.NextState.StopLatched);
        Assert.Equal(new[] { "invalid_ordinary_speed" }, Codes(VoyagerWarpControlPolicy.EvaluateStop(entered, true, true, false, 0f, double.NaN).Blockers));
        Assert.Throws<ArgumentNullException>(() => VoyagerWarpControlPolicy.EvaluateStop(null!, true, true, false, 0f, 0));
    }

    /// <summary>
    /// The clear flag takes effect only after an owned entry: from Ready it is refused as not
    /// owned. A nonzero warp state means the exit is not yet observed. Speed 5 still needs braking
    /// while 0.1 settles. With the second flag false nothing latches.
    /// </summary>
    [Fact]
    public void S67_OnlyAReservedCommandIsClearedAndBrakingPrecedesSettling()
    {
        var entered = VoyagerWarpControlPolicy.EvaluateEntry(VoyagerWarpControlState.Ready, Entry()).NextState;
        var owned = VoyagerWarpControlPolicy.EvaluateStop(entered, true, true, true, 0.5f, 0);
        Assert.True(owned.ClearOwnedWarpCommand);
        Assert.Equal(new[] { "native_warp_exit_not_observed" }, Codes(owned.Blockers));

        var external = VoyagerWarpControlPolicy.EvaluateStop(VoyagerWarpControlState.Ready, true, true, true, 0f, 0);
        Assert.False(external.ClearOwnedWarpCommand);
        Assert.Equal(new[] { "warp_command_not_owned", "native_warp_exit_not_observed" }, Codes(external.Blockers));

        var moving = VoyagerWarpControlPolicy.EvaluateStop(entered, true, true, false, 0f, 5);
        Assert.Equal(new[] { "normal_braking_still_required" }, Codes(moving.Blockers));
        Assert.Equal((true, false), (moving.NormalBrakingRequired, moving.StopSettled));
        Assert.True(VoyagerWarpControlPolicy.EvaluateStop(entered, true, true, false, 0f, 0.1).StopSettled);

        var running = VoyagerWarpControlPolicy.EvaluateStop(entered, true, false, false, 0f, 5);
        Assert.Empty(running.Blockers);
        Assert.Equal((false, false), (running.NextState.StopLatched, running.StopSettled));
    }

    private static readonly Vector3Snapshot Origin = V(0, 0, 200);
    private static readonly Vector3Snapshot Goal = V(200 * Math.Sin(0.05), 0, 200 * Math.Cos(0.05));

    /// <summary>
    /// Complete geometry for planet 3 in session s1, walking from Origin to Goal with a 1.5 m
    /// radius and a single capsule body, plus any given colliders.
    /// </summary>
    private static MovementGeometrySnapshot Geometry(params WalkingColliderSnapshot[] colliders) => new()
    {
        Complete = true, State = "observed", EvidenceVersion = 1, SessionId = "s1", PlanetId = 3, Origin = Origin,
        EffectiveTarget = Goal, RadiusMetres = 1.5, Colliders = colliders.ToList(),
        Body = new() { new MovementBodyShapeSnapshot { Radius = 0.5, LowerCentreHeight = 0.5, UpperCentreHeight = 1.5 } }
    };

    /// <summary>
    /// Marks every point observed, dry and level, with its position equal to the requested
    /// position, so only the points chosen decide the outcome.
    /// </summary>
    private static List<WalkingTerrainPoint> Terrain(IEnumerable<Vector3Snapshot> points) => points
        .Select((p, i) => new WalkingTerrainPoint { Index = i, Observed = true, Dry = true, GroundNormalDotUp = 1, Position = p, RequestedPosition = p })
        .ToList();

    /// <summary>
    /// A sphere collider of radius 1 centred over the route's midpoint angle and lifted to radius
    /// 201, where it sits across the direct path.
    /// </summary>
    private static WalkingColliderSnapshot Rock(Vector3Snapshot extents) => new()
        { Shape = "sphere", Centre = (new MovementVector(200 * Math.Sin(0.025), 0, 200 * Math.Cos(0.025)).Unit * 201).Snapshot(), Extents = extents, Radius = 1 };

    /// <summary>
    /// With no colliders the planner returns Goal itself as the single waypoint and one straight
    /// segment. Eleven surface samples complete the observation. An origin sample 1 m off the
    /// origin is refused as a mismatch, with no state.
    /// </summary>
    [Fact]
    public void S68_FlatRouteIsPlannedAndObservedAndMisplacedOriginRefused()
    {
        Assert.Null(WalkingRoutePlanner.ValidateRequest(new PrepareMoveRequest()));
        var geometry = Geometry();
        var preview = WalkingRoutePlanner.Plan(geometry, Terrain(new[] { Origin, Goal }), 1.5);
        Assert.Empty(preview.Blockers);
        Assert.Equal("route_candidate", preview.State);
        Assert.Same(Goal, Assert.Single(preview.Waypoints!));
        Assert.Equal(9.998958066354994, preview.LengthMetres, 9);
        var segment = Assert.Single(preview.Segments);
        Assert.Equal((0d, 0.25), (segment.StartPositionAllowanceMetres, segment.MaximumSampleSpacingMetres));
        var samples = WalkingRoutePlanner.SurfaceSamples(preview);
        Assert.Equal(11, samples.Count);
        // CompleteSurfaceObservation updates the preview in place; its state and coverage are read
        // back from the same object.
        WalkingRoutePlanner.CompleteSurfaceObservation(preview, Terrain(samples));
        Assert.Equal("route_observed", preview.State);
        Assert.True(preview.TerrainCoverageComplete);
        Assert.Equal(11, preview.TerrainPoints.Count);

        var misplaced = WalkingRoutePlanner.Plan(geometry, Terrain(new[] { V(0, 1, 200), Goal }), 1.5);
        Assert.Equal(new[] { "walking_candidate_samples_mismatch" }, misplaced.Blockers);
        Assert.Null(misplaced.State);
    }

    /// <summary>
    /// Walking arguments without the preview flag, passive drift, a geometry hash without points,
    /// and more than 64 points are each refused. Exactly 64 points passes.
    /// </summary>
    [Fact]
    public void S68_RequestArgumentsAreChecked()
    {
        Assert.Equal("Walking observation arguments require previewWalkingRoute=true.",
            WalkingRoutePlanner.ValidateRequest(new PrepareMoveRequest { ExpectedWalkingGeometryHash = "h" }));
        Assert.Equal("Walking route previews require an idle grounded Walk source.",
            WalkingRoutePlanner.ValidateRequest(new PrepareMoveRequest { PreviewWalkingRoute = true, AllowPassiveDrift = true }));
        Assert.Equal("Terrain sampling requires explicit points.",
            WalkingRoutePlanner.ValidateRequest(new PrepareMoveRequest { PreviewWalkingRoute = true, ExpectedWalkingGeometryHash = "h" }));
        PrepareMoveRequest Points(int count) => new()
            { PreviewWalkingRoute = true, ExpectedWalkingGeometryHash = "h", WalkingPreviewPoints = Enumerable.Range(0, count).Select(i => V(i, 0, 200)).ToList() };
        Assert.Equal("Walking terrain sampling requires1..64 finite points and the current geometry hash.", WalkingRoutePlanner.ValidateRequest(Points(65)));
        Assert.Null(WalkingRoutePlanner.ValidateRequest(Points(64)));
    }

    /// <summary>
    /// The rock yields eight candidate points. With only origin and goal sampled the search is
    /// exhausted. Given the candidate points, the route detours through candidates[5]. The second
    /// segment starts with a 1.5 m allowance, and every segment keeps 0.15 m of clearance beyond
    /// its allowance.
    /// </summary>
    [Fact]
    public void S68_OneColliderForcesADetourThroughCandidatePoints()
    {
        var geometry = Geometry(Rock(V(0, 0, 0)));
        var candidates = WalkingRoutePlanner.CandidatePoints(geometry);
        Assert.Equal(8, candidates.Count);
        var direct = WalkingRoutePlanner.Plan(geometry, Terrain(new[] { Origin, Goal }), 1.5);
        Assert.Equal(("search_exhausted", "no_route_in_bounded_candidate_graph"), (direct.State, Assert.Single(direct.Blockers)));

        var preview = WalkingRoutePlanner.Plan(geometry, Terrain(candidates), 1.5);
        Assert.Equal("route_candidate", preview.State);
        Assert.Equal(new[] { candidates[5], Goal }, preview.Waypoints);
        Assert.Equal(13.096854698292757, preview.LengthMetres, 9);
        Assert.Equal(new[] { 0d, 1.5 }, preview.Segments.Select(s => s.StartPositionAllowanceMetres));
        Assert.All(preview.Segments, s => Assert.True(s.MinimumClearanceMetres >= 0.15 + s.StartPositionAllowanceMetres));
        var samples = WalkingRoutePlanner.SurfaceSamples(preview);
        Assert.Equal(15, samples.Count);
        WalkingRoutePlanner.CompleteSurfaceObservation(preview, Terrain(samples));
        Assert.Equal("route_observed", preview.State);

        // A collider without extents leaves the geometry partial and produces no candidate points.
        var unsized = WalkingRoutePlanner.Plan(Geometry(Rock(null!)), Terrain(new[] { Origin, Goal }), 1.5);
        Assert.Equal("partial", unsized.State);
        Assert.Empty(WalkingRoutePlanner.CandidatePoints(Geometry(Rock(null!))));
    }

    /// <summary>
    /// A wet goal or a wet route sample leaves the preview partial. Lifting one sample 1 m out to
    /// radius 201 is refused as too steep. The read-only echo must match session, planet and target
    /// direction and must carry no plan token.
    /// </summary>
    [Fact]
    public void S68_WetGoalOrSampleAndNonReadOnlyEchoAreRefused()
    {
        var wet = Terrain(new[] { Origin, Goal });
        wet[1].Dry = false;
        var partial = WalkingRoutePlanner.Plan(Geometry(), wet, 1.5);
        Assert.Equal(("partial", "walking_start_or_goal_surface_unavailable"), (partial.State, Assert.Single(partial.Blockers)));

        var preview = WalkingRoutePlanner.Plan(Geometry(), Terrain(new[] { Origin, Goal }), 1.5);
        var samples = Terrain(WalkingRoutePlanner.SurfaceSamples(preview));
        samples[4].Dry = false;
        WalkingRoutePlanner.CompleteSurfaceObservation(preview, samples);
        Assert.Equal(("partial", "walking_route_surface_incomplete_or_wet"), (preview.State, Assert.Single(preview.Blockers)));
        Assert.False(preview.TerrainCoverageComplete);

        var steep = WalkingRoutePlanner.Plan(Geometry(), Terrain(new[] { Origin, Goal }), 1.5);
        var raised = Terrain(WalkingRoutePlanner.SurfaceSamples(steep));
        // Scales the sample's direction out to radius 201, a 1 m rise between neighbouring
        // samples.
        raised[5].Position = (new MovementVector(raised[5].Position).Unit * 201).Snapshot();
        WalkingRoutePlanner.CompleteSurfaceObservation(steep, raised);
        Assert.Equal(("blocked", "walking_surface_gradient_exceeds_preview_subset"), (steep.State, Assert.Single(steep.Blockers)));

        // The echo check is run only after the preview carries an evidence version.
        preview.EvidenceVersion = 1;
        var response = new PreparedNormalAction { WalkingRoutePreview = preview };
        Assert.True(WalkingRoutePlanner.ConfirmsReadOnlyEcho(response, "s1", 3, (new MovementVector(Goal) * 1.5).Snapshot()));
        Assert.False(WalkingRoutePlanner.ConfirmsReadOnlyEcho(response, "s1", 3, V(0, 5, 200)));
        Assert.False(WalkingRoutePlanner.ConfirmsReadOnlyEcho(response, "s2", 3));
        // Once the response carries a plan token it is no longer a read-only echo.
        response.PlanToken = "t";
        Assert.False(WalkingRoutePlanner.ConfirmsReadOnlyEcho(response, "s1", 3));
    }
}
