/*
 * Exercises the bridge's safety policies for save, exit, world-open, import and voyager recovery
 * by feeding them hand-built fact records and checking the verdict, blocker code or first failed
 * predicate each one returns. Shared builders at the top produce one fully passing baseline per
 * policy (walk, journey, admission, remote resume, stopped space return, control, reserve, landing
 * and legacy capture). Each test then changes one or two fields to show which rule trips and in
 * what order. The stateful guards (main-menu return, saved-world open, ground gap, checkpoint
 * handoff) are driven through their calls in sequence, showing that each takes its input once and
 * keeps its first failure.
 */
using System;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Sessions;
using ChargePolicy = Norretro.Bridge.Core.Safety.VoyagerLandingChargePolicy;
using Continue = Norretro.Bridge.Core.Safety.VoyagerCompletedRemoteContinuationPolicy;
using Deadline = Norretro.Bridge.Core.Safety.VoyagerControlDeadlinePolicy;
using GapPolicy = Norretro.Bridge.Core.Safety.VoyagerActiveMoveGroundGapPolicy;
using Import = Norretro.Bridge.Core.Safety.UserSaveImportSafetyPolicy;
using Landing = Norretro.Bridge.Core.Safety.VoyagerFailedLandingRecoveryPolicy;
using Legacy = Norretro.Bridge.Core.Safety.VoyagerLegacyLocalMoveUnknownPolicy;
using Reauth = Norretro.Bridge.Core.Safety.VoyagerFailedRemoteReauthorizationPolicy;
using ReservePolicy = Norretro.Bridge.Core.Safety.VoyagerControlReservePolicy;
using Score = Norretro.Bridge.Core.Safety.ResourceCoverageCandidateScore;
using SpaceReturn = Norretro.Bridge.Core.Safety.StoppedSpaceReturnRuntimePolicy;
using Step = Norretro.Bridge.Core.Safety.VoyagerMoveGroundGapStep;
using WalkPolicy = Norretro.Bridge.Core.Safety.VoyagerLocalWalkReservePolicy;

namespace Norretro.Bridge.Core.Tests;

/// <summary>
/// Each S-numbered group pins one policy; the tests share only the immutable builders below, so
/// every call starts from a fresh passing baseline.
/// </summary>
public class SafetyVoyagerRecoveryTests
{
    /// <summary>
    /// Fixed UTC instant that every deadline, lease and clock reading below is offset from, so
    /// wall-time comparisons come out the same on every run.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Recovery scope string reused by proposals, landing requests and prepared plans so they all
    /// bind the same scope.
    /// </summary>
    private const string Scope = "continue_original_finite_task";
    /// <summary>
    /// Two distinct action ids; SavedWorldOpenGuard accepts ActionA, while S37 shows that a short
    /// string like "x" is refused.
    /// </summary>
    private const string ActionA = "0b7d3c62-5f0e-4b8e-9f55-0d2a1f0c0a01";
    private const string ActionB = "0b7d3c62-5f0e-4b8e-9f55-0d2a1f0c0a02";

    /// <summary>
    /// Baseline with every independent mecha cost switched off or zeroed and the ammo store marked
    /// empty; S40 turns single fields back on to reach the mismatch and ammo-chamber blockers.
    /// </summary>
    private static NativeMechaBackgroundCostFacts NoCombat() => new()
    {
        EnergyShieldCapacity = 0, EnergyShieldRechargeEnabled = false, LaserActive = false, AmmoItemId = 0,
        AmmoSelectSlot = 0, AmmoRateOfFire = 0, AmmoEnergyCost = 0, AmmoStorageEmptyAndUnfiltered = true,
        GroundFleetCount = 0, SpaceFleetCount = 0
    };

    /// <summary>
    /// Passing walk facts: RTS walk mode at speed 6 with no manual speed, 100 W walk power and no
    /// mining or other work, which S40 shows yields a proved reserve.
    /// </summary>
    private static VoyagerLocalWalkFacts Walk() => new()
    {
        ModeTransitionsExcluded = true, WalkSpeed = 6, WalkPowerWatts = 100, MiningPowerWatts = 0, OtherWorkPowerWatts = 0,
        ReactorConsumptionRatio = 1, RtsSpeed = 6, ManualSpeed = 0, SoftLandingRecover = 0, IndependentMechaCosts = NoCombat()
    };

    /// <summary>
    /// Energy of one native tick from the baseline walk facts (about 1.672 J, see S40); the
    /// strict-funding test multiplies it by 13.
    /// </summary>
    private static double WalkTick => WalkPolicy.Evaluate(Walk()).PerNativeTickEnergyJoules!.Value;

    /// <summary>
    /// Journey budget in which the current and last-landed ticks are both 5000, 1000 of 20000 ticks
    /// are spent with 3600 held back for the return, and 10000 J loaded sits above a 5000 J locked
    /// return floor.
    /// </summary>
    private static VoyagerLocalActionBudgetFacts Journey() => new()
    {
        ExactRemoteBinding = true, NativePlayerIdle = true, CurrentGameTick = 5000, LastLandedGameTick = 5000,
        SpentGameTicks = 1000, MaximumGameTicks = 20000, ReturnReserveGameTicks = 3600, WorkGameTicks = 1, TailGameTicks = 13,
        NowUtc = T0, JourneyDeadlineUtc = T0.AddHours(1), AvailableLoadedEnergyJoules = 10000, LockedReturnFloorJoules = 5000,
        WorkPowerUpperWatts = 100, TailAndNextTickEnergyJoules = 50, NativeWarperCount = 2
    };

    /// <summary>
    /// Idle admission built from the walk reserve and the journey; only the core energy varies, and
    /// S43 shows 100 J admits while 10 J fails on the core stop reserve.
    /// </summary>
    private static VoyagerRemoteIdleAdmissionFacts Admission(double core) => new()
    {
        MovementReserve = WalkPolicy.Evaluate(Walk()), CoreEnergyJoules = core, JourneyBudget = Journey()
    };

    /// <summary>
    /// Recovery window ending one hour after T0, capped by default at 600 game ticks and 60 wall
    /// seconds; tests pass other caps to show that a prior authorization must match exactly.
    /// </summary>
    private static VoyagerRecoveryWindowProposal Proposal(long ticks = 600, double seconds = 60) => new(T0.AddHours(1), Scope, ticks, seconds);

    /// <summary>
    /// Remote resume facts that pass both the completed-continuation and the reauthorization
    /// blockers: source tick 5001 is one past the primary and last-accounted tick 5000, and the
    /// original deadline lies one hour beyond the proposal's.
    /// </summary>
    private static VoyagerRemoteResumeFacts Remote() => new()
    {
        DefaultLastExit = true, ExactOwnedIdentityAndVersion = true, Peaceful = true, FullSourceAndPrimaryEvidence = true,
        ExactDurableJourneyAndCheckpoint = true, QuarantineMatchesOriginalAction = true, OriginalJournalCheckpointPresent = true,
        RemoteLandedOutbound = true, CheckpointFlightSucceededWithoutReload = true, SourceGameTick = 5001, PrimaryGameTick = 5000,
        TicketMinimumGameTick = 5001, LastAccountedGameTick = 5000, LastLandedGameTick = 5000, SpentGameTicks = 1000,
        MaximumGameTicks = 20000, ReturnReserveGameTicks = 3600, NowUtc = T0, OriginalDeadlineUtc = T0.AddHours(2),
        OriginalIssuedAtUtc = T0.AddHours(-1), RecoveryProposal = Proposal()
    };

    /// <summary>
    /// Continuation context fingerprint over fixed inputs; only the source tick varies, so
    /// Context(5002) differs from Context() and trips the context mismatch.
    /// </summary>
    private static string Context(long source = 5001) =>
        Continue.ContextFingerprint("j", "c", "n", "p", source, 5000, "jc", "h");

    /// <summary>
    /// Same inputs as Context(), but hashed by the reauthorization policy; S48 shows the two
    /// fingerprints do not match, so each mode keeps its own context domain.
    /// </summary>
    private static string ReauthContext() =>
        Reauth.ContextFingerprint("j", "c", "n", "p", 5001, 5000, "jc", "h");

    /// <summary>
    /// Stable digest reused as both state hashes of the prior authorization and as the confirmation
    /// digest in prepared plans.
    /// </summary>
    private static string Digest => CanonicalStateHash.Combine("digest", 1);

