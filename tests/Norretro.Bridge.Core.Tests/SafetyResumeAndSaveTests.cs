/*
 * Unit tests fix the decision rules of the bridge's safety policies: native resume initialization,
 * sail energy bounds, saved construction and drone state, surface navigation and recovery,
 * owned-world save opening and migration, paused-save binding and space permits, and production
 * reset. Each test builds fact objects through small local builders whose defaults describe an
 * accepted case. It then changes one field per assertion, so each refusal is traced to a single
 * cause. Stateful guards and policies are driven in call order (observe, then bind or authorize,
 * then validate) to show which failures latch and which later calls they block.
 */
using System;
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Tests;

public class SafetyResumeAndSaveTests
{
    /// <summary>
    /// Fixed reference instant shared by every clock-based test. Offsets in seconds are added to
    /// it, so windows and ordering rules can be stated as plain numbers that do not depend on the
    /// real clock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a resume observation whose defaults pass every check: exact binding, unchanged and
    /// paused native state, tick 100 matching the policies below, a registered count of 3 and no
    /// pending refresh. Support and terrain proofs default to false because only TryAuthorizeResume
    /// needs one of them.
    /// </summary>
    private static NativeResumeInitializationFacts Init(long tick = 100, double seconds = 0.1, bool? pending = false,
        int? registered = 3, bool support = false, bool terrain = false) => new()
    {
        ExactSourceWorldBinding = true, NativeStateUnchanged = true, NativePaused = true, CurrentGameTick = tick,
        NowUtc = T0.AddSeconds(seconds), RegisteredCount = registered, ColliderRefreshPending = pending,
        CurrentSupportOrGroundProof = support, CurrentTerrainInitializationProof = terrain
    };

    [Fact]
    public void S18_ReadyObservationAuthorizesTheResumeOnlyOnce()
    {
        // The policy is created with the expected tick 100 and start instant T0; later
        // observations are judged against both.
        var policy = new NativeResumeInitializationPolicy(100, T0);
        // A Ready observation does not authorize anything by itself. TryAuthorizeResume needs its
        // own fresh facts, here 0.2 seconds later with current support proved.
        Assert.Equal(NativeResumeInitializationStep.Ready, policy.Observe(Init()));
        Assert.True(policy.TryAuthorizeResume(Init(seconds: 0.2, support: true)));
        Assert.True(policy.ResumeAuthorized);
        Assert.Null(policy.FirstFailure);

        // Authorization is single use. A second attempt fails and records that reason as the first
        // failure, and from then on Observe reports Rejected even for otherwise valid facts.
        Assert.False(policy.TryAuthorizeResume(Init(seconds: 0.3, support: true)));
        Assert.Equal("remote_resume_initialization_resume_already_authorized", policy.FirstFailure);
        Assert.Equal(NativeResumeInitializationStep.Rejected, policy.Observe(Init(seconds: 0.4)));
    }

    [Fact]
    public void S18_ChangedTickRejectsAndTheFirstFailureLatches()
    {
        var policy = new NativeResumeInitializationPolicy(100, T0);
        // Tick 101 differs from the expected 100, so the very first observation rejects.
        Assert.Equal(NativeResumeInitializationStep.Rejected, policy.Observe(Init(tick: 101)));
        Assert.Equal("remote_resume_initialization_tick_changed", policy.FirstFailure);
        // The failure latches. A later observation back at tick 100 is still Rejected, and
        // authorization is refused.
        Assert.Equal(NativeResumeInitializationStep.Rejected, policy.Observe(Init()));
        Assert.False(policy.TryAuthorizeResume(Init(support: true)));
        // Cancel leaves the recorded first failure in place rather than clearing it.
        policy.Cancel();
        Assert.Equal("remote_resume_initialization_tick_changed", policy.FirstFailure);
        // A negative expected tick is refused at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new NativeResumeInitializationPolicy(-1, T0));
    }

    [Fact]
    public void S18_PendingRefreshExhaustsOnTheEighthObservation()
    {
        var policy = new NativeResumeInitializationPolicy(100, T0);
        // Observations one through seven with a pending collider refresh stay Pending. The eighth,
        // at 0.8 seconds, exhausts the budget and rejects, and ObservationCount includes that
        // rejected call, giving 8.
        for (int i = 1; i < 8; i++)
            Assert.Equal(NativeResumeInitializationStep.Pending, policy.Observe(Init(seconds: 0.1 * i, pending: true)));
        Assert.Equal(NativeResumeInitializationStep.Rejected, policy.Observe(Init(seconds: 0.8, pending: true)));
        Assert.Equal("remote_resume_initialization_observations_exhausted", policy.FirstFailure);
        Assert.Equal(8, policy.ObservationCount);

        // A registered count of zero yields Pending even without a refresh flag. The later
        // authorization carries support: true, yet it is refused with the support-unproved reason.
        var zero = new NativeResumeInitializationPolicy(100, T0);
        Assert.Equal(NativeResumeInitializationStep.Pending, zero.Observe(Init(registered: 0)));
        Assert.False(zero.TryAuthorizeResume(Init(support: true)));
        Assert.Equal("remote_resume_initialization_current_support_unproved", zero.FirstFailure);
    }

    [Fact]
    public void S18_WallWindowClockAndFreshProofBoundTheHandoff()
    {
        var late = new NativeResumeInitializationPolicy(100, T0);
        // Observing at 1.999 seconds is still Ready, but authorizing at exactly 2 seconds after T0
        // fails as wall exhausted. The handoff must therefore complete strictly before the
        // 2-second mark.
        Assert.Equal(NativeResumeInitializationStep.Ready, late.Observe(Init(seconds: 1.999)));
        Assert.False(late.TryAuthorizeResume(Init(seconds: 2, support: true)));
        Assert.Equal("remote_resume_initialization_wall_exhausted", late.FirstFailure);

        var backwards = new NativeResumeInitializationPolicy(100, T0);
        // Time moving from 1 second back to 0.5 seconds is treated as an unproved clock, and the
        // observation rejects.
        backwards.Observe(Init(seconds: 1));
        Assert.Equal(NativeResumeInitializationStep.Rejected, backwards.Observe(Init(seconds: 0.5)));
        Assert.Equal("remote_resume_initialization_clock_unproved", backwards.FirstFailure);

        var unsupported = new NativeResumeInitializationPolicy(100, T0);
        unsupported.Observe(Init());
        // With neither a support proof nor a terrain proof, authorization fails on missing
        // support.
        Assert.False(unsupported.TryAuthorizeResume(Init(seconds: 0.2)));
        Assert.Equal("remote_resume_initialization_current_support_unproved", unsupported.FirstFailure);

        var terrain = new NativeResumeInitializationPolicy(100, T0);
        terrain.Observe(Init());
        // A terrain initialization proof alone is accepted in place of a support proof.
        Assert.True(terrain.TryAuthorizeResume(Init(seconds: 0.2, terrain: true)));
    }

    /// <summary>
    /// Builds sail tick facts with every binding flag set and no body by default. Body radius is
    /// set to 200 exactly when a distance is given, so geometry is either complete or absent.
    /// </summary>
    private static NativeSailTickEnergyFacts Sail(string body = "none", double? ratio = 0.5, double speed = 100,
        double gravity = 0, double? distance = null, double independent = 0) => new()
    {
        NativeSailBranchBound = true, ManualInputAndNavigationExcluded = true, NativeInputAffinitiesBound = true,
        ThrustPowerPerAcceleration = 2, ConsumptionRatio = ratio, NativeEnergyScale = 0.4, RelativeHomeSpeed = speed,
        HomeToLocalBodyVelocity = 0, MaximumSailSpeed = 1000, GravityUpper = gravity, BodyKind = body,
        BodyDistance = distance, BodyRadius = distance == null ? null : 200, IndependentEnergyPerTick = independent
    };