    [Fact]
    public void S35_MainMenuReturnSavesVerifiesEndsAndWaitsForTheMenu()
    {
        // Happy path: the save callback returns tick 500, the verify callback records the tick it
        // was handed, and the end callback does nothing.
        var ok = new ProtectedMainMenuReturn();
        long verified = -2;
        ok.Begin(() => 500, t => (verified = t) == 500, () => { }, T0);
        // After Begin the return is still waiting for the main menu, so nothing is terminal until
        // Observe sees the menu.
        Assert.False(ok.Terminal);
        ok.Observe(() => true, T0.AddSeconds(1));
        Assert.True(ok.Terminal);
        Assert.True(ok.Succeeded);
        Assert.Equal(500, verified);
        Assert.Equal(500, ok.Readback.SavedGameTick);

        var ended = false;
        var bad = new ProtectedMainMenuReturn();
        // A save that returns -1 fails verification: the save counts as confirmed because the
        // callback returned, but the end-game callback is never reached.
        bad.Begin(() => -1, _ => true, () => ended = true, T0);
        Assert.True(bad.Terminal);
        Assert.False(bad.Succeeded);
        Assert.Equal("complete_current_owned_save", bad.Readback.FailedPredicate);
        Assert.True(bad.Readback.NormalSaveConfirmed);
        Assert.False(ended);
    }

    [Fact]
    public void S35_FailedStepIsRecordedAndTheMenuWaitEndsAtTenSeconds()
    {
        var save = new ProtectedMainMenuReturn();
        // A throwing save callback is caught and recorded as the failed save step with the save
        // unconfirmed, rather than escaping to the caller.
        save.Begin(() => throw new InvalidOperationException(), _ => true, () => { }, T0);
        Assert.Equal("normal_owned_save", save.Readback.FailedPredicate);
        Assert.False(save.Readback.NormalSaveConfirmed);

        var end = new ProtectedMainMenuReturn();
        // When the save and verify succeed but ending the game throws, the end is still marked as
        // requested and the failure names the native end step.
        end.Begin(() => 500, _ => true, () => throw new InvalidOperationException(), T0);
        Assert.Equal("native_end_game", end.Readback.FailedPredicate);
        Assert.True(end.Readback.NativeEndRequested);

        var wait = new ProtectedMainMenuReturn();
        var saves = 0;
        // Begin runs only once per instance; the second call leaves the save counter at 1.
        wait.Begin(() => { saves++; return 500; }, _ => true, () => { }, T0);
        wait.Begin(() => { saves++; return 500; }, _ => true, () => { }, T0);
        Assert.Equal(1, saves);
        // 9.9 seconds after Begin the wait is still open even though the menu is not yet seen.
        wait.Observe(() => false, T0.AddSeconds(9.9));
        Assert.False(wait.Terminal);
        // At exactly 10 seconds the wait times out and fails even though the menu predicate now
        // returns true, so the deadline is checked before the menu reading.
        wait.Observe(() => true, T0.AddSeconds(10));
        Assert.True(wait.Terminal);
        Assert.False(wait.Succeeded);
        Assert.Equal("main_menu_readback_timeout", wait.Readback.FailedPredicate);
    }

    [Fact]
    public void S36_CoverageChoosesMostCoveredThenNearestThenYawThenLowestIndex()
    {
        // Equal coverage of 3 nodes, so the nearer candidate (distance 2, index 1) wins over
        // distance 5.
        Assert.Equal(1, ResourceCoverageSelection.SelectBestIndex(new[]
        {
            new Score { Index = 0, CoveredNodeCount = 3, DistanceToBoundNode = 5 },
            new Score { Index = 1, CoveredNodeCount = 3, DistanceToBoundNode = 2 }
        }));
        // No candidates gives -1, which callers must treat as no selection rather than an index.
        Assert.Equal(-1, ResourceCoverageSelection.SelectBestIndex(Array.Empty<Score>()));
        // Index 7 loses on coverage (2 vs 3); 5, 9 and 3 tie on coverage and distance 9, yaw 1
        // beats yaw 2, and between 9 and 3 the lower index 3 wins.
        Assert.Equal(3, ResourceCoverageSelection.SelectBestIndex(new[]
        {
            new Score { Index = 7, CoveredNodeCount = 2, DistanceToBoundNode = 1 },
            new Score { Index = 5, CoveredNodeCount = 3, DistanceToBoundNode = 9, Yaw = 2 },
            new Score { Index = 9, CoveredNodeCount = 3, DistanceToBoundNode = 9, Yaw = 1 },
            new Score { Index = 3, CoveredNodeCount = 3, DistanceToBoundNode = 9, Yaw = 1 }
        }));
    }

    [Fact]
    public void S37_SavedWorldOpensWhenLoadAndJournalHold()
    {
        var world = new object();
        var issued = 0;
        // The guard binds one opening action id and the exact saved tick 100 it expects to see
        // loaded.
        var guard = new SavedWorldOpenGuard(ActionA, 100);
        // The load observation must report tick 100 for the same world object that later reads
        // back as paused and then adopts the journal.
        Assert.True(guard.ObserveLoad(world, true, true, 100, true, true));
        Assert.True(guard.MatchesObservedPausedSource(world, 100, true));
        // ConfirmJournal runs the credential callback exactly once and completes the guard only
        // after the callback returns.
        Assert.True(guard.ConfirmJournal(world, 100, true, () => issued++));
        Assert.True(guard.Completed);
        Assert.Equal(1, issued);
        Assert.True(guard.MatchesCompletedWorld(world));
        Assert.Null(guard.FirstFailure);

        var late = new SavedWorldOpenGuard(ActionA, 100);
        // Tick 101 instead of 100 fails the exact-tick predicate and latches a native-boundary
        // failure.
        Assert.False(late.ObserveLoad(world, true, true, 101, true, true));
        Assert.Equal("saved_world_open_native_boundary_unproved", late.FirstFailure.Code);
        Assert.Equal("exact_saved_tick", late.FirstFailure.FirstFailedPredicate);
        // Once failed, the journal step returns false without calling the credential callback, so
        // issued stays at 1.
        Assert.False(late.ConfirmJournal(world, 100, true, () => issued++));
        Assert.Equal(1, issued);

        // The constructor throws on an action id that is not the exact expected form, with this
        // message pinned word for word.
        Assert.Equal("Exact opening action/tick required.",
            Assert.Throws<ArgumentException>(() => new SavedWorldOpenGuard("x", 100)).Message);
    }

    [Fact]
    public void S37_LoadIsObservedOnceAndTheJournalNeedsTheSameWorldAndAPersistedCredential()
    {
        var world = new object();
        var twice = new SavedWorldOpenGuard(ActionA, 100);
        twice.ObserveLoad(world, true, true, 100, true, true);
        // A second load observation on the same guard fails, even with identical and valid facts.
        Assert.False(twice.ObserveLoad(world, true, true, 100, true, true));
        Assert.Equal("single_load_observation", twice.FirstFailure.FirstFailedPredicate);

        var issued = false;
        var other = new SavedWorldOpenGuard(ActionA, 100);
        other.ObserveLoad(world, true, true, 100, true, true);
        // Confirming the journal with a different world object fails before the credential
        // callback runs, so nothing is issued for a world that was not the one loaded.
        Assert.False(other.ConfirmJournal(new object(), 100, true, () => issued = true));
        Assert.False(issued);
        Assert.Equal("saved_world_open_journal_adoption_unproved", other.FirstFailure.Code);
        Assert.Equal("same_loaded_world", other.FirstFailure.FirstFailedPredicate);

        var thrown = new SavedWorldOpenGuard(ActionA, 100);
        thrown.ObserveLoad(world, true, true, 100, true, true);
        // An exception from the credential callback is caught; the guard stays incomplete, and the
        // failure records the exception type name under credential_exception.
        Assert.False(thrown.ConfirmJournal(world, 100, true, () => throw new InvalidOperationException()));
        Assert.False(thrown.Completed);
        Assert.Equal("saved_world_open_journal_adoption_unproved", thrown.FirstFailure.Code);
        Assert.Equal("open_only_credential_persisted", thrown.FirstFailure.FirstFailedPredicate);
        Assert.Equal("InvalidOperationException", thrown.FirstFailure.Observations["credential_exception"]);
    }

    [Fact]
    public void S38_UserSaveImportNeedsBothSwitchesTheSameCandidateAVerifiedHeaderAndAllAcknowledgements()
    {
        var data = new object();
        // Import needs both switches on, the same candidate name and version with the same data
        // object, a verified copy header with matching non-negative ticks, and all three commit
        // acknowledgements.
        Assert.True(Import.IsEnabled(true, true));
        Assert.True(Import.MatchesPreparedCandidate("s", "s", 3, 3, data, data));
        Assert.True(Import.HasVerifiedCopyHeader(true, 100, 100));
        Assert.True(UserSaveImportConfirmationPolicy.IsCommitDeclared(true, true, true));

        Assert.False(Import.IsEnabled(true, false));
        // A different data object fails even with equal names and versions, so the candidate is
        // matched by reference as well as by value.
        Assert.False(Import.MatchesPreparedCandidate("s", "s", 3, 3, data, new object()));
        // Names made only of whitespace are refused even when they match each other.
        Assert.False(Import.MatchesPreparedCandidate(" ", " ", 3, 3, data, data));
        Assert.False(Import.HasVerifiedCopyHeader(true, 100, null));
        // A header tick of -1 is refused even when both ticks agree.
        Assert.False(Import.HasVerifiedCopyHeader(true, -1, -1));
        Assert.False(UserSaveImportConfirmationPolicy.IsCommitDeclared(true, true, false));
    }

    [Fact]
    public void S39_BoundPreservationOnlyForASaveLifecycleKindWithABinding()
    {
        // Bound preservation applies only when the kind is the Save action kind and a binding is
        // present; other kinds and a null kind return false.
        Assert.True(VoyagerPausedSavePolicy.UsesBoundPreservation(NormalActionKinds.Save, true));
        Assert.False(VoyagerPausedSavePolicy.UsesBoundPreservation(NormalActionKinds.Save, false));
        Assert.False(VoyagerPausedSavePolicy.UsesBoundPreservation("move", true));
        Assert.False(VoyagerPausedSavePolicy.UsesBoundPreservation(null, true));
    }

    [Fact]
    public void S40_LocalWalkReserveGivesTickStopAndWorkEnergy()
    {
        var r = WalkPolicy.Evaluate(Walk());
        // Expected tick energy is the 100 W walk power scaled by (6.01/6)², about 100.33 W, times
        // one native tick; the pinned 1.6722269 J is consistent with a 1/60 s tick.
        double tick = 100 * (6.01 / 6) * (6.01 / 6) * WalkPolicy.NativeTickSeconds;
        Assert.True(r.Proved);
        Assert.Null(r.BlockerCode);
        Assert.Equal(1.6722269, r.PerNativeTickEnergyJoules!.Value, 6);
        Assert.Equal(tick, r.PerNativeTickEnergyJoules!.Value, 12);
        // Stop energy is 13 ticks of that cost, and the work power bound is 60 ticks of it, i.e.
        // the per-tick energy expressed per second.
        Assert.Equal(13 * tick, r.StopEnergyJoules!.Value, 12);
        Assert.Equal(60 * tick, r.WorkPowerUpperWatts!.Value, 12);
        Assert.Null(r.BudgetedRecharge);

        var manual = Walk();
        // Any non-zero manual speed refuses the reserve, because the walk must be in the native
        // RTS mode.
        manual.ManualSpeed = 1;
        var refused = WalkPolicy.Evaluate(manual);
        Assert.False(refused.Proved);
        Assert.Equal("native_rts_walk_mode_or_tail_unproved", refused.BlockerCode);
        Assert.Throws<ArgumentNullException>(() => WalkPolicy.Evaluate(null));
    }

    [Fact]
    public void S40_DriftAddsItsPowerAndUnexcludedCombatNeedsTheSameRechargeFacts()
    {
        var drift = Walk();
        drift.IncludePotentialWaterDrift = true;
        drift.NativeThrustPowerPerAcceleration = 2;
        drift.NativeGravityUpperBound = 100;
        // With drift included, the expected cost doubles the speed in the ratio term (12.02/6)²
        // and adds 2200 W, derived from the thrust and gravity bound set above, before scaling to
        // one tick.
        Assert.Equal((100 * (12.02 / 6) * (12.02 / 6) + 2200) * WalkPolicy.NativeTickSeconds,
            WalkPolicy.Evaluate(drift).PerNativeTickEnergyJoules!.Value, 9);
        // Drift without a thrust-power fact cannot be costed, so the reserve is refused rather
        // than estimated.
        drift.NativeThrustPowerPerAcceleration = null;
        Assert.Equal("native_potential_drift_cost_unproved", WalkPolicy.Evaluate(drift).BlockerCode);

        var laser = Walk();
        // The ammo id is still 0 while the laser is on, so the facts disagree and the mismatch
        // blocker is reported first.
        laser.IndependentMechaCosts.LaserActive = true;
        Assert.Equal("native_independent_cost_facts_mismatch", WalkPolicy.Evaluate(laser).BlockerCode);
        // Adding a non-zero ammo id changes the blocker to the loaded-chamber code, so the ammo
        // check comes after the consistency check.
        laser.IndependentMechaCosts.AmmoItemId = 1601;
        Assert.Equal("native_independent_ammo_chamber_not_empty", WalkPolicy.Evaluate(laser).BlockerCode);
    }

    [Fact]
    public void S40_FundingWaterBallAndGravityBounds()
    {
        // The figures line up as 13 ticks at 50 J = 650 J, needed both from a core of 1000 and
        // above the 10000 J floor in the 10650 loaded, so one cent less of loaded energy or a core
        // of 649 fails.
        Assert.True(WalkPolicy.CanFund(1000, 10650, 10000, 50, 13));
        Assert.False(WalkPolicy.CanFund(1000, 10649.99, 10000, 50, 13));
        Assert.False(WalkPolicy.CanFund(649, 10650, 10000, 50, 13));
        // Fourteen ticks are refused here even with ample core and loaded energy.
        Assert.False(WalkPolicy.CanFund(1000, 20000, 10000, 50, 14));
        Assert.True(WalkPolicy.WaterRayFitsQueriedBall(200, 220));
        Assert.Equal(4 * (Math.Sqrt(6000) * 3.5 + 6.4e13 * 1.3538551990520382e-06 * 4 / 1e12 + 1),
            WalkPolicy.CalculateNativeGravityUpperBound(new double[] { 120, 6000 }, 1, 1e6)!.Value, 9);
        // No inputs give a null bound rather than zero, so callers cannot mistake missing data for
        // weightlessness.
        Assert.Null(WalkPolicy.CalculateNativeGravityUpperBound(Array.Empty<double>(), 1, 1e6));
    }

    /// <summary>
    /// Stopped space return in Sail at the home star with no warp, where 80 J of core is exactly
    /// two 40 J native ticks and 1090 J loaded is the 1000 J floor plus the 10 J margin plus those
    /// 80 J.
    /// </summary>
    private static StoppedSpaceReturnRuntimeFacts Space() => new()
    {
        ExactNativeBinding = true, ExactSourceQuarantine = true, ExactOriginalLedger = true, NativeObserverBound = true,
        NativeControlAvailable = true, PlayerOrderAbsentOrOwned = true, MovementState = "Sail", HomeStar = 3, CurrentStar = 3,
        SourceTick = 100, CurrentTick = 110, MaximumTicks = 30, Now = T0, Deadline = T0.AddSeconds(60), ObservationLease = T0.AddSeconds(10),
        WarpCommand = false, Warping = false, WarpState = 0, StartingWarpers = 2, StoredWarpers = 2, NextTickUpper = 40,
        WithdrawalFloor = 1000, LoadedControlMargin = 10, Core = 80, LoadedEnergy = 1090
    };

    [Fact]
    public void S41_StoppedReturnTakesTheNextTickOnlyWithTwoTicksOfCore()
    {
        // The three calls agree on the baseline: no blocker, the next tick is allowed, and no
        // failure is captured.
        Assert.Null(SpaceReturn.FirstBlocker(Space()));
        Assert.True(SpaceReturn.AllowsNextNativeTick(Space()));
        Assert.Null(SpaceReturn.CaptureFailure(Space()));

        var f = Space();
        // One joule short of two ticks of core blocks the return; the captured failure reports the
        // 80 J requirement.
        f.Core = 79;
        Assert.Equal("space_return_core_two_native_ticks", SpaceReturn.FirstBlocker(f));
        Assert.False(SpaceReturn.AllowsNextNativeTick(f));
        var failure = SpaceReturn.CaptureFailure(f);
        Assert.Equal("ACTION_REJECTED", failure.Code);
        Assert.Equal("space_return_core_two_native_ticks", failure.FirstFailedPredicate);
        Assert.Equal(80, failure.Values["required_two_native_ticks_j"]);
    }