    [Fact]
    public void S19_BodilessTickIsTheFlightTermWithMargin()
    {
        var d = NativeSailTickEnergyPolicy.Evaluate(Sail());
        Assert.True(d.Proved);
        // With no body, the native sail term is zero. The per-tick figure is the approach term
        // with its margin: 240.6 × (1 + 1e-8) + 1 = 241.600002406.
        Assert.Equal(240.6, d.ApproachControlJoules!.Value, 9);
        Assert.Equal(0d, d.NativeSailJoules);
        Assert.Equal(241.600002406, d.PerNativeTickJoules!.Value, 9);

        // A moon body kind is refused, and a blocked result carries no per-tick value.
        var moon = NativeSailTickEnergyPolicy.Evaluate(Sail("moon"));
        Assert.Equal("native_sail_tick_body_unproved", moon.Blocker);
        Assert.Null(moon.PerNativeTickJoules);
    }

    [Fact]
    public void S19_BodyTermsTimestepAndIndependentEnergy()
    {
        var planet = NativeSailTickEnergyPolicy.Evaluate(Sail("planet", gravity: 6, distance: 1000));
        Assert.Equal(235.4662027143433, planet.NativeSailJoules!.Value, 9);
        // The planet's sail term is added to the approach term before the same margin: (240.6 +
        // 235.4662027143433) × (1 + 1e-8) + 1 = 477.06620747500534.
        Assert.Equal(477.06620747500534, planet.PerNativeTickJoules!.Value, 9);
        var star = NativeSailTickEnergyPolicy.Evaluate(Sail("star", gravity: 6, distance: 1000));
        // The same gravity and distance give a smaller sail term for a star than for a planet, so
        // the body kind changes the result itself.
        Assert.Equal(136.371560340447, star.NativeSailJoules!.Value, 9);

        var fast = NativeSailTickEnergyPolicy.Evaluate(Sail(speed: 1000, independent: 50));
        Assert.Equal(2256d, fast.ApproachControlJoules!.Value, 9);
        // At speed 1000 the approach term is 2256. Independent energy joins the sum before the
        // margin: (2256 + 50) × (1 + 1e-8) + 1 = 2307.00002306.
        Assert.Equal(2307.00002306, fast.PerNativeTickJoules!.Value, 9);

        // A planet without a distance has no geometry, a zero consumption ratio has no valid
        // inputs, and clearing the affinity flag unbinds the branch. Each case reports its own
        // blocker.
        Assert.Equal("native_sail_tick_geometry_unproved", NativeSailTickEnergyPolicy.Evaluate(Sail("planet")).Blocker);
        Assert.Equal("native_sail_tick_inputs_unproved", NativeSailTickEnergyPolicy.Evaluate(Sail(ratio: 0)).Blocker);
        var unbound = Sail();
        unbound.NativeInputAffinitiesBound = false;
        Assert.Equal("native_sail_tick_branch_unproved", NativeSailTickEnergyPolicy.Evaluate(unbound).Blocker);
    }

    /// <summary>
    /// Drone builder with stage 4 and 12 m/s by default. Drone and target both sit at Y 200, so
    /// each case changes the gap along Z only.
    /// </summary>
    private static NativeConstructionDroneMotionFacts Drone(double z, float targetZ, int stage = 4) => new()
    {
        Stage = stage, SpeedMetersPerSecond = 12, Position = new UniversalPositionSnapshot { Y = 200, Z = z },
        Target = new Vector3Snapshot { Y = 200, Z = targetZ }
    };

    [Fact]
    public void S20_StableReturnFitsExactlyTheTickCap()
    {
        // With arguments 40 and 10, a remaining budget of 752 fits and 751 does not, so 752 is the
        // exact cap.
        Assert.True(NativeSavedConstructionTailPolicy.StableReturnFitsRemaining(40, 10, 752));
        Assert.False(NativeSavedConstructionTailPolicy.StableReturnFitsRemaining(40, 10, 751));
        // Both (30, 9) and (40.1, 12) are refused even with the full 752.
        Assert.False(NativeSavedConstructionTailPolicy.StableReturnFitsRemaining(30, 9, 752));
        Assert.False(NativeSavedConstructionTailPolicy.StableReturnFitsRemaining(40.1, 12, 752));
    }