    [Fact]
    public void S41_TickBudgetLoadedReserveAndUnknownWarpFlagsBlockInOrder()
    {
        // Local helper that copies the baseline and applies one change, so each assertion isolates
        // a single rule.
        StoppedSpaceReturnRuntimeFacts With(Action<StoppedSpaceReturnRuntimeFacts> change) { var f = Space(); change(f); return f; }
        // Source tick 100 with a 30-tick budget: current tick 129 still passes, while 130 trips
        // the tick budget.
        Assert.Null(SpaceReturn.FirstBlocker(With(f => f.CurrentTick = 129)));
        Assert.Equal("space_return_tick_budget", SpaceReturn.FirstBlocker(With(f => f.CurrentTick = 130)));
        // 1089 J loaded is one joule under floor plus margin plus two ticks, so the loaded control
        // reserve blocks.
        Assert.Equal("space_return_loaded_control_reserve", SpaceReturn.FirstBlocker(With(f => f.LoadedEnergy = 1089)));
        // A missing deadline or an unknown warp-command flag blocks instead of being read as no
        // limit or no warp.
        Assert.Equal("space_return_wall_budget", SpaceReturn.FirstBlocker(With(f => f.Deadline = null)));
        Assert.Equal("space_return_warp_exit", SpaceReturn.FirstBlocker(With(f => f.WarpCommand = null)));
        Assert.Equal("space_return_movement_mode", SpaceReturn.FirstBlocker(With(f => f.MovementState = "Warp")));
        // With both the binding and the tick budget failing, the binding code is reported, so
        // binding is checked before the budget.
        Assert.Equal("space_return_native_binding", SpaceReturn.FirstBlocker(
            With(f => { f.ExactNativeBinding = false; f.CurrentTick = 130; })));
    }

    /// <summary>
    /// Gap facts built on the shared journey at the given tick; hit marks ground contact, drift
    /// marks native drift mode, and the core of 100 J is drawn at perTick joules a tick.
    /// </summary>
    private static VoyagerActiveMoveGroundGapFacts Gap(long tick, bool hit, bool drift = false, double perTick = 5)
    {
        var journey = Journey();
        journey.CurrentGameTick = tick;
        return new VoyagerActiveMoveGroundGapFacts
        {
            ExactActiveStrictMove = true, NonGroundNativePremisesProved = true, ControlLeaseOpen = true, OriginalWorkWindowOpen = true,
            GroundSphereHit = hit, NativeDriftModeObserved = drift, CoreEnergyJoules = 100, PerNativeTickEnergyJoules = perTick,
            OriginalJourney = journey
        };
    }

    [Fact]
    public void S42_GroundGapContinuesWhileFundedAndRejectsMissingPremises()
    {
        // The constructor takes the last grounded tick; 5001 touches ground, and 5002 without
        // contact opens a gap starting at 5002.
        var policy = new GapPolicy(5000);
        Assert.Equal(Step.Grounded, policy.Observe(Gap(5001, true)));
        Assert.Equal(Step.ContinueGap, policy.Observe(Gap(5002, false)));
        Assert.Equal(5002, policy.GapStartedGameTick);

        var rejected = new GapPolicy(5000);
        // Null facts reject the policy, and the rejection latches: later valid facts still return
        // Rejected.
        Assert.Equal(Step.Rejected, rejected.Observe(null));
        Assert.Equal("voyager_move_ground_gap_native_premises_unproved", rejected.BlockerCode);
        Assert.Equal(Step.Rejected, rejected.Observe(Gap(5001, true)));
        // A negative starting tick is refused at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new GapPolicy(-1));
    }

    [Fact]
    public void S42_GapTicksMustBeContiguousAndTheGapIsCappedAtEightOrSixtyFourDriftTicks()
    {
        var jump = new GapPolicy(5000);
        // The first observation may come at 5003; after that, ticks must follow one by one, a
        // repeat of 5004 is reported as Duplicate, and skipping 5005 rejects with the sequence
        // blocker.
        Assert.Equal(Step.Grounded, jump.Observe(Gap(5003, true)));
        Assert.Equal(Step.ContinueGap, jump.Observe(Gap(5004, false)));
        Assert.Equal(Step.Duplicate, jump.Observe(Gap(5004, false)));
        Assert.Equal(Step.Rejected, jump.Observe(Gap(5006, false)));
        Assert.Equal("voyager_move_ground_gap_sequence_unproved", jump.BlockerCode);

        var capped = new GapPolicy(5000);
        // Eight consecutive airborne ticks (5001–5008) continue; the ninth stops the move, and the
        // stop holds even when the next tick touches ground.
        for (long t = 5001; t <= 5008; t++) Assert.Equal(Step.ContinueGap, capped.Observe(Gap(t, false)));
        Assert.Equal(Step.Stop, capped.Observe(Gap(5009, false)));
        Assert.Equal("voyager_move_ground_gap_work_ended", capped.BlockerCode);
        Assert.Equal(Step.Stop, capped.Observe(Gap(5010, true)));

        var drift = new GapPolicy(5000);
        for (long t = 5001; t <= 5008; t++) drift.Observe(Gap(t, false));
        // Reporting native drift on the ninth tick keeps the gap going, so the longer drift cap
        // applies in place of eight.
        Assert.Equal(Step.ContinueGap, drift.Observe(Gap(5009, false, drift: true)));

        // 100 J of core at 8 J a tick covers 12.5 ticks and stops at once, while the same core at
        // 5 J a tick passed above.
        Assert.Equal(Step.Stop, new GapPolicy(5000).Observe(Gap(5001, false, perTick: 8)));
    }

    [Fact]
    public void S42_PatienceFundingAndPauseBounds()
    {
        // Tick lengths of 1/60 s, 0.02 s and 0.25 s map to 1, 2 and 5 s of stop patience; 0.3 s
        // gets no value, and callers must treat that as unbounded patience being refused.
        Assert.Equal(1.0, GapPolicy.StopWallPatience(1.0 / 60.0));
        Assert.Equal(2.0, GapPolicy.StopWallPatience(0.02));
        Assert.Equal(5.0, GapPolicy.StopWallPatience(0.25));
        Assert.Null(GapPolicy.StopWallPatience(0.3));

        var f = Gap(5001, false);
        // With a 200 J floor and 270 J loaded, 70 J at 5 J a tick funds exactly 14 ticks but not
        // 15, and 269.99 J no longer funds 14.
        f.OriginalJourney.LockedReturnFloorJoules = 200;
        f.OriginalJourney.AvailableLoadedEnergyJoules = 270;
        Assert.True(GapPolicy.CanFund(f, 14));
        Assert.False(GapPolicy.CanFund(f, 15));
        f.OriginalJourney.AvailableLoadedEnergyJoules = 269.99;
        Assert.False(GapPolicy.CanFund(f, 14));

        // Twelve ticks past 100 forces a pause before the current tick while eleven do not, and a
        // clock reading equal to the limit forces the pause after a single tick.
        Assert.True(GapPolicy.MustPauseBeforeCurrentTick(100, 112, T0, T0.AddSeconds(1), T0.AddMinutes(1)));
        Assert.False(GapPolicy.MustPauseBeforeCurrentTick(100, 111, T0, T0.AddSeconds(1), T0.AddMinutes(1)));
        Assert.True(GapPolicy.MustPauseBeforeCurrentTick(100, 101, T0, T0.AddMinutes(1), T0.AddMinutes(1)));
    }

    /// <summary>
    /// Resume evidence for a checkpoint idle at tick 100 and T0.
    /// </summary>
    private static NativeResumeDecisionEvidence Evidence() => new("checkpoint_idle", 100, T0, true);

    [Fact]
    public void S43_CheckpointHandoffAdmitsAProvedIdleWithinTwoSeconds()
    {
        var proved = VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(100));
        Assert.True(proved.Proved);
        // The handoff expects tick 100 and starts its observation clock at T0.
        var handoff = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        // A post-physics observation at the expected tick, half a second in, with the binding
        // proved and a proved admission, admits at tick 100.
        handoff.ObservePostPhysics(100, T0.AddSeconds(0.5), true, proved, Evidence());
        Assert.True(handoff.Admitted);
        Assert.Equal(100, handoff.AdmittedAtGameTick);
        Assert.Null(handoff.FirstFailure);