    [Fact]
    public void S20_CopiedReturnStepMustCloseOnTheFixedEject()
    {
        // The fixed eject point is at Y 200, the same height as the drone. A step is proved only
        // when it closes on this point.
        var eject = new Vector3Snapshot { Y = 200 };
        // Baseline accepted step: stage 4, target equal to the eject point, second argument 200
        // and both tolerances 0.01.
        Assert.True(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(10, 0), 200, 0.01, 0.01, eject));
        // Each refusal below changes one input: the second argument to 150, the stage to 3, the
        // target off the eject point, or the first tolerance to 0.026.
        Assert.False(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(10, 0), 150, 0.01, 0.01, eject));
        Assert.False(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(10, 0, stage: 3), 200, 0.01, 0.01, eject));
        Assert.False(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(10, 20), 200, 0.01, 0.01, eject));
        Assert.False(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(10, 0), 200, 0.026, 0.01, eject));
        // A drone only 0.3 from the eject point still proves the step.
        Assert.True(NativeSavedConstructionTailPolicy.CopiedReturnStepProved(Drone(0.3, 0), 200, 0.01, 0.01, eject));
    }

    [Fact]
    public void S21_SavedTargetMustBePaidAndTheQueueExact()
    {
        static bool Paid(int stage, int target, int[] queued, int[] paid)
            => NativeSavedPaidDroneTargetPolicy.Proved(stage, target, queued, paid);
        // Stage 2 with target -5 present in the paid list passes. The queue holds three entries,
        // and its one nonzero entry, -6, is also paid.
        Assert.True(Paid(2, -5, new[] { 0, -6, 0 }, new[] { -5, -6 }));
        // Stage 4 passes with target 0 and an all-zero queue; the paid list only needs to avoid 0.
        Assert.True(Paid(4, 0, new[] { 0, 0, 0 }, new[] { -1 }));
        // A two-entry queue fails, so exactly three queue entries are required.
        Assert.False(Paid(2, -5, new[] { 0, -6 }, new[] { -5, -6 }));

        // Refusals: an unpaid target, an unpaid queued entry, stage 4 with a nonzero target, a
        // paid list containing 0, stage 5, a null queue, and 513 paid entries.
        Assert.False(Paid(2, -7, new[] { 0, -6, 0 }, new[] { -5, -6 }));
        Assert.False(Paid(2, -5, new[] { 0, -7, 0 }, new[] { -5, -6 }));
        Assert.False(Paid(4, -5, new[] { 0, 0, 0 }, new[] { -5 }));
        Assert.False(Paid(4, 0, new[] { 0, 0, 0 }, new[] { -1, 0 }));
        Assert.False(Paid(5, 0, new[] { 0, 0, 0 }, new[] { -1 }));
        Assert.False(Paid(1, -5, null, new[] { -5 }));
        Assert.False(Paid(1, -1, new[] { 0, 0, 0 }, Enumerable.Range(1, 513).Select(n => -n).ToArray()));
    }

    /// <summary>
    /// Every malformed native navigation request returns this same text, so the tests compare it
    /// exactly.
    /// </summary>
    private const string NavigationRefusal = "Native surface navigation requires exclusive arguments and arrivalTolerance3..5 metres.";

    /// <summary>
    /// Move builder: native navigation with tolerance 4, inside the 3 to 5 range, and planet and
    /// target matching the plan below.
    /// </summary>
    private static PrepareMoveRequest Move(double tolerance = 4) => new()
    {
        UseNativeNavigation = true, ArrivalTolerance = tolerance, PlanetId = 3, Target = new Vector3Snapshot { Z = 200 }
    };

    private static PreparedNormalAction Navigation(string session = "s1")
    {
        // The plan's figures are consistent with each other: RequiredLoadedEnergyJoules 361000 =
        // ProtectedEnergyFloorJoules 1000 + MaximumGameTicks 3600 × EnergyUpperPerTickJoules 100.
        var plan = new NativeSurfaceNavigationPlan
        {
            EvidenceVersion = 1, NativeOperation = "PlayerNavigation.Navigate", PlanetId = 3, SessionId = session,
            PlayerActionStateHash = CanonicalStateHash.Combine("player", 1), Target = new Vector3Snapshot { Z = 200 },
            ArcDistanceMetres = 100, NativeFlyThresholdMetres = 30, NativeSailThresholdMetres = 1000,
            ArrivalToleranceMetres = 4, MaximumGameTicks = 3600, LandingReserveGameTicks = 900,
            EnergyUpperPerTickJoules = 100, ProtectedEnergyFloorJoules = 1000, RequiredLoadedEnergyJoules = 361000
        };
        // The binding hash is computed after every other field is set. Any later edit to the plan
        // therefore no longer matches the stored hash.
        plan.BindingHash = NativeSurfaceNavigationPolicy.Hash(session, plan.PlayerActionStateHash, plan);
        // ExpectedStateHash repeats the binding hash, so the echo tests can alter either side
        // independently.
        return new PreparedNormalAction
        {
            Prepared = true, CommitAllowedNow = true, ActionKind = "move", PlanToken = "t", CommitBlockers = new(),
            ExpectedStateHash = plan.BindingHash, NativeSurfaceNavigation = plan
        };
    }

    /// <summary>
    /// Arrival readback with every native flag set, Walk movement, 1200 ticks and a final distance
    /// of 2.5, which is inside tolerance 4.
    /// </summary>
    private static NativeSurfaceNavigationReadback Arrival(double? distance = 2.5) => new()
    {
        EvidenceVersion = 1, NativeNavigationStarted = true, NativeFlyObserved = true, NativeArrivalObserved = true,
        NativeNavigationReleased = true, MovementState = "Walk", NativeGameTicks = 1200, FinalSurfaceDistanceMetres = distance
    };

    [Fact]
    public void S22_NativeMoveNeedsExclusiveArgumentsAndTolerance()
    {
        Assert.Null(NativeSurfaceNavigationPolicy.ValidateRequest(Move()));
        // Tolerance 2 is refused, 5 is accepted inclusively, and 5.01 is refused.
        Assert.Equal(NavigationRefusal, NativeSurfaceNavigationPolicy.ValidateRequest(Move(2)));
        // A drift-only request without native navigation has nothing for this check to refuse.
        Assert.Null(NativeSurfaceNavigationPolicy.ValidateRequest(new PrepareMoveRequest { AllowPassiveDrift = true }));
        Assert.Null(NativeSurfaceNavigationPolicy.ValidateRequest(Move(5)));
        Assert.Equal(NavigationRefusal, NativeSurfaceNavigationPolicy.ValidateRequest(Move(5.01)));
        var drift = Move();
        drift.AllowPassiveDrift = true;
        // Combining native navigation with passive drift breaks exclusivity. A missing target is
        // refused the same way.
        Assert.Equal(NavigationRefusal, NativeSurfaceNavigationPolicy.ValidateRequest(drift));
        var nowhere = Move();
        nowhere.Target = null;
        Assert.Equal(NavigationRefusal, NativeSurfaceNavigationPolicy.ValidateRequest(nowhere));
    }

    [Fact]
    public void S22_FundingCoversTheFloorAndEveryTick()
    {
        // The sixth argument, 361000, equals the plan's required energy, and one joule less fails.
        Assert.True(NativeSurfaceNavigationPolicy.CanFund(100, 30, 1000, 100, 200, 361000, 1000));
        Assert.False(NativeSurfaceNavigationPolicy.CanFund(100, 30, 1000, 100, 200, 360999, 1000));
        // The remaining refusals each change one argument from the accepted call: first equal to
        // second (30), first raised to 501, second lowered to 19, and fifth lowered to 199.
        Assert.False(NativeSurfaceNavigationPolicy.CanFund(30, 30, 1000, 100, 200, 361000, 1000));
        Assert.False(NativeSurfaceNavigationPolicy.CanFund(501, 30, 1000, 100, 200, 361000, 1000));
        Assert.False(NativeSurfaceNavigationPolicy.CanFund(100, 19, 1000, 100, 200, 361000, 1000));
        Assert.False(NativeSurfaceNavigationPolicy.CanFund(100, 30, 1000, 100, 199, 361000, 1000));
    }

    [Fact]
    public void S22_EchoMustRecomputeItsBindingHashAndDirection()
    {
        Assert.True(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", Move(), Navigation()));
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", Move(), null));
        // The echo must come from the same session and must not be null.
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s2", Move(), Navigation()));

        var altered = Navigation();
        // Changing the arc distance after hashing breaks the recomputed binding hash. Replacing
        // ExpectedStateHash fails the same way.
        altered.NativeSurfaceNavigation!.ArcDistanceMetres = 101;
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", Move(), altered));
        var other = Navigation();
        other.ExpectedStateHash = CanonicalStateHash.Combine("other");
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", Move(), other));

        var nearer = Move();
        nearer.Target = new Vector3Snapshot { Z = 100 };
        // A nearer target along the same direction still confirms. A 0.02 sideways offset, or a
        // tolerance of 5 against the plan's 4, does not.
        Assert.True(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", nearer, Navigation()));
        var aside = Move();
        aside.Target = new Vector3Snapshot { Y = 0.02f, Z = 200 };
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", aside, Navigation()));
        Assert.False(NativeSurfaceNavigationPolicy.ConfirmsEcho("s1", Move(5), Navigation()));
    }

    [Fact]
    public void S22_ArrivalNeedsEveryNativeFlagAndAKnownDistance()
    {
        static bool Arrived(NativeSurfaceNavigationReadback r, float tolerance) => NativeSurfaceNavigationPolicy.HasArrived(r, tolerance);
        // Arrival needs a known final distance no greater than the tolerance; 4.01 against 4
        // fails.
        Assert.True(Arrived(Arrival(), 4));
        Assert.False(Arrived(Arrival(null), 4));
        Assert.False(Arrived(Arrival(4.01), 4));
        var released = Arrival();
        // Navigation must have been released, and the movement state must not be Sail.
        released.NativeNavigationReleased = false;
        Assert.False(Arrived(released, 4));
        var sailing = Arrival();
        sailing.MovementState = "Sail";
        Assert.False(Arrived(sailing, 4));
        var slow = Arrival();
        // 3601 native ticks is refused, while the baseline 1200 is accepted.
        slow.NativeGameTicks = 3601;
        Assert.False(Arrived(slow, 4));
    }

    /// <summary>
    /// Plane builder in which the hit and current owner are always proved; the terrain proof is
    /// optional.
    /// </summary>
    private static NativeSurfaceRecoveryPlane Plane(double dot, double height, bool terrain = false) => new()
    {
        Hit = true, CurrentOwnerProved = true, CurrentTerrainProved = terrain, NormalDotUp = dot, HeightFromActor = height
    };

    [Fact]
    public void S23_NonSupportingFirstHitFallsBackToAProvedTerrainRay()
    {
        Assert.True(NativeSurfaceRecoveryPlanePolicy.Supporting(Plane(0.9, -0.5)));
        var first = Plane(0.2, -0.5);
        var ray = Plane(0.9, -1, terrain: true);
        // The first hit is too steep (0.2), so the fallback ray is queried. The ray supports and
        // is terrain-proved, so the same instance is returned and used is true.
        Assert.Same(ray, NativeSurfaceRecoveryPlanePolicy.Select(0, true, true, first, () => ray, out var used));
        Assert.True(used);

        // With a first argument of 1, the first hit is returned as is. The throwing delegate
        // proves the fallback is never invoked.
        Assert.Same(first, NativeSurfaceRecoveryPlanePolicy.Select(1, true, true, first,
            () => throw new InvalidOperationException(), out used));
        Assert.False(used);
    }

    [Fact]
    public void S23_SupportRangesAndRayConditions()
    {
        static bool Supports(NativeSurfaceRecoveryPlane p) => NativeSurfaceRecoveryPlanePolicy.Supporting(p);
        // The accepted ranges are a normal-dot of at least 0.5, with 1.001 allowed, and a height
        // from -2 up to 0.2. Null fails.
        Assert.False(Supports(null));
        Assert.True(Supports(Plane(0.5, 0.2)));
        Assert.True(Supports(Plane(1.001, -2)));
        Assert.False(Supports(Plane(0.49, 0)));
        Assert.False(Supports(Plane(0.9, 0.3)));
        Assert.False(Supports(Plane(0.9, -2.01)));
        // Leaving the current owner unproved refuses support even inside both ranges.
        Assert.False(Supports(new NativeSurfaceRecoveryPlane { Hit = true, NormalDotUp = 0.9, HeightFromActor = 0 }));

        var first = Plane(0.2, -0.5);
        // A supporting ray without a terrain proof is discarded. The first hit is kept and used
        // stays false.
        Assert.Same(first, NativeSurfaceRecoveryPlanePolicy.Select(0, true, true, first, () => Plane(0.9, -1), out var used));
        Assert.False(used);
        // A false second flag, or a first hit that already supports, skips the fallback entirely,
        // as the throwing delegates show.
        Assert.Same(first, NativeSurfaceRecoveryPlanePolicy.Select(0, false, true, first,
            () => throw new InvalidOperationException(), out used));
        var supporting = Plane(0.9, -0.5);
        Assert.Same(supporting, NativeSurfaceRecoveryPlanePolicy.Select(0, true, true, supporting,
            () => throw new InvalidOperationException(), out used));
        Assert.False(used);
    }

    [Fact]
    public void S24_SupportNeedsAKnownSphereAndEveryFootOwned()
    {
        // Wrapper that fixes the last two arguments of Proved to true so only the sphere, count
        // and completeness vary.
        static bool Feet(bool? sphere, int? count, bool complete) => NativeSurfaceRecoverySupportPolicy.Proved(sphere, count, complete, true, true);
        // The sphere flag must be known; null fails.
        Assert.True(Feet(true, 2, true));
        Assert.True(NativeSurfaceRecoverySupportPolicy.CutProved(false, 3, true, 2, 1, true, 0.9, -0.1));
        Assert.False(Feet(null, 2, true));

        // A known sphere needs between 1 and 256 feet. With a false sphere flag, zero feet are
        // accepted. Incomplete ownership fails.
        Assert.False(Feet(true, 0, true));
        Assert.True(Feet(false, 0, true));
        Assert.True(Feet(true, 256, true));
        Assert.False(Feet(true, 257, true));
        Assert.False(Feet(true, 2, false));
        // CutProved is refused when the fifth argument is 0, the sixth is false, the normal-dot is
        // 0.4, or the height is 0.3. These last two fall outside the same bounds as the plane
        // ranges above.
        Assert.False(NativeSurfaceRecoverySupportPolicy.CutProved(false, 3, true, 2, 0, true, 0.9, -0.1));
        Assert.False(NativeSurfaceRecoverySupportPolicy.CutProved(false, 3, true, 2, 1, false, 0.9, -0.1));
        Assert.False(NativeSurfaceRecoverySupportPolicy.CutProved(false, 3, true, 2, 1, true, 0.4, -0.1));
        Assert.False(NativeSurfaceRecoverySupportPolicy.CutProved(false, 3, true, 2, 1, true, 0.9, 0.3));
        Assert.False(NativeSurfaceRecoverySupportPolicy.CutProved(true, null, true, 0, 0, true, 0.9, -0.1));
    }

    [Fact]
    public void S25_FuelNeedsHeatTypeAndNativeFlag()
    {
        // Fuel needs a positive first argument, a nonzero second argument and the native flag.
        Assert.True(OrdinaryMechaFuelPolicy.IsAccepted(1000, 1, true));
        Assert.False(OrdinaryMechaFuelPolicy.IsAccepted(0, 1, true));
        Assert.False(OrdinaryMechaFuelPolicy.IsAccepted(1000, 0, true));
        Assert.False(OrdinaryMechaFuelPolicy.IsAccepted(1000, 1, false));
    }

    private const string LastExitRequestRefusal =
        "Exact LastExit opening requires equal disclosed current tick/floor and accepts no rollback, execution, charging or outcome authority.";
    private const string LastExitCandidateRefusal =
        "The complete fixed LastExit must be the exact owned, current-version peaceful source covering all known progress.";

    /// <summary>
    /// Resume builder in which floor and expected tick are optional and no authority-carrying field
    /// is set.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest Resume(string mode, long? floor = null, long? expected = null) => new()
    {
        RecoveryMode = mode, MinimumRecoveryGameTick = floor, ExpectedRecoveryGameTick = expected
    };

    /// <summary>
    /// Save builder describing a peaceful save that matches the expected identity at the given tick
    /// and version.
    /// </summary>
    private static OwnedSavePrefixEvidence Save(long tick, string version = "v") => new()
    {
        GameTick = tick, GameVersion = version, MatchesExpectedIdentity = true, Peaceful = true
    };

    /// <summary>
    /// Opening builder describing an accepted echo: candidate and minimum both at 500, no discarded
    /// ticks, and every prohibition flag set.
    /// </summary>
    private static PreparedOwnedWorldResumePlan Opening(string mode) => new()
    {
        Prepared = true, RecoveryMode = mode, RecoveryEvidenceVersion = 1, OpensExactLastExitOnly = true,
        OpensSavedWorldOnly = true, PreviousAutomationRemainsStopped = true, NewChargingProhibited = true,
        ExactEmbeddedIdentityVerified = true, UserConfirmationRequired = true, CandidateGameTick = 500,
        MinimumGameTick = 500, DiscardedUnstoredProgressGameTicks = 0, ConfirmationDigest = "d"
    };

    [Fact]
    public void S26_LastExitOpensOnlyAtTheDisclosedFloor()
    {
        var request = Resume("open_saved_last_exit", 500, 500);
        // The request passes when the floor and expected tick are both 500. The candidate passes
        // because the save sits exactly at 500 and covers the known progress of 480.
        Assert.Null(OwnedLastExitOpenPolicy.ValidateRequest(request));
        Assert.Null(OwnedLastExitOpenPolicy.ValidateCandidate(request, 480, "v", Save(500)));
        // A missing floor is refused. Known progress of 520 lies beyond the save's 500, so the
        // candidate no longer covers all progress.
        Assert.Equal(LastExitRequestRefusal, OwnedLastExitOpenPolicy.ValidateRequest(Resume("open_saved_last_exit", null, 500)));
        Assert.Equal(LastExitCandidateRefusal, OwnedLastExitOpenPolicy.ValidateCandidate(request, 520, "v", Save(500)));
    }

    [Fact]
    public void S26_RequestCarriesNoAuthorityAndCandidateMatchesExactly()
    {
        // A floor different from the expected tick, the primary mode, a prior resume token, or
        // extra voyager ticks each carry authority and are refused with the request text.
        Assert.Equal(LastExitRequestRefusal, OwnedLastExitOpenPolicy.ValidateRequest(Resume("open_saved_last_exit", 500, 501)));
        Assert.Equal(LastExitRequestRefusal, OwnedLastExitOpenPolicy.ValidateRequest(Resume("open_saved_primary", 500, 500)));
        var witness = Resume("open_saved_last_exit", 500, 500);
        witness.PriorConsumedResumeToken = "token";
        Assert.Equal(LastExitRequestRefusal, OwnedLastExitOpenPolicy.ValidateRequest(witness));
        var extra = Resume("open_saved_last_exit", 500, 500);
        extra.AdditionalVoyagerGameTicks = 1;
        Assert.Equal(LastExitRequestRefusal, OwnedLastExitOpenPolicy.ValidateCandidate(extra, 480, "v", Save(500)));

        var request = Resume("open_saved_last_exit", 500, 500);
        // A save at 510 is not the disclosed 500, and a non-peaceful save is refused as well.
        Assert.Equal(LastExitCandidateRefusal, OwnedLastExitOpenPolicy.ValidateCandidate(request, 480, "v", Save(510)));
        var hostile = Save(500);
        hostile.Peaceful = false;
        Assert.Equal(LastExitCandidateRefusal, OwnedLastExitOpenPolicy.ValidateCandidate(request, 480, "v", hostile));
    }

    [Fact]
    public void S26_EchoRestatesEveryProhibition()
    {
        Assert.True(OwnedLastExitOpenPolicy.ConfirmsEcho(Opening("open_saved_last_exit")));
        var discarded = Opening("open_saved_last_exit");
        discarded.DiscardedUnstoredProgressGameTicks = 1;
        // The echo must discard zero ticks, keep its candidate equal to the minimum, and keep
        // every prohibition flag set.
        Assert.False(OwnedLastExitOpenPolicy.ConfirmsEcho(discarded));
        var moved = Opening("open_saved_last_exit");
        moved.CandidateGameTick = 501;
        Assert.False(OwnedLastExitOpenPolicy.ConfirmsEcho(moved));
        var wide = Opening("open_saved_last_exit");
        wide.OpensExactLastExitOnly = false;
        Assert.False(OwnedLastExitOpenPolicy.ConfirmsEcho(wide));
    }

    [Fact]
    public void S27_SavedPrimaryOpensWithoutTicksUnlessLossIsAccepted()
    {
        // An opening of the saved primary without tick overrides is valid, and a save ahead of
        // known progress (1000 over 900) passes.
        Assert.Null(OwnedSavedWorldOpenPolicy.ValidateRequest(Resume("open_saved_primary")));
        Assert.Null(OwnedSavedWorldOpenPolicy.ValidateCandidate(Resume("open_saved_primary"), 900, "v", Save(1000)));
        // Accepting loss with floor 1000 and save tick 800 lets the older save open.
        var loss = Resume("open_saved_primary", 1000, 800);
        loss.AcceptUnstoredProgressLoss = true;
        Assert.Null(OwnedSavedWorldOpenPolicy.ValidateCandidate(loss, 1000, "v", Save(800)));

        // A tick override without loss acceptance is refused. So is an older save when loss has
        // not been accepted.
        Assert.Equal("Tick overrides require explicit acceptance of the exact unstored progress loss.",
            OwnedSavedWorldOpenPolicy.ValidateRequest(Resume("open_saved_primary", 5)));
        Assert.Equal("The saved primary is older than known progress; explicit exact progress-loss acceptance is required.",
            OwnedSavedWorldOpenPolicy.ValidateCandidate(Resume("open_saved_primary"), 1000, "v", Save(800)));
    }

    [Fact]
    public void S27_LossAcceptanceIsExactAndTheRequestCarriesNoAuthority()
    {
        var noLoss = Resume("open_saved_primary", 1000, 1000);
        noLoss.AcceptUnstoredProgressLoss = true;
        // Loss acceptance with floor equal to expected tick is refused, because there is no loss
        // to accept.
        Assert.Equal("Discarding unstored progress requires the exact known progress floor and exact saved-primary tick together.",
            OwnedSavedWorldOpenPolicy.ValidateRequest(noLoss));
        var loss = Resume("open_saved_primary", 1000, 800);
        loss.AcceptUnstoredProgressLoss = true;
        const string changed = "The approved progress floor or saved-primary tick changed; no load is allowed.";
        // The known floor and the save tick must equal the approved 1000 and 800 exactly. A third
        // argument of "w" against the save's "v" fails the version proof.
        Assert.Equal(changed, OwnedSavedWorldOpenPolicy.ValidateCandidate(loss, 1001, "v", Save(800)));
        Assert.Equal(changed, OwnedSavedWorldOpenPolicy.ValidateCandidate(loss, 1000, "v", Save(801)));
        Assert.Equal("The complete saved primary must prove its exact owned identity, peaceful mode and current Native version.",
            OwnedSavedWorldOpenPolicy.ValidateCandidate(loss, 1000, "w", Save(800)));

        var confirmed = Resume("open_saved_primary");
        confirmed.UserConfirmedInConversation = true;
        const string authority = "Saved-world opening accepts no task continuation, charging, new clock, outcome attestation or prepare confirmation.";
        // Conversation confirmation and prior-action outcome flags are authority this request may
        // not carry.
        Assert.Equal(authority, OwnedSavedWorldOpenPolicy.ValidateRequest(confirmed));
        var witness = Resume("open_saved_primary");
        witness.PriorActionKnownTerminalFailed = false;
        Assert.Equal(authority, OwnedSavedWorldOpenPolicy.ValidateCandidate(witness, 900, "v", Save(1000)));
    }

    [Fact]
    public void S27_EchoAllowsDiscardedTicksButNoBorrowedProvenance()
    {
        var echo = Opening("open_saved_primary");
        echo.DiscardedUnstoredProgressGameTicks = 200;
        // Unlike the LastExit echo, a primary echo may discard ticks (200 here). It must not use
        // prior failed provenance.
        Assert.True(OwnedSavedWorldOpenPolicy.HasMatchingEcho(echo));
        echo.PriorFailedResumeV2ProvenanceUsed = true;
        Assert.False(OwnedSavedWorldOpenPolicy.HasMatchingEcho(echo));
        var debit = Opening("open_saved_primary");
        // Setting the debit field fails even at zero, while leaving it unset passes. A negative
        // discard count also fails.
        debit.ConservedObservedProgressDebitGameTicks = 0;
        Assert.False(OwnedSavedWorldOpenPolicy.HasMatchingEcho(debit));
        var negative = Opening("open_saved_primary");
        negative.DiscardedUnstoredProgressGameTicks = -1;
        Assert.False(OwnedSavedWorldOpenPolicy.HasMatchingEcho(negative));
    }

    /// <summary>
    /// The exact version strings for the two supported forward migration steps.
    /// </summary>
    private const string V104 = "0.10.35.29104", V131 = "0.10.35.29131", V145 = "0.10.35.29145";
    private const string UnsupportedPair =
        "Only the researched 0.10.35.29104 to 0.10.35.29131 or 0.10.35.29131 to 0.10.35.29145 active-primary migration is supported.";

    /// <summary>
    /// Migration echo builder with candidate and minimum at 700; the evidence version and prompt
    /// are chosen per pair.
    /// </summary>
    private static PreparedOwnedWorldResumePlan Migration(string source, string target, int evidence, string prompt) => new()
    {
        Prepared = true, RecoveryMode = "reauthorize_version_changed_primary", SourceGameVersion = source,
        TargetGameVersion = target, RecoveryEvidenceVersion = evidence, ExactEmbeddedIdentityVerified = true,
        CandidateGameTick = 700, MinimumGameTick = 700, UserConfirmationRequired = true, ConfirmationDigest = "d",
        ConfirmationPrompt = prompt
    };

    [Fact]
    public void S28_OnlyTheTwoForwardStepsMigrate()
    {
        // Each supported pair has its own evidence version and prompt: 104 to 131 uses 5 with
        // ConfirmationPrompt, and 131 to 145 uses 6 with NextPatchConfirmationPrompt.
        Assert.Equal(6, OwnedWorldPrimaryMigrationPolicy.EvidenceVersionFor(V131, V145));
        Assert.Equal(5, OwnedWorldPrimaryMigrationPolicy.EvidenceVersionFor(V104, V131));
        Assert.Equal(OwnedWorldPrimaryMigrationPolicy.NextPatchConfirmationPrompt, OwnedWorldPrimaryMigrationPolicy.ConfirmationPromptFor(V131, V145));
        Assert.Equal(OwnedWorldPrimaryMigrationPolicy.ConfirmationPrompt, OwnedWorldPrimaryMigrationPolicy.ConfirmationPromptFor(V104, V131));
        Assert.Null(OwnedWorldPrimaryMigrationPolicy.ValidateRequest(Resume("reauthorize_version_changed_primary")));
        Assert.Null(OwnedWorldPrimaryMigrationPolicy.ValidateCandidate(700, V131, V145, Save(700, V131)));

        // A backward step and a skipped step are unsupported, yielding evidence version 0, an
        // empty prompt and the pair refusal.
        foreach (var (source, target) in new[] { (V131, V104), (V104, V145) })
        {
            Assert.False(OwnedWorldPrimaryMigrationPolicy.IsSupportedPair(source, target));
            Assert.Equal(0, OwnedWorldPrimaryMigrationPolicy.EvidenceVersionFor(source, target));
            Assert.Equal("", OwnedWorldPrimaryMigrationPolicy.ConfirmationPromptFor(source, target));
            Assert.Equal(UnsupportedPair, OwnedWorldPrimaryMigrationPolicy.ValidateCandidate(700, source, target, Save(700, source)));
        }
        // A prepare request may not carry an expected tick, because confirmation is left to the
        // commit.
        Assert.Equal("Version-changed-primary prepare only discloses the exact protected primary; confirmation belongs to a subsequent commit.",
            OwnedWorldPrimaryMigrationPolicy.ValidateRequest(Resume("reauthorize_version_changed_primary", expected: 700)));
    }

    [Fact]
    public void S28_CandidateIsTheSourceSaveAndTheEchoCarriesItsPairsPrompt()
    {
        const string refusal = "The protected primary must be the exact owned, peaceful save of the source version at the disclosed tick.";
        // The candidate save must be in the source version at the disclosed tick 700; the target
        // version or tick 701 fails.
        Assert.Equal(refusal, OwnedWorldPrimaryMigrationPolicy.ValidateCandidate(700, V131, V145, Save(700, V145)));
        Assert.Equal(refusal, OwnedWorldPrimaryMigrationPolicy.ValidateCandidate(700, V131, V145, Save(701, V131)));

        Assert.True(OwnedWorldPrimaryMigrationPolicy.HasMatchingEcho(
            Migration(V131, V145, 6, OwnedWorldPrimaryMigrationPolicy.NextPatchConfirmationPrompt)));
        // The echo must carry its own pair's prompt and evidence version, and a minimum of 600
        // against candidate 700 breaks the echo.
        Assert.False(OwnedWorldPrimaryMigrationPolicy.HasMatchingEcho(
            Migration(V131, V145, 6, OwnedWorldPrimaryMigrationPolicy.ConfirmationPrompt)));
        Assert.False(OwnedWorldPrimaryMigrationPolicy.HasMatchingEcho(
            Migration(V131, V145, 5, OwnedWorldPrimaryMigrationPolicy.NextPatchConfirmationPrompt)));
        var ahead = Migration(V104, V131, 5, OwnedWorldPrimaryMigrationPolicy.ConfirmationPrompt);
        ahead.MinimumGameTick = 600;
        Assert.False(OwnedWorldPrimaryMigrationPolicy.HasMatchingEcho(ahead));
    }

    [Fact]
    public void S29_LoadedSaveMustMatchTheNonBlankTicketNameExactly()
    {
        // Names must match exactly, with case significant. Blank or null names never match, even
        // when both sides agree.
        Assert.True(OwnedWorldProvenancePolicy.MatchesProtectedSaveIdentity("save1", "save1"));
        Assert.False(OwnedWorldProvenancePolicy.MatchesProtectedSaveIdentity("Save1", "save1"));
        Assert.False(OwnedWorldProvenancePolicy.MatchesProtectedSaveIdentity(" ", " "));
        Assert.False(OwnedWorldProvenancePolicy.MatchesProtectedSaveIdentity(null, null));
    }

    [Fact]
    public void S30_SourceFollowsQuarantineAndMustBeRecentAndFarEnough()
    {
        var tolerance = TimeSpan.FromSeconds(5);
        // Local helper for the non-LastExit path with minimum tick 100 and save time T0, varying
        // only the primary's time and tick.
        OwnedWorldResumeSourceKind Primary(DateTimeOffset at, long tick)
            => OwnedWorldResumeSourceSelector.Select(false, 100, T0, null, null, at, tick, tolerance);
        // A primary one second later at tick 150 is chosen. With the leading flag set, a LastExit
        // three seconds earlier at tick 120 is chosen instead.
        Assert.Equal(OwnedWorldResumeSourceKind.OwnedPrimary, Primary(T0.AddSeconds(1), 150));
        Assert.Equal(OwnedWorldResumeSourceKind.LastExit,
            OwnedWorldResumeSourceSelector.Select(true, 100, T0, T0.AddSeconds(-3), 120, T0, 150, tolerance));
        // Primary tick 90 is below the minimum of 100, so nothing is chosen.
        Assert.Equal(OwnedWorldResumeSourceKind.None, Primary(T0.AddSeconds(1), 90));

        // With the leading flag set but no LastExit, the result is None, and the primary is not
        // used as a fallback. Without the flag and without a primary, it is also None.
        Assert.Equal(OwnedWorldResumeSourceKind.None,
            OwnedWorldResumeSourceSelector.Select(true, 100, T0, null, null, T0, 150, tolerance));
        Assert.Equal(OwnedWorldResumeSourceKind.None,
            OwnedWorldResumeSourceSelector.Select(false, 100, T0, T0, 150, null, 150, tolerance));
        // Exactly five seconds earlier still passes, because tolerance is inclusive. One tick
        // further fails.
        Assert.Equal(OwnedWorldResumeSourceKind.OwnedPrimary, Primary(T0.AddSeconds(-5), 100));
        Assert.Equal(OwnedWorldResumeSourceKind.None, Primary(T0.AddSeconds(-5).AddTicks(-1), 100));
        // A negative minimum tick or a negative tolerance is refused with the named parameter.
        Assert.Equal("minimumGameTick", Assert.Throws<ArgumentOutOfRangeException>(() =>
            OwnedWorldResumeSourceSelector.Select(false, -1, T0, null, null, T0, 0, tolerance)).ParamName);
        Assert.Equal("timestampTolerance", Assert.Throws<ArgumentOutOfRangeException>(() =>
            OwnedWorldResumeSourceSelector.Select(false, 0, T0, null, null, T0, 0, TimeSpan.FromTicks(-1))).ParamName);
    }

    /// <summary>
    /// Sentinel world object; bindings compare worlds by reference, so a fresh object counts as
    /// another world.
    /// </summary>
    private static readonly object World = new();

    private static PausedOwnedSaveObservation Paused(int frame, bool? paused = true, long revision = 4) => new()
    {
        World = World, SessionId = "s1", OwnedSaveName = "save1", NativeVersion = "v", PlanetId = 3, Revision = revision,
        GameTick = 100, RenderFrame = frame, NativePaused = paused, QuarantineActionId = "q1", QuarantineReason = "r"
    };

    /// <summary>
    /// Feeds two paused frames of the same binding in rising order, the minimum tail that lets
    /// TryBind succeed.
    /// </summary>
    private static PausedOwnedSaveGuard Stable(int from = 1)
    {
        var guard = new PausedOwnedSaveGuard();
        guard.Observe(Paused(from));
        guard.Observe(Paused(from + 1));
        return guard;
    }

    [Fact]
    public void S31_TwoPausedFramesBindAndTheSameBindingValidates()
    {
        var guard = Stable();
        // Binding succeeds with an empty rejection string and copies the game tick. Validating it
        // against the next frame passes and records no failure.
        Assert.True(guard.TryBind(Paused(2), out var binding, out var rejection));
        Assert.Equal("", rejection);
        Assert.Equal(100, binding!.GameTick);
        Assert.True(guard.Validate(binding, Paused(3), out _));
        Assert.Null(guard.LastFailure);
    }

    [Fact]
    public void S31_UnknownPauseRefusesAsStaleStateAndDropsTheTail()
    {
        var guard = Stable();
        // An unknown pause state refuses binding and latches a STALE_STATE failure. The failure
        // carries the predicate, observation and frame value.
        Assert.False(guard.TryBind(Paused(3, paused: null), out var binding, out var rejection));
        Assert.Null(binding);
        Assert.Equal("paused_save_pause_not_observed", rejection);
        var failure = guard.LastFailure!;
        Assert.Equal("STALE_STATE", failure.Code);
        Assert.Equal("paused_save_pause_not_observed", failure.FirstFailedPredicate);
        Assert.Equal("paused_owned_save_prepare_or_commit", failure.Stage);
        Assert.Equal("unknown", failure.Predicates["paused_save_pause_not_observed"]);
        Assert.Equal("unknown", failure.Observations["native_pause"]);
        Assert.Equal(3d, failure.Values["render_frame"]);

        // The refusal drops the collected tail, so a later valid frame cannot bind until the tail
        // rebuilds. An observation without identity or quarantine is refused on those grounds.
        Assert.False(guard.TryBind(Paused(4), out _, out rejection));
        Assert.Equal("paused_save_tail_not_observed", rejection);
        Assert.False(guard.TryBind(new PausedOwnedSaveObservation { NativePaused = true, PlanetId = 3 }, out _, out rejection));
        Assert.Equal("paused_save_identity_or_quarantine_unproved", rejection);
    }

    [Fact]
    public void S31_TailNeedsALaterMatchingFrameOfTheSameWorld()
    {
        var guard = new PausedOwnedSaveGuard();
        guard.Observe(Paused(1));
        // One frame is not a tail, and repeating frame 1 does not extend it. Only a later frame,
        // 2, completes it.
        Assert.False(guard.TryBind(Paused(1), out _, out var rejection));
        Assert.Equal("paused_save_tail_not_observed", rejection);
        guard.Observe(Paused(1));
        Assert.False(guard.TryBind(Paused(1), out _, out _));
        guard.Observe(Paused(2));
        Assert.True(guard.TryBind(Paused(2), out _, out _));

        var moved = new PausedOwnedSaveGuard();
        moved.Observe(Paused(1));
        // A revision change between frames restarts the tail.
        moved.Observe(Paused(2, revision: 5));
        Assert.False(moved.TryBind(Paused(2, revision: 5), out _, out rejection));
        Assert.Equal("paused_save_tail_not_observed", rejection);

        var other = Stable();
        var elsewhere = Paused(3);
        // A different world object is a changed binding, and a frame older than the tail is out of
        // order.
        elsewhere.World = new object();
        Assert.False(other.TryBind(elsewhere, out _, out rejection));
        Assert.Equal("paused_save_binding_changed", rejection);
        var late = Stable(5);
        Assert.False(late.TryBind(Paused(4), out _, out rejection));
        Assert.Equal("paused_save_observation_out_of_order", rejection);
    }

    [Fact]
    public void S31_CommitNeedsThePreparedBindingAndFailuresLatch()
    {
        var guard = Stable();
        guard.TryBind(Paused(2), out var binding, out _);
        // Validating with a changed revision fails. The failure stays even after a stable tail
        // returns, and it is recorded on the binding itself.
        Assert.False(guard.Validate(binding!, Paused(3, revision: 5), out var rejection));
        Assert.Equal("paused_save_binding_changed", rejection);
        guard.Observe(Paused(4));
        guard.Observe(Paused(5));
        Assert.False(guard.Validate(binding!, Paused(6), out rejection));
        Assert.Equal("paused_save_binding_changed", rejection);
        Assert.Equal("paused_save_binding_changed", binding!.FirstFailure!.FirstFailedPredicate);

        var rebuilt = Stable();
        rebuilt.TryBind(Paused(2), out var prepared, out _);
        // After a revision change following the bind, the tail rebuilds but the prepared binding
        // has expired. The failure stage is commit.
        rebuilt.Observe(Paused(3, revision: 5));
        rebuilt.Observe(Paused(4));
        rebuilt.Observe(Paused(5));
        Assert.False(rebuilt.Validate(prepared!, Paused(6), out rejection));
        Assert.Equal("paused_save_prepared_binding_expired", rejection);
        Assert.Equal("paused_owned_save_commit", prepared!.FirstFailure!.Stage);

        var quarantine = new WriteBlocker { Code = "WRITE_SUBSYSTEM_QUARANTINED", Message = "r" };
        var other = new WriteBlocker { Code = "OTHER", Message = "r" };
        // A single quarantine blocker is removed from the remaining blockers. Duplicated
        // quarantine blockers are all kept.
        Assert.Equal(new[] { other }, prepared.RemainingBlockers(new[] { quarantine, other }));
        Assert.Equal(new[] { quarantine, quarantine }, prepared.RemainingBlockers(new[] { quarantine, quarantine }));
    }

    /// <summary>
    /// The permit constructor refuses a non-GUID action id such as "x", so the quarantine action is
    /// a GUID string.
    /// </summary>
    private static readonly string OpenAction = Guid.NewGuid().ToString();

    /// <summary>
    /// Session builder describing a loaded, owned, quarantined world at tick 100 with one
    /// quarantine blocker, plus any extra blockers.
    /// </summary>
    private static SessionState Quarantined(params WriteBlocker[] extra) => new()
    {
        GameLoaded = true, OwnedByNorretro = true, SessionId = "s1", GameTick = 100, WriteHealth = "quarantined",
        WriteQuarantineActionId = OpenAction,
        WriteBlockers = new[] { new WriteBlocker { Code = "WRITE_SUBSYSTEM_QUARANTINED", Message = "r" } }.Concat(extra).ToList()
    };

    [Fact]
    public void S32_PermitMatchesOnlyItsExactQuarantinedWorld()
    {
        var permit = new PausedSavedSpacePermit("s1", OpenAction, "r", 100);
        // An exact match leaves no remaining blockers.
        Assert.True(permit.Matches(Quarantined()));
        Assert.Empty(permit.RemainingBlockers(Quarantined()));
        Assert.Equal("Exact paused saved-world identity is required.",
            Assert.Throws<ArgumentException>(() => new PausedSavedSpacePermit("s1", "x", "r", 100)).Message);
    }

    [Fact]
    public void S32_AnyOtherBlockerPlanetOrActionKeepsEveryBlocker()
    {
        var permit = new PausedSavedSpacePermit("s1", OpenAction, "r", 100);
        var session = Quarantined(new WriteBlocker { Code = "OTHER", Message = "m" });
        // Any extra blocker, a planet the permit does not name, or a reopened quarantine action
        // defeats the match. When the match fails, every blocker is kept.
        Assert.False(permit.Matches(session));
        Assert.Equal(session.WriteBlockers, permit.RemainingBlockers(session));
        var landed = Quarantined();
        landed.LocalPlanetId = 3;
        Assert.False(permit.Matches(landed));
        // A permit that names planet 3 matches the landed session. A resident planet of 0 is
        // refused at construction.
        Assert.True(new PausedSavedSpacePermit("s1", OpenAction, "r", 100, 3).Matches(landed));
        var reopened = Quarantined();
        reopened.WriteQuarantineActionId = Guid.NewGuid().ToString();
        Assert.False(permit.Matches(reopened));
        Assert.Equal("A resident planet must be positive or inapplicable.",
            Assert.Throws<ArgumentException>(() => new PausedSavedSpacePermit("s1", OpenAction, "r", 100, 0)).Message);
    }

    /// <summary>
    /// Sentinel player and controller objects, matched by reference.
    /// </summary>
    private static readonly object Player = new(), Controller = new();

    /// <summary>
    /// Paused sail pose whose velocity is (3, 4, 0), so its speed of 5 equals √(3² + 4²).
    /// </summary>
    private static NativeSpaceTransitSnapshot Pose(double speed = 5, double x = 10) => new()
    {
        NativePaused = true, StarId = 2, UniverseX = x, UniverseY = 20, UniverseZ = 30, VelocityX = 3, VelocityY = 4, Speed = speed
    };

    [Fact]
    public void S33_PausedSailPoseIsCapturedAndMatchedByReference()
    {
        var guard = PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 100, "Sail", Pose());
        // The fingerprint hashes a version tag with the star, position, velocity, speed, pause
        // flag and warp state.
        Assert.Equal(CanonicalStateHash.Combine("paused-saved-sail-pose-v1", 2, 10d, 20d, 30d, 3d, 4d, 0d, 5d, true, 0f, false, false),
            guard.Fingerprint);
        Assert.True(guard.Matches(World, Player, Controller, 100, "Sail", Pose()));
        // Capture refuses two differing ticks (100 and 101).
        Assert.Null(PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 101, "Sail", Pose()));
    }

    [Fact]
    public void S33_PoseMustStayPausedConsistentAndUnmoved()
    {
        // Capture needs Sail movement. A stated speed of 4 that disagrees with the velocity is
        // refused, and so is any warp progress.
        Assert.Null(PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 100, "Walk", Pose()));
        Assert.Null(PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 100, "Sail", Pose(speed: 4)));
        var warping = Pose();
        warping.WarpState = 0.5f;
        Assert.Null(PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 100, "Sail", warping));

        var guard = PausedSavedSpacePoseGuard.Capture(World, Player, Controller, 100, 100, "Sail", Pose());
        // Matching fails on another player object, another tick or a moved position. Invalidate
        // makes every later match fail.
        Assert.False(guard.Matches(World, new object(), Controller, 100, "Sail", Pose()));
        Assert.False(guard.Matches(World, Player, Controller, 101, "Sail", Pose()));
        Assert.False(guard.Matches(World, Player, Controller, 100, "Sail", Pose(x: 10.5)));
        guard.Invalidate();
        Assert.False(guard.Matches(World, Player, Controller, 100, "Sail", Pose()));
    }

    /// <summary>
    /// Reset builder for an idle assembler with five free slots and, by default, one buffer of 250
    /// units at a stack size of 100.
    /// </summary>
    private static ProductionResetFacts Reset(string kind = "assembler", int recipe = 1, int slots = 5,
        params ProductionReturnBuffer[] buffers) => new()
    {
        EntityId = 7, BuildingItemId = 2303, RecipeId = recipe, Kind = kind, ExactNativeComponent = true,
        WithinBuildArea = true, EmptyPlayerHand = true, UnstackedLab = true, EmptyUnfilteredPackageSlots = slots,
        Buffers = buffers.Length > 0 ? buffers.ToList() : new() { Buffer(1101, 250) }
    };

    private static ProductionReturnBuffer Buffer(int item, int raw, int inc = 0, int stack = 100, int unit = 1) => new()
    {
        ItemId = item, RawCount = raw, RawInc = inc, NativeStackSize = stack, UnitsPerItem = unit
    };

    /// <summary>
    /// Echo builder mirroring each planned return as a budget entry directed to the player, with
    /// the destination set to the plan's entity.
    /// </summary>
    private static PreparedNormalAction ResetEcho(ProductionResetPlan plan) => new()
    {
        Prepared = true, ActionKind = "transfer", DestinationObjectId = plan.EntityId, ProductionReset = plan,
        ItemBudget = plan.Returns.Select(r => new ActionItemBudgetEntry
            { ItemId = r.ItemId, Count = r.Count, Direction = "production-reset-to-player" }).ToList()
    };

    [Fact]
    public void S34_IdleAssemblerReturnsItsWholeBuffersToThePlayer()
    {
        Assert.Null(ProductionResetPolicy.Validate(Reset(), out var plan));
        // Returning 250 units at a stack size of 100 needs 3 dedicated slots, which is ⌈250 /
        // 100⌉.
        Assert.Equal((1, 7, 2303, 1, "assembler", "FactorySystem.TakeBackItems_Assembler", 3),
            (plan.EvidenceVersion, plan.EntityId, plan.BuildingItemId, plan.OriginalRecipeId, plan.Kind, plan.NativeOperation,
                plan.DedicatedEmptyPackageSlots));
        Assert.Equal(new[] { (1101, 250, 0) }, plan.Returns.Select(r => (r.ItemId, r.Count, r.Inc)));

        var working = Reset();
        working.Working = true;
        // A working device is refused with no plan, so in-progress work is kept.
        Assert.Equal("production_reset_in_progress_work_preserved", ProductionResetPolicy.Validate(working, out plan));
        Assert.Null(plan);
    }

    [Fact]
    public void S34_DeviceMaterialAndCapacityRulesRefuseTheReset()
    {
        static string Check(ProductionResetFacts f) => ProductionResetPolicy.Validate(f, out _);
        // Null facts and unsupported or stacked devices are refused. Two free slots fall short of
        // the three needed for 250 units.
        Assert.Equal("production_reset_exact_native_binding_required", Check(null));
        Assert.Equal("production_reset_supported_idle_device_required", Check(Reset("smelter")));
        Assert.Equal("production_reset_supported_idle_device_required", Check(Reset("lab-research-whole")));
        var stacked = Reset("lab-production");
        stacked.UnstackedLab = false;
        Assert.Equal("production_reset_supported_idle_device_required", Check(stacked));
        Assert.Equal("production_reset_no_drop_package_capacity_required", Check(Reset(slots: 2)));
        // An unaccepted item, or an inc of 101 on 10 raw units, is kept as unproved material.
        Assert.Equal("production_reset_fractional_or_unproved_material_preserved",
            Check(Reset(buffers: Buffer(1099, 10))));
        Assert.Equal("production_reset_fractional_or_unproved_material_preserved",
            Check(Reset(buffers: Buffer(1101, 10, inc: 101))));
        // The same item with two stack sizes, or raw counts that overflow when summed, is refused
        // as unbounded. A zero return is refused as well.
        Assert.Equal("production_reset_bounded_material_required",
            Check(Reset(buffers: new[] { Buffer(1101, 10), Buffer(1101, 10, stack: 50) })));
        Assert.Equal("production_reset_bounded_material_required",
            Check(Reset(buffers: new[] { Buffer(1101, 1), Buffer(1101, int.MaxValue) })));
        Assert.Equal("production_reset_nonempty_finite_return_required",
            Check(Reset(buffers: Buffer(1101, 0))));
    }

    [Fact]
    public void S34_WholeResearchLabsMergeInUnitsAndTheEchoMirrorsTheReturns()
    {
        // Whole-lab buffers merge per item in units of 3600. For item 6001, 7200 + 3600 raw gives
        // 3 items and 3600 inc gives 1. Item 6002 gives 1 item. Two kinds need 2 slots.
        var facts = Reset("lab-research-whole", 0, 5, Buffer(6001, 7200, 3600, 100, 3600), Buffer(6001, 3600, 0, 100, 3600),
            Buffer(6002, 3600, 0, 100, 3600));
        Assert.Null(ProductionResetPolicy.Validate(facts, out var plan));
        Assert.Equal("FactorySystem.TakeBackItems_Lab", plan.NativeOperation);
        Assert.Equal(2, plan.DedicatedEmptyPackageSlots);
        Assert.Equal(new[] { (6001, 3, 1), (6002, 1, 0) }, plan.Returns.Select(r => (r.ItemId, r.Count, r.Inc)));
        // 1800 raw is half a unit and is kept as fractional.
        Assert.Equal("production_reset_fractional_or_unproved_material_preserved",
            ProductionResetPolicy.Validate(Reset("lab-research-whole", 0, 5, Buffer(6001, 1800, 0, 100, 3600)), out _));

        // The echo must name entity 7 and list every return with its direction and count. The
        // operation must still match the lab kind.
        Assert.True(ProductionResetPolicy.HasMatchingEcho(7, ResetEcho(plan)));
        Assert.False(ProductionResetPolicy.HasMatchingEcho(8, ResetEcho(plan)));
        var missing = ResetEcho(plan);
        missing.ItemBudget!.RemoveAt(1);
        Assert.False(ProductionResetPolicy.HasMatchingEcho(7, missing));
        var wayward = ResetEcho(plan);
        wayward.ItemBudget![0].Direction = "player-to-building";
        Assert.False(ProductionResetPolicy.HasMatchingEcho(7, wayward));
        var miscounted = ResetEcho(plan);
        miscounted.ItemBudget![0].Count = 2;
        Assert.False(ProductionResetPolicy.HasMatchingEcho(7, miscounted));
        plan.NativeOperation = "FactorySystem.TakeBackItems_Assembler";
        Assert.False(ProductionResetPolicy.HasMatchingEcho(7, ResetEcho(plan)));
    }
}