        var skipped = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        // An observation at 102 instead of 100 fails the native501 sequence and is not admitted.
        skipped.ObservePostPhysics(102, T0.AddSeconds(0.5), true, proved, Evidence());
        Assert.False(skipped.Admitted);
        Assert.Equal("return_only_checkpoint_idle_binding_unproved", skipped.FirstFailure.Code);
        Assert.Equal("native501_sequence", skipped.FirstFailure.FirstFailedPredicate);
    }

    [Fact]
    public void S43_AdmissionTickStaysAndTheFirstFailureLatches()
    {
        var proved = VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(100));
        var handoff = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        handoff.ObservePostPhysics(100, T0.AddSeconds(0.5), true, proved, Evidence());
        // Later observations do not move the admission tick or add a failure once the handoff is
        // admitted.
        handoff.ObservePostPhysics(101, T0.AddSeconds(5), true, proved, Evidence());
        Assert.Equal(100, handoff.AdmittedAtGameTick);
        Assert.Null(handoff.FirstFailure);

        var unbound = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        // A null binding flag is treated as unproved, not as false-but-acceptable.
        unbound.ObservePostPhysics(100, T0, null, proved, Evidence());
        Assert.Equal("return_only_checkpoint_idle_binding_unproved", unbound.FirstFailure.Code);
        Assert.Equal("exact_checkpoint_idle_binding", unbound.FirstFailure.FirstFailedPredicate);

        var starved = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        // A starved admission (10 J of core) records the admission's own blocker code, and the
        // proved observation that follows cannot undo it because the first failure latches.
        starved.ObservePostPhysics(100, T0, true, VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(10)), Evidence());
        starved.ObservePostPhysics(100, T0, true, proved, Evidence());
        Assert.False(starved.Admitted);
        Assert.Equal("remote_idle_core_stop_reserve_insufficient", starved.FirstFailure.Code);

        var silent = new VoyagerCheckpointIdleHandoff("a", 100, T0);
        // No observation by 2 s is still within the window; by 3 s the handoff fails because
        // native501 was never seen.
        silent.CheckObservationDeadline(null, T0.AddSeconds(2));
        Assert.Null(silent.FirstFailure);
        silent.CheckObservationDeadline(null, T0.AddSeconds(3));
        Assert.Equal("return_only_checkpoint_native501_not_observed", silent.FirstFailure.Code);
        Assert.Equal("native501_observed", silent.FirstFailure.FirstFailedPredicate);
    }

    /// <summary>
    /// Completed-continuation request carrying only the mode, the current context, the consumed
    /// token and the completed attestation.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest ContinueRequest() => new()
    {
        RecoveryMode = "continue_completed_remote_last_exit", ExpectedRemoteRecoveryContextFingerprint = Context(),
        PriorConsumedResumeToken = "tok", PriorActionKnownTerminalCompleted = true
    };

    /// <summary>
    /// Prior authorization for action "a" issued 10 s before T0 with the given proposal; the
    /// optional inherited time sets where the original charge window began.
    /// </summary>
    private static VoyagerRecoveryAuthorization Prior(VoyagerRecoveryWindowProposal p, DateTimeOffset? inherited = null) =>
        new("a", Digest, Digest, T0.AddSeconds(-10), p, null, inherited);

    [Fact]
    public void S44_CompletedContinuationTakesACanonicalRequestAndTheLandedLastExit()
    {
        Assert.Null(Continue.ValidateRequest(ContinueRequest()));
        var failed = ContinueRequest();
        failed.PriorActionKnownTerminalFailed = false;
        // Setting the failed attestation, even to false, makes the request non-canonical; the
        // completed flag must be the only attestation present.
        Assert.Equal("Completed-remote continuation requires the exact current context, immediate consumed token and explicit known-terminal-completed caller attestation; failed, unknown and legacy witnesses are not interchangeable.",
            Continue.ValidateRequest(failed));
        var deadline = ContinueRequest();
        // Any new deadline is refused, because this mode inherits the existing authorization
        // instead of extending it.
        deadline.RecoveryDeadlineUtc = T0.AddHours(1);
        Assert.Equal("Completed-remote prepare derives the current Native tick and inherits the existing authorization only. It accepts no new deadline, charge caps, budget or prepare-time confirmation.",
            Continue.ValidateRequest(deadline));

        var f = Remote();
        // The arguments are the remote facts, the expected and current contexts, two further proof
        // flags, the original accounting tick, and the prior authorization.
        Assert.Null(Continue.Blocker(f, Context(), Context(), true, true, 5000, Prior(f.RecoveryProposal)));
        f.DefaultLastExit = false;
        Assert.Equal("completed_remote_fixed_last_exit_required",
            Continue.Blocker(f, Context(), Context(), true, true, 5000, Prior(f.RecoveryProposal)));
    }

    [Fact]
    public void S44_ContextProposalAndInheritedOriginBindTheContinuation()
    {
        var f = Remote();
        // A context taken at source tick 5002 no longer matches the expected one.
        Assert.Equal("completed_remote_context_mismatch",
            Continue.Blocker(f, Context(), Context(5002), true, true, 5000, Prior(f.RecoveryProposal)));
        // A null accounting tick leaves the original accounting unproved.
        Assert.Equal("completed_remote_original_accounting_unproved",
            Continue.Blocker(f, Context(), Context(), true, true, null, Prior(f.RecoveryProposal)));
        // A prior proposal with 59 s instead of 60 s does not match the remote facts' proposal, so
        // the inherited window is unproved.
        Assert.Equal("completed_remote_inherited_window_unproved",
            Continue.Blocker(f, Context(), Context(), true, true, 5000, Prior(Proposal(600, 59))));
        // With a 60 s window inherited from 59.9 s before T0 there is time left; at exactly 60 s
        // the window is exhausted.
        Assert.Null(Continue.Blocker(f, Context(), Context(), true, true, 5000, Prior(f.RecoveryProposal, T0.AddSeconds(-59.9))));
        Assert.Equal("completed_remote_original_window_exhausted",
            Continue.Blocker(f, Context(), Context(), true, true, 5000, Prior(f.RecoveryProposal, T0.AddSeconds(-60))));
    }

    [Fact]
    public void S44_StrictFundingNeedsThirteenTicksOfCoreAndOfLoadedEnergyAboveTheFloor()
    {
        // Strict funding needs 13 walk ticks of energy both in the core and in loaded energy above
        // the locked floor.
        double need = 13 * WalkTick;
        var f = Admission(need);
        f.JourneyBudget.LockedReturnFloorJoules = 100;
        f.JourneyBudget.AvailableLoadedEnergyJoules = 100 + need;
        Assert.Null(Continue.StrictFundingBlocker(f));
        // Null admission facts give the strict-cost blocker rather than an exception.
        Assert.Equal("completed_remote_strict_cost_unproved", Continue.StrictFundingBlocker(null));
        f.JourneyBudget.AvailableLoadedEnergyJoules = 100 + need - 1e-9;
        // With loaded energy short by 1e-9 J the loaded blocker appears; when the core is short as
        // well, the core code wins, so core is checked first.
        Assert.Equal("completed_remote_strict_loaded_unfunded", Continue.StrictFundingBlocker(f));
        f.CoreEnergyJoules = need - 1e-9;
        Assert.Equal("completed_remote_strict_core_unfunded", Continue.StrictFundingBlocker(f));
    }

    /// <summary>
    /// Control one tick after the last controlled tick, well inside the flight deadline of 1000,
    /// the one-hour journey and a 20 s lease, with no warp against a 600-tick warp limit.
    /// </summary>
    private static VoyagerControlDeadlineFacts Control() => new()
    {
        CurrentGameTick = 100, LastControlledTick = 99, FlightDeadlineTick = 1000, NowUtc = T0, JourneyDeadlineUtc = T0.AddHours(1),
        ControlLeaseExpiresAtUtc = T0.AddSeconds(20), WarpGameTicks = 0, MaximumWarpGameTicks = 600
    };

    [Fact]
    public void S45_ControlDeadlineAsksForStopOrWarpExitInTime()
    {
        var d = Deadline.Evaluate(Control());
        Assert.False(d.ShouldRequestStop);
        Assert.False(d.ShouldExitWarp);
        Assert.False(d.StopOutcomeUnknown);
        Assert.Null(d.StopReasonCode);
        var warp = Control();
        // At 582 warp ticks the exit is not yet requested; at 583, with 17 ticks left of the 600,
        // it is, without asking for a stop.
        warp.WarpGameTicks = 582;
        Assert.False(Deadline.Evaluate(warp).ShouldExitWarp);
        warp.WarpGameTicks = 583;
        Assert.True(Deadline.Evaluate(warp).ShouldExitWarp);
        Assert.False(Deadline.Evaluate(warp).ShouldRequestStop);

        var gap = Control();
        // A gap of 3 ticks since the last controlled tick exceeds the limit; 2 ticks (98) still
        // passes, and exceeding it requests both a stop and a warp exit.
        gap.LastControlledTick = 97;
        var stop = Deadline.Evaluate(gap);
        Assert.True(stop.ShouldRequestStop);
        Assert.True(stop.ShouldExitWarp);
        Assert.Equal("voyager_control_gap_exceeded", stop.StopReasonCode);
        // The null-facts exception names the parameter "facts", which this assertion pins.
        Assert.Equal("facts", Assert.Throws<ArgumentNullException>(() => Deadline.Evaluate(null)).ParamName);
    }

    [Fact]
    public void S45_StopReasonsInOrderAndTheRequestedStopWindow()
    {
        // Local helper returning only the stop reason for one changed field.
        string Reason(Action<VoyagerControlDeadlineFacts> change) { var f = Control(); change(f); return Deadline.Evaluate(f).StopReasonCode; }
        Assert.Null(Reason(f => f.LastControlledTick = 98));
        // A last controlled tick ahead of the current tick means the game clock went backwards.
        Assert.Equal("voyager_game_tick_reversed", Reason(f => f.LastControlledTick = 101));
        // A null current tick is reported as an unavailable or invalid clock.
        Assert.Equal("voyager_clock_unavailable_or_invalid", Reason(f => { f.CurrentGameTick = null; f.LastControlledTick = 0; }));
        Assert.Null(Reason(f => f.ControlLeaseExpiresAtUtc = T0.AddSeconds(30)));
        // A lease 30 s out is accepted and 31 s exceeds the bound.
        Assert.Equal("voyager_control_lease_exceeds_bound", Reason(f => f.ControlLeaseExpiresAtUtc = T0.AddSeconds(31)));

        var f = Control();
        f.StopRequested = true;
        // Once a stop is requested it stays requested with its own reason; a stop deadline tick of
        // 1900 keeps the outcome known, while 1901 marks it unknown until the native stop is
        // settled.
        f.StopDeadlineGameTick = 1900;
        f.StopDeadlineUtc = T0.AddSeconds(30);
        var open = Deadline.Evaluate(f);
        Assert.True(open.ShouldRequestStop);
        Assert.Equal("voyager_stop_requested", open.StopReasonCode);
        Assert.False(open.StopOutcomeUnknown);
        f.StopDeadlineGameTick = 1901;
        Assert.True(Deadline.Evaluate(f).StopOutcomeUnknown);
        f.NativeStopSettled = true;
        Assert.False(Deadline.Evaluate(f).StopOutcomeUnknown);
    }

    /// <summary>
    /// Reserve facts with 2000 J loaded over a 1000 J protected floor, thrust 2 per acceleration, a
    /// 0.5 consumption coefficient, unit scale, ordinary speed at most 10, warp powers 1 per speed,
    /// top warp 100 and a native warp tail.
    /// </summary>
    private static VoyagerControlReserveFacts Reserve() => new()
    {
        AvailableLoadedEnergyJoules = 2000, ProtectedReturnFloorJoules = 1000, ThrustPowerPerAcceleration = 2,
        EnergyConsumptionCoefficient = 0.5, NativeEnergyScale = 1, OrdinarySpeedUpperBound = 10, WarpStartPowerPerSpeed = 1,
        WarpKeepingPowerPerSpeed = 1, MaxWarpSpeed = 100, HasNativeWarpTail = true, ExtraMechaPowerUpperBoundWatts = 0
    };

    [Fact]
    public void S46_ControlReserveProvesTheMarginAboveTheReturnFloor()
    {
        var d = ReservePolicy.Evaluate(Reserve());
        Assert.True(d.Proved);
        // Next control and braking is bounded at 126.6 J; the warp-tail exit costs 200 × 0.5 × 17
        // / 60 ≈ 28.33 J; the required margin is their sum, about 154.93 J.
        Assert.Equal(126.6, d.NextControlAndBrakingEnergyUpperJoules!.Value, 9);
        Assert.Equal(200 * 0.5 * 17 / 60.0, d.NativeExitEnergyUpperJoules!.Value, 9);
        Assert.Equal(126.6 + 200 * 0.5 * 17 / 60.0, d.RequiredMarginJoules!.Value, 9);

        var f = Reserve();
        // With 1100 J only 100 J lies above the floor, below the 154.93 J margin; the blocked
        // result still reports the same required margin.
        f.AvailableLoadedEnergyJoules = 1100;
        var short_ = ReservePolicy.Evaluate(f);
        Assert.False(short_.Proved);
        Assert.Equal("voyager_control_return_floor_insufficient", short_.BlockerCode);
        Assert.Equal(d.RequiredMarginJoules, short_.RequiredMarginJoules);
        Assert.Throws<ArgumentNullException>(() => ReservePolicy.Evaluate(null));
    }

    [Fact]
    public void S46_MissingOrNegativeFactsBlockAndExtraWorkReservesThirtySeconds()
    {
        var missing = Reserve();
        // A null fact blocks as unavailable, and a negative one blocks as invalid; the two are
        // distinguished.
        missing.HasNativeWarpTail = null;
        Assert.Equal("voyager_control_reserve_facts_unavailable", ReservePolicy.Evaluate(missing).BlockerCode);
        var negative = Reserve();
        negative.OrdinarySpeedUpperBound = -1;
        Assert.Equal("voyager_control_reserve_facts_invalid", ReservePolicy.Evaluate(negative).BlockerCode);
        var work = Reserve();
        // One watt of extra work reserves 30 J (30 s), and without a warp tail the exit energy is
        // zero, giving 126.6 + 30 J.
        work.ExtraMechaPowerUpperBoundWatts = 1;
        work.HasNativeWarpTail = false;
        var d = ReservePolicy.Evaluate(work);
        Assert.Equal(0, d.NativeExitEnergyUpperJoules);
        Assert.Equal(126.6 + 30, d.RequiredMarginJoules!.Value, 9);

        // Spending is allowed when loaded minus floor covers the spend exactly (1090 − 1000 = 90),
        // and never once loaded is already below the floor.
        Assert.True(ReservePolicy.CanSpendBeforeFloor(1090, 1000, 90, 0));
        Assert.False(ReservePolicy.CanSpendBeforeFloor(900, 1000, 0, 0));
    }

    /// <summary>
    /// Failed-landing request: failed attestation, tick 5000 as both minimum and expected, a
    /// two-hour deadline, and caps of 600 ticks and 60 s.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest LandingRequest() => new()
    {
        RecoveryMode = Landing.Mode, PriorActionKnownTerminalFailed = true, MinimumRecoveryGameTick = 5000,
        ExpectedRecoveryGameTick = 5000, RecoveryDeadlineUtc = T0.AddHours(2), RecoveryScope = Scope, MaximumChargeGameTicks = 600,
        MaximumChargeWallSeconds = 60
    };

    /// <summary>
    /// Source at tick 5000 over a checkpoint and primary at 4000, with 1500 of 7200 ticks spent and
    /// 3600 held for the return.
    /// </summary>
    private static VoyagerFailedLandingSourceFacts LandingSource() => new()
    {
        FixedLastExit = true, CompleteSourceAndPrimary = true, ExactOwnedIdentityAndNativeVersion = true, Peaceful = true,
        ExactOriginalJourneyCheckpointAndJournal = true, OriginalCheckpointRecoveryRequired = true, OriginalOutboundFailureContext = true,
        ExactSelectedRemotePlanet = true, CallerAttestsTerminalFailure = true, SourceGameTick = 5000, PrimaryGameTick = 4000,
        TicketMinimumGameTick = 4500, CheckpointGameTick = 4000, LastAccountedGameTick = 5000, SpentGameTicks = 1500,
        MaximumGameTicks = 7200, ReturnReserveGameTicks = 3600, NowUtc = T0
    };

    [Fact]
    public void S47_FailedLandingRecoveryKeepsTheSourceAnchorAndTheSpentTicks()
    {
        Assert.Null(Landing.ValidateRequest(LandingRequest()));
        var d = Landing.Evaluate(LandingRequest(), LandingSource());
        Assert.True(d.Proved);
        // The proved plan anchors accounting at the source tick 5000 and carries the 1500 spent
        // ticks over instead of resetting them.
        Assert.Equal(5000, d.SavedAccountingAnchorGameTick);
        Assert.Equal(1500, d.ConservedSpentGameTicks);

        var completed = LandingRequest();
        // Clearing the completed attestation to false still breaks the exact request, so only the
        // failed attestation may be present.
        completed.PriorActionKnownTerminalCompleted = false;
        Assert.Equal("failed_landing_exact_no_loss_request_required", Landing.ValidateRequest(completed));
        var spent = LandingSource();
        // 3590 spent ticks plus the 3600-tick return reserve leave too little of the 7200 maximum,
        // so the original return reserve is insufficient.
        spent.SpentGameTicks = 3590;
        var refused = Landing.Evaluate(LandingRequest(), spent);
        Assert.False(refused.Proved);
        Assert.Equal("failed_landing_original_return_reserve_insufficient", refused.BlockerCode);
    }

    [Fact]
    public void S47_WindowSpendAndClockRules()
    {
        var nan = LandingRequest();
        // A NaN wall cap is refused both by request validation and by Evaluate.
        nan.MaximumChargeWallSeconds = double.NaN;
        Assert.Equal("failed_landing_finite_window_required", Landing.ValidateRequest(nan));
        Assert.Equal("failed_landing_finite_window_required", Landing.Evaluate(nan, LandingSource()).BlockerCode);

        // Local helper that changes the source facts, optionally swaps the request, and returns
        // the blocker code.
        string? Code(Action<VoyagerFailedLandingSourceFacts> change, PrepareOwnedWorldResumeRequest r = null)
        { var f = LandingSource(); change(f); return Landing.Evaluate(r ?? LandingRequest(), f).BlockerCode; }
        // 999 spent ticks is one fewer than the 1000 ticks between checkpoint 4000 and source
        // 5000.
        Assert.Equal("failed_landing_original_budget_unproved", Code(f => f.SpentGameTicks = 999));
        Assert.Equal("failed_landing_current_boundary_not_preserved", Code(f => f.LastAccountedGameTick = 4999));
        Assert.Equal("failed_landing_original_failure_context_unproved", Code(f => f.OriginalCheckpointFlightSucceeded = true));
        // The same clock reading at a +01:00 offset names an instant an hour earlier with a
        // non-zero offset, and is refused.
        Assert.Equal("failed_landing_new_owner_window_unproved", Code(f => f.NowUtc = new DateTimeOffset(T0.DateTime, TimeSpan.FromHours(1))));
        var close = LandingRequest();
        // A deadline only 61 s away is refused for a 60 s charge window.
        close.RecoveryDeadlineUtc = T0.AddSeconds(61);
        Assert.Equal("failed_landing_new_owner_window_unproved", Code(_ => { }, close));
    }

    [Fact]
    public void S47_EchoMustCarryTheRequestedAnchor()
    {
        // Prepared plan that echoes the landing request: mode, anchor 5000, charge caps, deadline,
        // scope and journey maxima.
        var p = new PreparedOwnedWorldResumePlan
        {
            Prepared = true, RecoveryMode = Landing.Mode, RecoveryEvidenceVersion = 1,
            FailedLandingRecoveryAuthorizationUsed = true, SourceGameVersion = "v", TargetGameVersion = "v",
            SavedLandingAccountingAnchorGameTick = 5000, CandidateGameTick = 5000, MinimumGameTick = 5000, ExpectedPlanetId = 7,
            OriginalFailedFlightActionId = ActionA, PriorActionTerminalFailureAttested = true, ExactEmbeddedIdentityVerified = true,
            UserConfirmationRequired = true, ConfirmationDigest = Digest, EffectiveRecoveryDeadlineUtc = T0.AddHours(2),
            RecoveryScope = Scope, MaximumChargeGameTicks = 600, MaximumChargeWallSeconds = 60,
            NativeChargeFeasibilityRequiresFreshCapture = true, OriginalJourneyMaximumGameTicks = 7200, EffectiveJourneyMaximumGameTicks = 7200
        };
        Assert.True(Landing.HasMatchingEcho(LandingRequest(), p));
        // Changing only the echoed anchor to 5001 breaks the match.
        p.SavedLandingAccountingAnchorGameTick = 5001;
        Assert.False(Landing.HasMatchingEcho(LandingRequest(), p));
    }

    /// <summary>
    /// Reauthorization request with its own context fingerprint, the consumed token, the failed
    /// attestation, and a new deadline, scope and caps.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest ReauthRequest() => new()
    {
        RecoveryMode = "reauthorize_failed_remote_last_exit", ExpectedRemoteRecoveryContextFingerprint = ReauthContext(),
        PriorConsumedResumeToken = "tok", PriorActionKnownTerminalFailed = true, RecoveryDeadlineUtc = T0.AddHours(1),
        RecoveryScope = Scope, MaximumChargeGameTicks = 600, MaximumChargeWallSeconds = 60
    };

    [Fact]
    public void S48_ReauthorizationNeedsACanonicalRequestAndTheZeroProgressEdge()
    {
        Assert.Null(Reauth.ValidateRequest(ReauthRequest()));
        var token = ReauthRequest();
        // A 300-character token is refused with the canonical-request message.
        token.PriorConsumedResumeToken = new string('t', 300);
        Assert.Equal("Failed-remote-LastExit reauthorization requires the exact owner context, immediately prior consumed token and explicit known-terminal-failed caller attestation; legacy source witnesses are not accepted in this mode.",
            Reauth.ValidateRequest(token));
        var ticks = ReauthRequest();
        // Supplying a minimum recovery tick is refused, because this mode derives candidate ticks
        // from the native state.
        ticks.MinimumRecoveryGameTick = 5001;
        Assert.Equal("Failed-remote-LastExit prepare only discloses the current context; confirmation belongs to commit and candidate ticks are Native-derived.",
            Reauth.ValidateRequest(ticks));

        Assert.Null(Reauth.Blocker(Remote(), ReauthContext(), ReauthContext(), true, true, 5000, Proposal()));
        var edge = Remote();
        // When the source tick equals the ticket minimum (both 5000) there is no progress past the
        // ticket, and the zero-progress edge is refused.
        edge.SourceGameTick = edge.TicketMinimumGameTick = 5000;
        Assert.Equal("remote_reauthorization_zero_progress_edge_unproved",
            Reauth.Blocker(edge, ReauthContext(), ReauthContext(), true, true, 5000, Proposal()));
    }

    [Fact]
    public void S48_CapsMayNotGrowAndTheContextDomainIsItsOwn()
    {
        // A continuation-domain fingerprint in place of the reauthorization one is an
        // owner-context mismatch.
        Assert.Equal("remote_reauthorization_owner_context_mismatch",
            Reauth.Blocker(Remote(), ReauthContext(), Context(), true, true, 5000, Proposal()));
        // A 59 s proposal against the prior 60 s window is reported as the prior-charge-caps
        // blocker.
        Assert.Equal("remote_reauthorization_prior_charge_caps_exceeded",
            Reauth.Blocker(Remote(), ReauthContext(), ReauthContext(), true, true, 5000, Proposal(600, 59)));
    }

    /// <summary>
    /// Landing-charge facts around an admission with the given core: contact at 4900, stable at
    /// 4940, flight deadline 6000, a 20 s lease, and 1000 J capacity with a 100 J return minimum.
    /// </summary>
    private static VoyagerLandingChargeFacts Charge(double core) => new()
    {
        Admission = Admission(core), OriginalFlightActive = true, NativeGuardFresh = true, CostEnvelopeStable = true,
        ContactAtGameTick = 4900, StableAtGameTick = 4940, FlightDeadlineGameTick = 6000, NowUtc = T0,
        ControlLeaseExpiresAtUtc = T0.AddSeconds(20), CoreCapacityJoules = 1000, ReturnCoreMinimumJoules = 100
    };

    [Fact]
    public void S49_LandingChargeOpensOnTheCoreBlockerInNativeOrder()
    {
        // With no second tick, 102 after 100 passes while 103 and 100 fail; with a second tick of
        // 105 and the flag set, 105 passes, while 104 does not, and a second tick equal to the
        // first fails.
        Assert.True(ChargePolicy.NativeSequenceProved(100, null, 102, false));
        Assert.True(ChargePolicy.NativeSequenceProved(100, 105, 105, true));
        Assert.False(ChargePolicy.NativeSequenceProved(100, null, 103, false));
        Assert.False(ChargePolicy.NativeSequenceProved(100, null, 100, false));
        Assert.False(ChargePolicy.NativeSequenceProved(100, 100, 101, false));
        Assert.False(ChargePolicy.NativeSequenceProved(100, 104, 105, true));

        // At 10 J of core the core blocker opens the charge with a 60 s window and 600 ticks.
        Assert.Null(ChargePolicy.Blocker(Charge(10), 60, 600));
        var stopped = Charge(10);
        stopped.OriginalFlightActive = false;
        Assert.Equal("voyager_landing_charge_original_flight_unproved", ChargePolicy.Blocker(stopped, 60, 600));
        // Null facts throw instead of returning a blocker.
        Assert.Throws<ArgumentNullException>(() => ChargePolicy.Blocker(null, 60, 600));
    }

    [Fact]
    public void S49_EntryNeedsTheCoreBlockerOrAProvedWaitAndAStableAccountedLanding()
    {
        // At 100 J of core nothing forces a charge, so entry needs the core blocker, unless a wait
        // is already continuing.
        Assert.Equal("voyager_landing_charge_entry_requires_core_blocker", ChargePolicy.Blocker(Charge(100), 60, 600));
        var wait = Charge(100);
        wait.ContinuingWait = true;
        Assert.Null(ChargePolicy.Blocker(wait, 60, 600));
        var loaded = Charge(10);
        // With loaded energy only 1 J over the 5000 J floor, a continuing wait fails on the
        // admission's loaded stop reserve.
        loaded.Admission.JourneyBudget.AvailableLoadedEnergyJoules = 5001;
        loaded.Admission.CoreEnergyJoules = 100;
        loaded.ContinuingWait = true;
        Assert.Equal("remote_idle_loaded_stop_reserve_insufficient", ChargePolicy.Blocker(loaded, 60, 600));

        var env = Charge(10);
        // An environment blocker is returned as-is before the missing admission is examined; once
        // it is cleared, the missing admission is the capture blocker.
        env.EnvironmentBlocker = "x";
        env.Admission = null;
        Assert.Equal("x", ChargePolicy.Blocker(env, 60, 600));
        env.EnvironmentBlocker = null;
        Assert.Equal("voyager_landing_charge_capture_unproved", ChargePolicy.Blocker(env, 60, 600));

        // Passing 61 s against the 60 s window exhausts the original window.
        Assert.Equal("voyager_landing_charge_original_window_exhausted", ChargePolicy.Blocker(Charge(10), 61, 600));
        var unaccounted = Charge(10);
        // A last landing at 4990, after the 4940 stable tick, cannot be projected onto the
        // accounting.
        unaccounted.Admission.JourneyBudget.LastLandedGameTick = 4990;
        Assert.Equal("voyager_landing_charge_accounting_projection_unproved", ChargePolicy.Blocker(unaccounted, 60, 600));
    }

    /// <summary>
    /// Default-mode request carrying the legacy evidence JSON and its expected hash, computed by
    /// the policy itself.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest LegacyRequest(string json = "{}") => new()
    {
        RecoveryMode = "default", LegacyLocalMoveUnknownEvidenceJson = json,
        ExpectedLegacyLocalMoveUnknownEvidenceHash = Legacy.HashEvidence(json)
    };

    private static string Sha(string s) => Legacy.HashEvidence(s);

    /// <summary>
    /// Capture of a terminal move whose outcome is unknown, in session s1, with the write
    /// quarantine held by ActionA, the session at tick 5001 and the last owned save at 5000.
    /// </summary>
    private static LegacyLocalMoveUnknownCapture Capture() => new()
    {
        CaptureAttested = true, SourceProductSha = Legacy.LegacySourceSha, TicketSha256 = Sha("t"),
        JourneySha256 = Sha("j"), CheckpointSha256 = Sha("c"), JournalSha256 = Sha("l"),
        Action = new ActionResultSnapshot
        {
            ActionId = ActionA, IdempotencyKey = ActionB, ActionKind = "move", State = "outcome_unknown", Terminal = true,
            FailureKind = "voyager_local_native_tail_unproved", BeforeStateHash = Digest, SessionId = "s1", PlanetId = 7,
            StartedAtGameTick = 5000, CompletedAtGameTick = 5000
        },
        Session = new SessionState
        {
            GameLoaded = true, OwnedByNorretro = true, WriteHealth = "quarantined", WriteQuarantineActionId = ActionA, SessionId = "s1",
            SaveName = "save", GameVersion = "v", LocalPlanetId = 7, GameTick = 5001, LastOwnedSaveGameTick = 5000
        }
    };

    /// <summary>
    /// Binding matching the capture: same save, session, version and ActionA quarantine, ActionB as
    /// the successful flight, the same protected hashes, and a credential fingerprint combining the
    /// ticket hash twice under a fixed label.
    /// </summary>
    private static LegacyLocalMoveUnknownBinding Binding() => new()
    {
        OwnedSaveName = "save", SourceSessionId = "s1", NativeVersion = "v", QuarantineActionId = ActionA,
        SuccessfulFlightActionId = ActionB, JourneySha256 = Sha("j"), CheckpointSha256 = Sha("c"), JournalSha256 = Sha("l"),
        CredentialRawFingerprint = CanonicalStateHash.Combine("remote-active-credential-raw-v1", Sha("t"), Sha("t")), RemotePlanetId = 7
    };

    [Fact]
    public void S50_LegacyEvidenceBindsDefaultModeJsonByItsLowercaseHash()
    {
        // Pins the lowercase hex digest of "{}"; an empty string hashes to null, not to a digest.
        Assert.Equal("44136fa355b3678a1146ad16f7e8649e94fb4fc21fe77e8310c060f61caaff8a", Legacy.HashEvidence("{}"));
        Assert.Null(Legacy.ValidateRequest(LegacyRequest()));
        // A request with no legacy evidence in another mode passes, since the rule only binds
        // requests that carry the evidence.
        Assert.Null(Legacy.ValidateRequest(new PrepareOwnedWorldResumeRequest { RecoveryMode = "open_saved_primary" }));
        Assert.Null(Legacy.HashEvidence(""));

        var upper = LegacyRequest();
        // An uppercase copy of the same hash is refused, so the comparison is exact and
        // case-sensitive.
        upper.ExpectedLegacyLocalMoveUnknownEvidenceHash = upper.ExpectedLegacyLocalMoveUnknownEvidenceHash.ToUpperInvariant();
        Assert.Equal("Both legacy evidence inputs must bind the same immutable UTF-8 JSON of at most64KiB by its lowercase SHA256; paths are not accepted.",
            Legacy.ValidateRequest(upper));
        var mode = LegacyRequest();
        mode.RecoveryMode = "open_saved_primary";
        const string modeMessage = "Legacy local-Move-unknown evidence is default LastExit only and cannot borrow prior failed-resume witnesses or another recovery mode.";
        Assert.Equal(modeMessage, Legacy.ValidateRequest(mode));
        var witness = LegacyRequest();
        // Carrying a prior consumed token gives the same refusal as switching mode.
        witness.PriorConsumedResumeToken = "tok";
        Assert.Equal(modeMessage, Legacy.ValidateRequest(witness));
    }

    [Fact]
    public void S50_BlockerChecksProvenanceCaptureSessionAndProtectedHashesInOrder()
    {
        // The blocker takes the capture, the binding and the remote facts; the baseline trio
        // passes.
        Assert.Null(Legacy.Blocker(Capture(), Binding(), Remote()));
        var noPlanet = Binding();
        noPlanet.RemotePlanetId = null;
        // Without a remote planet id the native provenance is unproved, which is checked before
        // the capture.
        Assert.Equal("legacy_local_move_native_provenance_unproved", Legacy.Blocker(Capture(), noPlanet, Remote()));

        var resolved = Capture();
        // An action already resolved to failed is not an unknown-outcome capture.
        resolved.Action.State = "failed";
        Assert.Equal("legacy_local_move_caller_capture_unproved", Legacy.Blocker(resolved, Binding(), Remote()));
        var ahead = Capture();
        // Session tick 5002 does not match the remote source tick 5001.
        ahead.Session.GameTick = 5002;
        Assert.Equal("legacy_local_move_source_snapshot_mismatch", Legacy.Blocker(ahead, Binding(), Remote()));
        var ticket = Capture();
        // Changing a protected hash on either side, the ticket in the capture or the journal in
        // the binding, reports the snapshot as changed.
        ticket.TicketSha256 = Sha("u");
        Assert.Equal("legacy_local_move_protected_snapshot_changed", Legacy.Blocker(ticket, Binding(), Remote()));
        var journal = Binding();
        journal.JournalSha256 = Sha("m");
        Assert.Equal("legacy_local_move_protected_snapshot_changed", Legacy.Blocker(Capture(), journal, Remote()));
    }

    [Fact]
    public void S50_EchoMustCarryTheHashAndTheDisclosure()
    {
        // Prepared plan echoing the legacy path: provenance and attestation flags, the evidence
        // hash, the tick 5001 candidate, and a prompt containing the policy's disclosure.
        var p = new PreparedOwnedWorldResumePlan
        {
            Prepared = true, RecoveryMode = "default", LegacyLocalMoveUnknownProvenanceUsed = true,
            LegacyLocalMoveUnknownKindCallerAttested = true, LegacyLocalMoveUnknownEvidenceHash = Sha("{}"),
            ExactEmbeddedIdentityVerified = true, UserConfirmationRequired = true, RecoveryEvidenceVersion = 1,
            OriginalJourneyDeadlineUtc = T0.AddHours(2), PlanToken = "plan", CandidateGameTick = 5001, MinimumGameTick = 5001,
            ConfirmationDigest = Digest, ConfirmationPrompt = "Confirm. " + Legacy.Disclosure
        };
        Assert.True(Legacy.HasMatchingEcho(LegacyRequest(), p));
        // A prompt without the disclosure text fails the echo even though everything else matches.
        p.ConfirmationPrompt = "Confirm.";
        Assert.False(Legacy.HasMatchingEcho(LegacyRequest(), p));
    }
}
