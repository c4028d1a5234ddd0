/*
 * Pins the exact boundaries of the Voyager safety policies: local-action energy and tick budgets,
 * idle admission, resume and recovery gating, and return-only continuation and reload. Shared
 * factory helpers build one fully passing fact set per policy. Each test then changes a single
 * field and asserts the blocker code, first failed predicate or derived number that appears.
 * Values are set one unit apart, so off-by-one changes to a strict or inclusive comparison fail a
 * test. Failure evidence is also checked for its ordering contract: the first failing predicate is
 * named and later predicates report "not_reached".
 */
using System;
using System.Collections.Generic;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Tests;

public class SafetyVoyagerBudgetTests
{
    /// <summary>
    /// Fixed UTC instant used as the clock in every fact set, so deadlines, wall windows and
    /// captured timestamps compare deterministically instead of depending on the machine clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Baseline local-action budget that passes. It charges 1000 spent ticks plus 200 elapsed since
    /// the landing at 4800 (current tick 5000), 600 work ticks, a 3600-tick return reserve and a
    /// 13-tick tail. The total is 5413, well under the 10000 cap. Energy of 30000 J covers the
    /// 25300 J the policy requires.
    /// </summary>
    private static VoyagerLocalActionBudgetFacts Journey() => new()
    {
        ExactRemoteBinding = true, NativePlayerIdle = true, LastLandedGameTick = 4800, CurrentGameTick = 5000,
        SpentGameTicks = 1000, MaximumGameTicks = 10000, ReturnReserveGameTicks = 3600, WorkGameTicks = 600,
        TailGameTicks = 13, NowUtc = Now, JourneyDeadlineUtc = Now.AddHours(2), AvailableLoadedEnergyJoules = 30000,
        LockedReturnFloorJoules = 5000, WorkPowerUpperWatts = 2000, TailAndNextTickEnergyJoules = 300,
        NativeWarperCount = 3, OriginalExtraWarperReserve = 2
    };

    /// <summary>
    /// Recovery window ending two hours out, with 600 charge ticks and 60 wall seconds. The
    /// optional extra argument sets the additional tick grant that the resume and primary-recovery
    /// checks compare against.
    /// </summary>
    private static VoyagerRecoveryWindowProposal Proposal(long extra = 0, string scope = VoyagerRecoveryWindowProposal.TaskScope)
        => new(Now.AddHours(2), scope, 600, 60, extra);

    /// <summary>
    /// Resume facts with every provenance flag true and the source tick equal to the ticket minimum
    /// at 5000. The primary is at 4900 and the last landing at 4800. Callers pass a proposal only
    /// when a test needs new recovery authority.
    /// </summary>
    private static VoyagerRemoteResumeFacts Resume(VoyagerRecoveryWindowProposal? proposal = null) => new()
    {
        DefaultLastExit = true, ExactOwnedIdentityAndVersion = true, Peaceful = true, FullSourceAndPrimaryEvidence = true,
        ExactDurableJourneyAndCheckpoint = true, QuarantineMatchesOriginalAction = true, OriginalJournalCheckpointPresent = true,
        RemoteLandedOutbound = true, CheckpointFlightSucceededWithoutReload = true, SourceGameTick = 5000, PrimaryGameTick = 4900,
        TicketMinimumGameTick = 5000, LastAccountedGameTick = 4800, LastLandedGameTick = 4800, SpentGameTicks = 1000,
        MaximumGameTicks = 10000, ReturnReserveGameTicks = 3600, NowUtc = Now, OriginalIssuedAtUtc = Now.AddHours(-1),
        OriginalDeadlineUtc = Now.AddHours(2), RecoveryProposal = proposal
    };

    /// <summary>
    /// Remote-primary request whose mode, deadline, scope and charge caps match both Proposal() and
    /// PrimaryPlan(). Any difference from those values is what the validation and echo tests
    /// detect.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest PrimaryRequest() => new()
    {
        RecoveryMode = "authorize_remote_primary_recovery", RecoveryDeadlineUtc = Now.AddHours(2),
        RecoveryScope = "continue_original_finite_task", MaximumChargeGameTicks = 600, MaximumChargeWallSeconds = 60
    };

    /// <summary>
    /// Plan that restates PrimaryRequest() field for field, so HasMatchingEcho accepts it.
    /// CommitAllowedNow is left unset because setting it makes the echo fail.
    /// </summary>
    private static PreparedOwnedWorldResumePlan PrimaryPlan() => new()
    {
        Prepared = true, RecoveryMode = "authorize_remote_primary_recovery", RecoveryEvidenceVersion = 2,
        RemotePrimaryRecoveryAuthorizationUsed = true, EffectiveRecoveryDeadlineUtc = Now.AddHours(2),
        RecoveryScope = "continue_original_finite_task", OriginalJourneyDeadlineUtc = Now.AddHours(2),
        SourceGameVersion = "1.0", TargetGameVersion = "1.0", MaximumChargeGameTicks = 600, MaximumChargeWallSeconds = 60,
        NativeChargeFeasibilityRequiresFreshCapture = true, DiscardedUnstoredProgressGameTicks = 0,
        ConservedObservedProgressDebitGameTicks = 0, CandidateGameTick = 5000, MinimumGameTick = 5000,
        ExactEmbeddedIdentityVerified = true, UserConfirmationRequired = true,
        ConfirmationDigest = CanonicalStateHash.Combine("test-confirmation", 5000L)
    };

    /// <summary>
    /// Walk reserve built through the real policy rather than a literal. Every mecha background
    /// cost is zeroed, so only the walk speed and the 120 W native allowance feed the reserve that
    /// idle admission funds.
    /// </summary>
    private static VoyagerLocalWalkReserve WalkReserve() => VoyagerLocalWalkReservePolicy.Evaluate(new VoyagerLocalWalkFacts
    {
        ModeTransitionsExcluded = true, WalkSpeed = 6, WalkPowerWatts = 0, MiningPowerWatts = 0, OtherWorkPowerWatts = 0,
        ReactorConsumptionRatio = 1, RtsSpeed = 0, ManualSpeed = 0, SoftLandingRecover = 0, AdditionalNativePowerUpperWatts = 120,
        IndependentMechaCosts = new NativeMechaBackgroundCostFacts
        {
            EnergyShieldCapacity = 0, EnergyShieldRechargeEnabled = false, LaserActive = false, AmmoItemId = 0, AmmoSelectSlot = 0,
            AmmoStorageEmptyAndUnfiltered = true, AmmoRateOfFire = 0, AmmoEnergyCost = 0, GroundFleetCount = 0, SpaceFleetCount = 0
        }
    });

    /// <summary>
    /// The null-forgiving operator lets a test omit the return-only budget. Idle admission then
    /// falls back to checking the journey budget.
    /// </summary>
    private static VoyagerRemoteIdleAdmissionFacts Admission(VoyagerLocalActionBudgetFacts journey, double core = 100,
        VoyagerReturnOnlyIdleBudgetFacts? returnOnly = null)
        => new() { MovementReserve = WalkReserve(), CoreEnergyJoules = core, JourneyBudget = journey, ReturnOnlyBudget = returnOnly! };

    /// <summary>
    /// Return-only resume request at the saved tick 5000. The scope defaults to the policy's own
    /// constant, so passing any other scope must fail validation.
    /// </summary>
    private static PrepareOwnedWorldResumeRequest ReturnRequest(string scope = VoyagerReturnOnlyContinuationPolicy.Scope) => new()
    {
        RecoveryMode = "resume_return_only_task", ResumeToken = "tok", RecoveryScope = scope, ExpectedRecoveryGameTick = 5000
    };

    /// <summary>
    /// Return-only plan whose preview reports 6000 remaining ticks and a one-hour deadline,
    /// matching Continuation(). It prohibits new charging, and EchoFailure accepts it against
    /// ReturnRequest().
    /// </summary>
    private static PreparedOwnedWorldResumePlan ReturnPlan() => new()
    {
        Prepared = true, RecoveryMode = "resume_return_only_task", RecoveryEvidenceVersion = 1, PlanToken = "plan",
        CandidateGameTick = 5000, MinimumGameTick = 5000, OriginalJourneyDeadlineUtc = Now.AddHours(1),
        RecoveryScope = VoyagerReturnOnlyContinuationPolicy.Scope, NewChargingProhibited = true, SourceGameVersion = "1.0",
        TargetGameVersion = "1.0", ExactEmbeddedIdentityVerified = true, UserConfirmationRequired = true,
        ConfirmationDigest = CanonicalStateHash.Combine("test-confirmation", 5000L), EffectiveRecoveryDeadlineUtc = Now.AddHours(1),
        ReturnOnlyContinuation = new ReturnOnlyContinuationPreview
        {
            OriginalTaskId = "task", SourceGameTick = 5000, OriginalMaximumGameTicks = 10000, RemainingGameTicks = 6000,
            OriginalDeadlineUtc = Now.AddHours(1), EffectiveDeadlineUtc = Now.AddHours(1)
        }
    };

    /// <summary>
    /// Continuation facts where the source tick equals the credential minimum (5000). The task
    /// started at 1000 with a 10000-tick cap, so 1000 + 10000 - 5000 = 6000 ticks remain.
    /// </summary>
    private static VoyagerReturnOnlyContinuationFacts Continuation() => new()
    {
        ExactOwnedNative = true, ExactTaskCredentialSession = true, OriginalCheckpointWitness = true, JournalBound = true,
        NoPendingRecovery = true, RemoteReturnPhase = true, CompleteSourceFiles = true, SourceGameTick = 5000,
        PrimaryGameTick = 4900, CredentialMinimumGameTick = 5000, TaskStartedAtGameTick = 1000, OriginalMaximumGameTicks = 10000,
        OriginalReturnLimitGameTicks = 5000, OriginalDeadlineUtc = Now.AddHours(1), NowUtc = Now
    };

    /// <summary>
    /// Return-only task starting at tick 1000 with a ten-minute deadline. The cap parameter is
    /// lowered to 5400 in several tests to make the time checks fail.
    /// </summary>
    private static VoyagerReturnOnlyIdleBudgetFacts ReturnTask(long cap = 10000)
        => new() { ExactTaskBinding = true, StartedAtGameTick = 1000, MaximumGameTicks = cap, DeadlineUtc = Now.AddMinutes(10) };

    /// <summary>
    /// Return journey at tick 4000 with a 7200-tick reserve and a 1000 J locked floor. The default
    /// 1016 J of loaded energy is the smallest value the reserve check accepts.
    /// </summary>
    private static VoyagerLocalActionBudgetFacts ReturnJourney(double loaded = 1016) => new()
    {
        CurrentGameTick = 4000, ReturnReserveGameTicks = 7200, NowUtc = Now, ExactRemoteBinding = true, NativePlayerIdle = true,
        NativeWarperCount = 1, OriginalExtraWarperReserve = 0, LockedReturnFloorJoules = 1000, WorkPowerUpperWatts = 600,
        TailAndNextTickEnergyJoules = 5, AvailableLoadedEnergyJoules = loaded
    };

    /// <summary>
    /// Checkpoint reload request that accepts progress loss, with a 10000-tick cap and a ten-minute
    /// deadline. HasMatchingEcho compares these exact strings case-sensitively.
    /// </summary>
    private static VoyagerReturnOnlyRecoveryRequest RecoveryRequest() => new()
    {
        AcceptUnstoredProgressLoss = true, ExpectedJourneyId = "0f8fad5b-d9cb-469f-a165-70867728950e", ExpectedFlightActionId = "f",
        ExpectedCheckpointId = "c", ExpectedCheckpointGameTick = 5000, ExpectedCheckpointFileFingerprint = "fp",
        MaximumGameTicks = 10000, DeadlineUtc = Now.AddMinutes(10)
    };

    [Fact]
    public void S51_LocalActionNeedsEnergyStrictlyAboveFloorWorkAndTail()
    {
        // 25300 J matches the 5000 J return floor plus 2000 W over the 10 s that 600 ticks take,
        // plus the 300 J tail. WorkDeadlineUtc returning Now + 10 s for 600 ticks confirms the 60
        // ticks per second.
        var proved = VoyagerLocalActionBudgetPolicy.Evaluate(Journey());
        Assert.True(proved.Proved);
        Assert.Null(proved.BlockerCode);
        Assert.Equal(25300d, proved.RequiredLoadedEnergyJoules);
        Assert.Equal(Now.AddSeconds(10), VoyagerLocalActionBudgetPolicy.WorkDeadlineUtc(Now, Now.AddHours(2), 600, 3600, 13));

        // With an extra reserve of 2, three warpers pass but two are blocked. The native count
        // must exceed the reserve, not merely equal it.
        var f = Journey();
        f.NativeWarperCount = 2;
        Assert.Equal("remote_local_original_warper_reserve_missing", VoyagerLocalActionBudgetPolicy.Evaluate(f).BlockerCode);
        // Loaded energy exactly equal to the required 25300 J is rejected. The requirement is
        // strictly above, and the failed result still reports the required amount.
        f = Journey();
        f.AvailableLoadedEnergyJoules = 25300;
        var floor = VoyagerLocalActionBudgetPolicy.Evaluate(f);
        Assert.False(floor.Proved);
        Assert.Equal("remote_local_original_return_floor_insufficient", floor.BlockerCode);
        Assert.Equal(25300d, floor.RequiredLoadedEnergyJoules);
        Assert.Throws<ArgumentNullException>(() => VoyagerLocalActionBudgetPolicy.Evaluate(null!));
    }

    [Fact]
    public void S51_ElapsedTicksCountFromTheAccountingAnchor()
    {
        // 1000 spent + 200 elapsed + 600 work + 3600 reserve + 13 tail = 5413. The sum may equal
        // the cap, and one tick less fails on return time.
        var f = Journey();
        f.MaximumGameTicks = 5413;
        Assert.True(VoyagerLocalActionBudgetPolicy.Evaluate(f).Proved);
        f.MaximumGameTicks = 5412;
        Assert.Equal("remote_local_original_return_time_insufficient", VoyagerLocalActionBudgetPolicy.Evaluate(f).BlockerCode);

        // A saved-landing anchor replaces the missing live landing tick only when its source
        // binding is proved. From 4900, elapsed drops to 100, so the cap boundary moves down to
        // 5313.
        f = Journey();
        f.LastLandedGameTick = null;
        f.SavedLandingAccountingAnchorGameTick = 4900;
        f.SavedLandingSourceBindingProved = true;
        Assert.Equal(4900, VoyagerLocalActionBudgetPolicy.AccountingAnchorGameTick(f));
        f.MaximumGameTicks = 5313;
        Assert.True(VoyagerLocalActionBudgetPolicy.Evaluate(f).Proved);
        // Having both a live landing tick and a saved anchor makes the anchor ambiguous.
        // AccountingAnchorGameTick yields null, and Evaluate reports invalid bounds rather than
        // picking one.
        f.LastLandedGameTick = 4800;
        Assert.Null(VoyagerLocalActionBudgetPolicy.AccountingAnchorGameTick(f));
        Assert.Equal("remote_local_bounds_invalid", VoyagerLocalActionBudgetPolicy.Evaluate(f).BlockerCode);
        f.SavedLandingSourceBindingProved = false;
        Assert.Null(VoyagerLocalActionBudgetPolicy.AccountingAnchorGameTick(f));
    }

    [Fact]
    public void S51_WindowsAndIdentityAreStrict()
    {
        // The deadline is 70 s away and the 3600-tick reserve holds back 60 s, leaving 10 s. That
        // is shorter than the 120 s that 7200 work ticks would take, so the earlier limit wins.
        Assert.Equal(Now.AddSeconds(10), VoyagerLocalActionBudgetPolicy.WorkDeadlineUtc(Now, Now.AddSeconds(70), 7200, 3600));
        // After the 60 s reserve, a deadline exactly 60 s away leaves no work time, so no deadline
        // is returned. A reserve of 3599 ticks also returns none.
        Assert.Null(VoyagerLocalActionBudgetPolicy.WorkDeadlineUtc(Now, Now.AddSeconds(60), 600, 3600));
        Assert.Null(VoyagerLocalActionBudgetPolicy.WorkDeadlineUtc(Now, Now.AddHours(2), 600, 3599));

        // The tick must stay strictly below the limit and the clock strictly before the deadline.
        // A default start time also closes the window.
        Assert.True(VoyagerLocalActionBudgetPolicy.LocalWindowStillOpen(0, 99, 100, Now, Now, Now.AddSeconds(1)));
        Assert.False(VoyagerLocalActionBudgetPolicy.LocalWindowStillOpen(0, 100, 100, Now, Now, Now.AddSeconds(1)));
        Assert.False(VoyagerLocalActionBudgetPolicy.LocalWindowStillOpen(0, 99, 100, Now, Now, Now));
        Assert.False(VoyagerLocalActionBudgetPolicy.LocalWindowStillOpen(0, 99, 100, default, Now, Now.AddSeconds(1)));

        // Identity matching is case-sensitive: "Owned" does not match "owned". The boolean flag
        // must be true for the match to hold.
        Assert.True(VoyagerLocalActionBudgetPolicy.MatchesOwnedJourneyIdentity("owned", "1.0", true, "owned", "owned", "1.0"));
        Assert.False(VoyagerLocalActionBudgetPolicy.MatchesOwnedJourneyIdentity("owned", "1.0", true, "owned", "Owned", "1.0"));
        Assert.False(VoyagerLocalActionBudgetPolicy.MatchesOwnedJourneyIdentity("owned", "1.0", false, "owned", "owned", "1.0"));
    }

    [Fact]
    public void S52_RestNeedsWalkingSlowAndExactlyZeroRtsDrift()
    {
        // A speed of 0.05 counts as at rest and 0.2 does not. The third argument is a speed
        // threshold, and the last positions tolerate no drift.
        Assert.True(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, true, 0.05, 0, 0, 0, 0, 0, 0));
        Assert.False(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, true, 0.2, 0, 0, 0, 0, 0, 0));

        // A float-rounded 0.1 widened to double is slightly above 0.1 and still passes. Tiny
        // values of 1e-10 and -1e-5 are tolerated in the middle positions.
        Assert.True(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, true, (double)0.1f, 1e-10, 1e-10, 1e-10, -1e-5, 0, 0));
        // Even 1e-20 in the sixth position breaks rest, which is the exact-zero drift rule. A
        // negative 1e-20 in the fourth position also fails, although a positive 1e-10 there
        // passed.
        Assert.False(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, true, 0.05, 0, 0, 0, 0, 1e-20, 0));
        Assert.False(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, true, 0.05, -1e-20, 0, 0, 0, 0, 0));
        Assert.False(VoyagerNativeIdleHandoffPolicy.PhysicallyAtRest(true, false, 0.05, 0, 0, 0, 0, 0, 0));
    }

    [Fact]
    public void S53_ProgressPastTheSourceIsNeverRefunded()
    {
        // 250 = 100 + (650 - 500): within the same journey with both flags set, the progress from
        // tick 500 to 650 is added to 100. A missing source tick gives null.
        Assert.Equal(250, VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", "j1", true, true, 120, 100, 500, 650));
        Assert.Null(VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", "j1", true, true, 120, 100, 500, null));

        // When the flag is false or the journey ids differ, the first spent value of 120 is kept
        // unchanged. A blank id or negative spent value gives null instead of a guess.
        Assert.Equal(120, VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", "j1", false, true, 120, 100, 500, 650));
        Assert.Equal(120, VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", "j2", true, true, 120, 100, 500, 650));
        Assert.Null(VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", " ", true, true, 120, 100, 500, 650));
        Assert.Null(VoyagerRecoveryAccountingScopePolicy.ConservedSpent("j1", "j1", false, true, -1, 100, 500, 650));
        // The remote-primary variant keeps 300 because it already exceeds 100 + 150. It keeps 100
        // when the tick 700 lies past 650. It returns null when 50 falls below the second value of
        // 100.
        Assert.Equal(300, VoyagerRemotePrimaryRecoveryPolicy.ConservedSpent(300, 100, 500, 650));
        Assert.Equal(100, VoyagerRemotePrimaryRecoveryPolicy.ConservedSpent(100, 100, 700, 650));
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.ConservedSpent(50, 100, 500, 650));
    }

    [Fact]
    public void S54_FiniteWindowAndChargeTickAreFunded()
    {
        // The effective cap is the base plus the proposal's extra ticks: 216000 + 3600 = 219600. A
        // zero base yields null rather than only the grant.
        Assert.Equal(219600, VoyagerRecoveryWindowPolicy.EffectiveMaximumGameTicks(216000, Proposal(3600)));
        Assert.Null(VoyagerRecoveryWindowPolicy.ProposalBlocker(Proposal(), Now, Now.AddHours(-1), Now.AddHours(2), 3600));
        Assert.Null(VoyagerRecoveryWindowPolicy.ChargeBlocker(100, 1000, 10000, 5000, 2, 500, 1000, 500, 10000, 3600, 0, 600, 0, 60, Now, Now.AddHours(2)));

        Assert.Equal("remote_resume_recovery_window_invalid",
            VoyagerRecoveryWindowPolicy.ProposalBlocker(Proposal(scope: "x"), Now, Now.AddHours(-1), Now.AddHours(2), 3600));
        Assert.Null(VoyagerRecoveryWindowPolicy.EffectiveMaximumGameTicks(0, Proposal()));
    }

    [Fact]
    public void S54_ChargeChecksRunInOrderAndKeepTheOriginalReserve()
    {
        // Each charge call changes one argument from the passing baseline. A zero fifth argument
        // fails the goal/cost check, and a first argument of 3 fails the current and failure tick
        // check.
        Assert.Equal("remote_resume_charge_goal_or_cost_unproved",
            VoyagerRecoveryWindowPolicy.ChargeBlocker(100, 1000, 10000, 5000, 0, 500, 1000, 500, 10000, 3600, 0, 600, 0, 60, Now, Now.AddHours(2)));
        Assert.Equal("remote_resume_charge_current_and_failure_tick_unfunded",
            VoyagerRecoveryWindowPolicy.ChargeBlocker(3, 1000, 10000, 5000, 2, 500, 1000, 500, 10000, 3600, 0, 600, 0, 60, Now, Now.AddHours(2)));
        // The ninth argument at 5102 passes and at 5101 exhausts the finite budget. The evidence
        // names the tick reserve as the first failure and marks the later wall-reserve predicate
        // not_reached.
        Assert.Null(VoyagerRecoveryWindowPolicy.ChargeBlocker(100, 1000, 10000, 5000, 2, 500, 1000, 500, 5102, 3600, 0, 600, 0, 60, Now, Now.AddHours(2)));
        var e = new NativeResumeDecisionEvidence("charge", 5000, Now, true);
        Assert.Equal("remote_resume_charge_finite_budget_exhausted",
            VoyagerRecoveryWindowPolicy.ChargeBlocker(100, 1000, 10000, 5000, 2, 500, 1000, 500, 5101, 3600, 0, 600, 0, 60, Now, Now.AddHours(2), e));
        var failure = e.Failure("x");
        Assert.Equal("charge_original_tick_reserve", failure.FirstFailedPredicate);
        Assert.Equal("not_reached", failure.Predicates["charge_original_wall_reserve"]);
        // Setting the eleventh argument to 600 also exhausts the budget, with the ninth argument
        // back at 10000.
        Assert.Equal("remote_resume_charge_finite_budget_exhausted",
            VoyagerRecoveryWindowPolicy.ChargeBlocker(100, 1000, 10000, 5000, 2, 500, 1000, 500, 10000, 3600, 600, 600, 0, 60, Now, Now.AddHours(2)));

        // With a 60-second charge wall cap, a deadline 61 s away is invalid and 62 s is accepted.
        // A deadline 25 hours out is also invalid, so the window has an upper bound.
        Assert.Equal("remote_resume_recovery_window_invalid",
            VoyagerRecoveryWindowPolicy.ProposalBlocker(new VoyagerRecoveryWindowProposal(Now.AddSeconds(61), VoyagerRecoveryWindowProposal.TaskScope, 600, 60), Now, Now.AddHours(-1), Now.AddHours(2), 3600));
        Assert.Null(VoyagerRecoveryWindowPolicy.ProposalBlocker(new VoyagerRecoveryWindowProposal(Now.AddSeconds(62), VoyagerRecoveryWindowProposal.TaskScope, 600, 60), Now, Now.AddHours(-1), Now.AddHours(2), 3600));
        Assert.Equal("remote_resume_recovery_window_invalid",
            VoyagerRecoveryWindowPolicy.ProposalBlocker(new VoyagerRecoveryWindowProposal(Now.AddHours(25), VoyagerRecoveryWindowProposal.TaskScope, 600, 60), Now, Now.AddHours(-1), Now.AddHours(2), 3600));

        // With one work tick, charging that starts at Now + 2 s still fits the original budget and
        // Now + 3 s does not. Missing facts and a warper count not above the reserve are reported
        // separately.
        var f = Journey();
        f.WorkGameTicks = 1;
        Assert.Null(VoyagerRecoveryWindowPolicy.ChargeBudgetBlocker(f, Now.AddSeconds(2), f.JourneyDeadlineUtc));
        Assert.Equal("remote_resume_charge_original_budget_unproved", VoyagerRecoveryWindowPolicy.ChargeBudgetBlocker(f, Now.AddSeconds(3), f.JourneyDeadlineUtc));
        Assert.Equal("remote_resume_charge_original_budget_unproved", VoyagerRecoveryWindowPolicy.ChargeBudgetBlocker(null, Now, f.JourneyDeadlineUtc));
        f.NativeWarperCount = 2;
        Assert.Equal("remote_resume_charge_original_warper_reserve_insufficient", VoyagerRecoveryWindowPolicy.ChargeBudgetBlocker(f, Now, f.JourneyDeadlineUtc));
    }

    [Fact]
    public void S55_IdleAdmissionFundsA13TickStopThenTheJourneyBudget()
    {
        // Successful admission carries neither a blocker code nor failure evidence. Callers can
        // test Proved alone.
        var proved = VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(Journey()));
        Assert.True(proved.Proved);
        Assert.Null(proved.BlockerCode);
        Assert.Null(proved.FailureEvidence);

        // Core energy of 20 fails the 13-tick stop reserve that 100 funds. The evidence records
        // the observed stage, tick and time, names core_stop_funded as the first failure, and
        // marks the journey budget not_reached.
        var blocked = VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(Journey(), core: 20), "idle_capture");
        Assert.False(blocked.Proved);
        Assert.Equal("remote_idle_core_stop_reserve_insufficient", blocked.BlockerCode);
        Assert.Equal("idle_capture", blocked.CaptureStage);
        var evidence = blocked.FailureEvidence;
        Assert.Equal(("native_idle_admission", "observed", 5000L, Now), (evidence.Stage, evidence.FactsState, evidence.CapturedAtGameTick, evidence.CapturedAtUtc));
        Assert.Equal("core_stop_funded", evidence.FirstFailedPredicate);
        Assert.Equal("not_reached", evidence.Predicates["original_journey_budget"]);
        Assert.Throws<ArgumentNullException>(() => VoyagerRemoteIdleAdmissionPolicy.Evaluate(null!));
    }

    [Fact]
    public void S55_NativeBlockerFirstAndJourneyBudgetLast()
    {
        // A native blocker code is returned as-is before any energy or tick check runs, even when
        // every other fact is unset.
        Assert.Equal("x", VoyagerRemoteIdleAdmissionPolicy.Evaluate(new VoyagerRemoteIdleAdmissionFacts { NativeBlockerCode = "x" }).BlockerCode);
        var f = Journey();
        // At 25300 J the stop reserves pass and only the journey floor fails. At 5025 J the loaded
        // stop reserve fails first, so the stop reserve is checked before the journey budget.
        f.AvailableLoadedEnergyJoules = 25300;
        Assert.Equal("remote_local_original_return_floor_insufficient", VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(f)).BlockerCode);
        f.AvailableLoadedEnergyJoules = 5025;
        Assert.Equal("remote_idle_loaded_stop_reserve_insufficient", VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(f)).BlockerCode);
        f = Journey();
        // A deadline 61 s away fails the idle return wall reserve before the journey budget is
        // consulted.
        f.JourneyDeadlineUtc = Now.AddSeconds(61);
        Assert.Equal("remote_idle_return_wall_reserve_insufficient", VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(f)).BlockerCode);
        // 130 = 100 + (80 - 50) projects the elapsed ticks onto spent. The true flag keeps 100
        // unchanged, and a negative spent value yields null.
        Assert.Equal(130, VoyagerRemoteIdleAdmissionPolicy.ProjectSpentGameTicks(100, 50, 80, false));
        Assert.Equal(100, VoyagerRemoteIdleAdmissionPolicy.ProjectSpentGameTicks(100, 50, 80, true));
        Assert.Null(VoyagerRemoteIdleAdmissionPolicy.ProjectSpentGameTicks(-1, 50, 80, false));
    }

    [Fact]
    public void S55_ReturnOnlyBudgetReplacesTheJourneyBudgetAndNeedsStrictIdle()
    {
        // A journey cap of 1 tick would fail on its own. Admission still passes because a supplied
        // return-only budget replaces the journey budget.
        var f = Journey();
        f.MaximumGameTicks = 1;
        Assert.True(VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(f, returnOnly: ReturnTask())).Proved);

        // With a return-only budget, native idle is strict. The core stop check already passed and
        // is recorded as "true" in the evidence, while native_idle is the first failure.
        f.NativePlayerIdle = false;
        var blocked = VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(f, returnOnly: ReturnTask()));
        Assert.Equal("return_only_idle_native_reserve_unproved", blocked.BlockerCode);
        Assert.Equal("return_only_native_idle", blocked.FailureEvidence.Stage);
        Assert.Equal("native_idle", blocked.FailureEvidence.FirstFailedPredicate);
        Assert.Equal("true", blocked.FailureEvidence.Predicates["core_stop_funded"]);
        Assert.Equal("return_only_idle_time_unproved",
            VoyagerRemoteIdleAdmissionPolicy.Evaluate(Admission(Journey(), returnOnly: ReturnTask(5400))).BlockerCode);
    }

    [Fact]
    public void S56_PrimaryRecoveryNeedsANewFiniteWindow()
    {
        // The baseline request validates. Its blocker returns null when the primary tick passed in
        // matches 5000 and a proposal supplies the new window.
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.ValidateRequest(PrimaryRequest()));
        var e = new NativeResumeDecisionEvidence("remote_primary", 5000, Now, true);
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(Proposal()), 5000, e));

        var r = PrimaryRequest();
        // A zero charge tick cap produces the human-readable rejection. RequestFailure maps it to
        // INVALID_REQUEST, naming request_charge_tick_minimum, and Blocker reports
        // remote_primary_request_invalid.
        r.MaximumChargeGameTicks = 0;
        Assert.Equal("Remote-primary recovery requires a new explicit finite window and charge caps, followed by separate commit confirmation. It accepts no prior-action outcome claim or replay witness.",
            VoyagerRemotePrimaryRecoveryPolicy.ValidateRequest(r));
        var failure = VoyagerRemotePrimaryRecoveryPolicy.RequestFailure(r, Now);
        Assert.Equal(("INVALID_REQUEST", "request_charge_tick_minimum"), (failure.Code, failure.FirstFailedPredicate));
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.RequestFailure(PrimaryRequest(), Now));
        Assert.Equal("remote_primary_request_invalid",
            VoyagerRemotePrimaryRecoveryPolicy.Blocker(r, Resume(Proposal()), 5000, new NativeResumeDecisionEvidence("p", null, Now, true)));
    }

    [Fact]
    public void S56_LossTicksAndObservedProgressAreExact()
    {
        // Accepting loss needs an expected tick strictly below the minimum (940 < 1000). Without
        // loss, the two ticks must be equal.
        var r = PrimaryRequest();
        r.AcceptUnstoredProgressLoss = true;
        r.MinimumRecoveryGameTick = 1000;
        r.ExpectedRecoveryGameTick = 940;
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.ValidateRequest(r));
        r.ExpectedRecoveryGameTick = 1000;
        Assert.Equal("Exact known progress floor and exact approved primary tick are required for progress loss.", VoyagerRemotePrimaryRecoveryPolicy.ValidateRequest(r));
        r.AcceptUnstoredProgressLoss = false;
        r.ExpectedRecoveryGameTick = 940;
        Assert.Equal("A no-loss current-boundary disclosure requires equal nonnegative exact minimum and candidate ticks.", VoyagerRemotePrimaryRecoveryPolicy.ValidateRequest(r));

        NativeResumeDecisionEvidence E() => new("remote_primary", 5000, Now, true);
        // Passing 5100 instead of the exact 5000 fails. A resume without a proposal lacks new
        // authority, and a proposal granting 60 extra ticks disagrees with the request.
        Assert.Equal("remote_primary_exact_primary_required", VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(Proposal()), 5100, E()));
        Assert.Equal("remote_primary_new_authority_required", VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(), 5000, E()));
        Assert.Equal("remote_primary_additional_tick_authority_mismatch", VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(Proposal(60)), 5000, E()));
        // The optional last argument is accepted at 10186 and fails the original return-time check
        // at 10187.
        Assert.Null(VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(Proposal()), 5000, E(), 10186));
        Assert.Equal("remote_resume_original_return_time_insufficient",
            VoyagerRemotePrimaryRecoveryPolicy.Blocker(PrimaryRequest(), Resume(Proposal()), 5000, E(), 10187));
    }

    [Fact]
    public void S56_EchoMustRestateTheRequest()
    {
        // Changing one echoed cap by a single tick, or advertising that commit is allowed now,
        // breaks the echo.
        Assert.True(VoyagerRemotePrimaryRecoveryPolicy.HasMatchingEcho(PrimaryRequest(), PrimaryPlan()));
        var p = PrimaryPlan();
        p.MaximumChargeGameTicks = 601;
        Assert.False(VoyagerRemotePrimaryRecoveryPolicy.HasMatchingEcho(PrimaryRequest(), p));
        p = PrimaryPlan();
        p.CommitAllowedNow = true;
        Assert.False(VoyagerRemotePrimaryRecoveryPolicy.HasMatchingEcho(PrimaryRequest(), p));
    }

    [Fact]
    public void S57_ResumeStartsFromTheFixedLastExitWithinBudget()
    {
        // The baseline resume passes, and leaving the default last exit is the first blocker
        // checked here.
        Assert.Null(VoyagerRemoteResumePolicy.Blocker(Resume()));
        var f = Resume();
        f.DefaultLastExit = false;
        Assert.Equal("remote_resume_fixed_last_exit_required", VoyagerRemoteResumePolicy.Blocker(f));
        Assert.Throws<ArgumentNullException>(() => VoyagerRemoteResumePolicy.Blocker(null!));
    }

    [Fact]
    public void S57_NoRollbackAndTheTickAndWallReserveHold()
    {
        // A source tick of 4890 above a ticket minimum of 4800 counts as newer progress and is
        // refused. A missing last landing tick is refused the same way.
        var f = Resume();
        f.SourceGameTick = 4890;
        f.TicketMinimumGameTick = 4800;
        Assert.Equal("remote_resume_newer_progress_rollback_forbidden", VoyagerRemoteResumePolicy.Blocker(f));
        f = Resume();
        f.LastLandedGameTick = null;
        Assert.Equal("remote_resume_newer_progress_rollback_forbidden", VoyagerRemoteResumePolicy.Blocker(f));

        // With the elapsed 200 ticks and the 3600 reserve, a cap of 4814 passes and 4813 fails.
        // One extra tick from a proposal restores the margin.
        f = Resume();
        f.MaximumGameTicks = 4814;
        Assert.Null(VoyagerRemoteResumePolicy.Blocker(f));
        f.MaximumGameTicks = 4813;
        Assert.Equal("remote_resume_original_return_time_insufficient", VoyagerRemoteResumePolicy.Blocker(f));
        f.RecoveryProposal = Proposal(1);
        Assert.Null(VoyagerRemoteResumePolicy.Blocker(f));

        // An original deadline 60 s away leaves no wall reserve. A valid proposal replaces it, but
        // a proposal with an unknown scope is itself rejected.
        f = Resume();
        f.OriginalDeadlineUtc = Now.AddSeconds(60);
        Assert.Equal("remote_resume_original_return_time_insufficient", VoyagerRemoteResumePolicy.Blocker(f));
        f.RecoveryProposal = Proposal();
        Assert.Null(VoyagerRemoteResumePolicy.Blocker(f));
        f.RecoveryProposal = Proposal(scope: "x");
        Assert.Equal("remote_resume_recovery_window_invalid", VoyagerRemoteResumePolicy.Blocker(f));
    }

    [Fact]
    public void S58_ReturnOnlyContinuationStartsExactlyAtTheSavedBoundary()
    {
        Assert.Null(VoyagerReturnOnlyContinuationPolicy.ValidateRequest(ReturnRequest()));
        // Starting exactly at the saved boundary keeps the original one-hour deadline, so no new
        // wall authority is needed.
        var d = VoyagerReturnOnlyContinuationPolicy.Evaluate(Continuation());
        Assert.True(d.SourceEligible);
        Assert.Equal(6000, d.RemainingGameTicks);
        Assert.Equal(Now.AddHours(1), d.EffectiveDeadlineUtc);
        Assert.False(d.RequiresNewWallAuthority);
        Assert.Null(d.FirstFailure);

        // One tick past the credential minimum makes the source ineligible, though the remaining
        // count of 5999 is still computed. The evidence keeps the observed time and leaves the
        // tick null.
        var f = Continuation();
        f.SourceGameTick = 5001;
        d = VoyagerReturnOnlyContinuationPolicy.Evaluate(f);
        Assert.False(d.SourceEligible);
        Assert.Equal(5999, d.RemainingGameTicks);
        var x = d.FirstFailure;
        Assert.Equal(("return_only_continuation_exact_saved_boundary_required", "source_equals_credential_minimum"), (x.Code, x.FirstFailedPredicate));
        Assert.Equal(("return_only_continuation_source", "observed", (long?)null, (DateTimeOffset?)Now), (x.Stage, x.FactsState, x.CapturedAtGameTick, x.CapturedAtUtc));

        // Using the primary-recovery scope for a return-only request is rejected. The failure
        // names return_only_scope and carries no capture time.
        Assert.Equal("Return-only continuation requires the current credential, exact saved tick and return-only scope; confirmation belongs to commit. Tick grants, charging, rollback and prior-action outcome claims are unavailable.",
            VoyagerReturnOnlyContinuationPolicy.ValidateRequest(ReturnRequest("continue_original_finite_task")));
        var failure = VoyagerReturnOnlyContinuationPolicy.RequestFailure(ReturnRequest("continue_original_finite_task"));
        Assert.Equal(("return_only_continuation_request_invalid", "return_only_scope", "observed"), (failure.Code, failure.FirstFailedPredicate, failure.FactsState));
        Assert.Null(failure.CapturedAtUtc);
    }

    [Fact]
    public void S58_FlightTicksWallWindowAndProvenanceGateTheSource()
    {
        // 1000 + 9401 - 5000 = 5401 remaining is enough and 5400 is not. At a cap of 5400, the
        // original task cap itself fails first.
        var f = Continuation();
        f.OriginalMaximumGameTicks = 9401;
        Assert.Equal(5401, VoyagerReturnOnlyContinuationPolicy.Evaluate(f).RemainingGameTicks);
        Assert.True(VoyagerReturnOnlyContinuationPolicy.Evaluate(f).SourceEligible);
        f.OriginalMaximumGameTicks = 9400;
        var x = VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure;
        Assert.Equal(("return_only_continuation_ticks_exhausted", "remaining_return_ticks"), (x.Code, x.FirstFailedPredicate));
        f.OriginalMaximumGameTicks = 5400;
        Assert.Equal("original_task_cap", VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure.FirstFailedPredicate);

        // A null provenance flag is reported as "unknown" rather than false, and it still blocks.
        f = Continuation();
        f.NoPendingRecovery = null;
        x = VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure;
        Assert.Equal(("return_only_continuation_provenance_unproved", "unknown"), (x.Code, x.Predicates["no_pending_recovery"]));

        // A credential minimum below the source is accepted only when a proved preserved boundary
        // equals the source tick.
        f = Continuation();
        f.CredentialMinimumGameTick = 4900;
        f.PreservedBoundaryGameTick = 5000;
        f.PreservedBoundaryProved = true;
        Assert.True(VoyagerReturnOnlyContinuationPolicy.Evaluate(f).SourceEligible);
        f.PreservedBoundaryProved = false;
        Assert.Equal("return_only_preserved_boundary_unproved", VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure.Code);

        // A proposed deadline beyond the original one-hour deadline is invalid. Thirty minutes is
        // accepted but needs new wall authority. An original deadline only 100 s away leaves no
        // usable window.
        f = Continuation();
        f.ProposedWallDeadlineUtc = Now.AddHours(2);
        Assert.Equal("return_only_continuation_wall_window_invalid", VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure.Code);
        f.ProposedWallDeadlineUtc = Now.AddMinutes(30);
        var d = VoyagerReturnOnlyContinuationPolicy.Evaluate(f);
        Assert.Equal((true, true, (DateTimeOffset?)Now.AddMinutes(30)), (d.SourceEligible, d.RequiresNewWallAuthority, d.EffectiveDeadlineUtc));
        f = Continuation();
        f.OriginalDeadlineUtc = Now.AddSeconds(100);
        Assert.Equal("return_only_continuation_wall_window_unavailable", VoyagerReturnOnlyContinuationPolicy.Evaluate(f).FirstFailure.Code);
    }

    [Fact]
    public void S58_EchoMustRestateEveryReturnOnlyConstraint()
    {
        // The echo check compares the request against the returned plan at the given time.
        // Flagging new wall authority that was not requested fails the wall disclosure and reports
        // 3600 remaining wall seconds for the one-hour deadline.
        Assert.Null(VoyagerReturnOnlyContinuationPolicy.EchoFailure(ReturnRequest(), ReturnPlan(), Now));
        var p = ReturnPlan();
        p.ReturnOnlyContinuation!.NewWallAuthorityRequired = true;
        var x = VoyagerReturnOnlyContinuationPolicy.EchoFailure(ReturnRequest(), p, Now);
        Assert.Equal(("BRIDGE_NOT_READY", "exact_wall_authority_disclosure", "return_only_continuation_echo"), (x.Code, x.FirstFailedPredicate, x.Stage));
        Assert.Equal(("observed", (DateTimeOffset?)Now), (x.FactsState, x.CapturedAtUtc));
        Assert.Equal(3600d, x.Values["remaining_wall_seconds"]);
        p = ReturnPlan();
        p.MaximumChargeGameTicks = 1;
        // Any charge grant breaks the return-only echo. A null plan fails on the first predicate,
        // returned_plan_observed.
        Assert.Equal("no_charging_grant", VoyagerReturnOnlyContinuationPolicy.EchoFailure(ReturnRequest(), p, Now).FirstFailedPredicate);
        Assert.Equal("returned_plan_observed", VoyagerReturnOnlyContinuationPolicy.EchoFailure(ReturnRequest(), null, Now).FirstFailedPredicate);
    }

    [Fact]
    public void S59_ReturnOnlyIdleKeepsFlightTimeAndTheLoadedFloor()
    {
        // The baseline return task and journey pass both checks. The time check reports
        // task_cap_valid for a 5400 cap, with 1801 ticks reserved for the stop and the entered 601
        // ticks.
        Assert.Null(VoyagerReturnOnlyIdleBudget.TimeFailure(ReturnTask(), ReturnJourney()));
        Assert.Null(VoyagerReturnOnlyIdleBudget.ReserveFailure(ReturnTask(), ReturnJourney()));

        var time = VoyagerReturnOnlyIdleBudget.TimeFailure(ReturnTask(5400), ReturnJourney());
        Assert.Equal(("return_only_idle_time_unproved", "task_cap_valid"), (time.Code, time.FirstFailedPredicate));
        Assert.Equal(("return_only_native_idle", "observed", 4000L, Now), (time.Stage, time.FactsState, time.CapturedAtGameTick, time.CapturedAtUtc));
        Assert.Equal(1801d, time.Values["reserved_stop_and_entered601_ticks"]);
        // 1016 J was the passing baseline, so 1015 J falls short of the original floor, and the
        // failure records 1015 under required_loaded_j.
        var floor = VoyagerReturnOnlyIdleBudget.ReserveFailure(ReturnTask(), ReturnJourney(1015));
        Assert.Equal(("return_only_idle_original_floor_insufficient", 1015d), (floor.Code, floor.Values["required_loaded_j"]));
    }

    [Fact]
    public void S59_FlightAfterTheNextTickAndBootstrapStopAreExact()
    {
        // Current tick 5598 passes and 5599 fails, at which point 3599 flight ticks remain after
        // the next 601. An unset task binding is reported as "unknown".
        var task = ReturnTask();
        var j = ReturnJourney();
        j.CurrentGameTick = 5598;
        Assert.Null(VoyagerReturnOnlyIdleBudget.TimeFailure(task, j));
        j.CurrentGameTick = 5599;
        var x = VoyagerReturnOnlyIdleBudget.TimeFailure(task, j);
        Assert.Equal(("next601_and_stop_reserved", 3599d), (x.FirstFailedPredicate, x.Values["flight_ticks_after_next601"]));
        task.ExactTaskBinding = null;
        Assert.Equal("unknown", VoyagerReturnOnlyIdleBudget.TimeFailure(task, ReturnJourney()).Predicates["exact_return_task"]);

        // An unknown warper count blocks the reserve check with an "unknown" predicate instead of
        // assuming zero.
        j = ReturnJourney();
        j.NativeWarperCount = null;
        x = VoyagerReturnOnlyIdleBudget.ReserveFailure(ReturnTask(), j);
        Assert.Equal(("return_only_idle_native_reserve_unproved", "unknown"), (x.Code, x.Predicates["original_warper_reserve"]));

        // The reserve check fails because the player is not idle, yet bootstrap can still pass.
        // Its last argument passes at 14 and fails at 13, and 1027 J is too little even at 14.
        j = ReturnJourney(1100);
        j.NativePlayerIdle = false;
        Assert.NotNull(VoyagerReturnOnlyIdleBudget.ReserveFailure(ReturnTask(), j));
        Assert.Null(VoyagerReturnOnlyIdleBudget.BootstrapFailure(ReturnTask(), j, 100, 2, 14));
        x = VoyagerReturnOnlyIdleBudget.BootstrapFailure(ReturnTask(), j, 100, 2, 13);
        Assert.Equal(("return_only_bootstrap_stop_reserve_unproved", "return_only_native_bootstrap"), (x.Code, x.Stage));
        Assert.Equal("return_only_bootstrap_stop_reserve_unproved", VoyagerReturnOnlyIdleBudget.BootstrapFailure(ReturnTask(), ReturnJourney(1027), 100, 2, 14).Code);
        // At bootstrap, a too-small task cap is reported as the time failure but tagged with the
        // bootstrap stage.
        x = VoyagerReturnOnlyIdleBudget.BootstrapFailure(ReturnTask(5400), j, 100, 2, 14);
        Assert.Equal(("return_only_idle_time_unproved", "return_only_native_bootstrap"), (x.Code, x.Stage));
    }

    [Fact]
    public void S60_CheckpointReloadNeedsExplicitLossAndABoundedWindow()
    {
        // 10000 - 5000 = 5000 flight ticks. The remaining ticks are 1000 + 10000 - 4000 = 7000.
        Assert.Null(VoyagerReturnOnlyRecoveryPolicy.RequestFailure(RecoveryRequest(), Now));
        Assert.Equal(5000, VoyagerReturnOnlyRecoveryPolicy.FlightTicks(10000, 5000));
        Assert.Equal(7000, VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(1000, 10000, 4000));

        // Reloading a checkpoint needs explicit loss acceptance. A thirty-minute deadline is not
        // finite enough, twenty minutes is, and a deadline with a nonzero offset fails the UTC
        // check.
        var r = RecoveryRequest();
        r.AcceptUnstoredProgressLoss = false;
        var x = VoyagerReturnOnlyRecoveryPolicy.RequestFailure(r, Now);
        Assert.Equal(("INVALID_REQUEST", "explicit_progress_loss_acceptance"), (x.Code, x.FirstFailedPredicate));
        r = RecoveryRequest();
        r.DeadlineUtc = Now.AddMinutes(30);
        Assert.Equal("new_window_finite", VoyagerReturnOnlyRecoveryPolicy.RequestFailure(r, Now).FirstFailedPredicate);
        r.DeadlineUtc = Now.AddMinutes(20);
        Assert.Null(VoyagerReturnOnlyRecoveryPolicy.RequestFailure(r, Now));
        r.DeadlineUtc = new DateTimeOffset(Now.AddMinutes(10).DateTime.AddHours(1), TimeSpan.FromHours(1));
        Assert.Equal("new_deadline_utc", VoyagerReturnOnlyRecoveryPolicy.RequestFailure(r, Now).FirstFailedPredicate);
        r = RecoveryRequest();
        r.MaximumGameTicks = 5400;
        // A 5400-tick cap is below the accepted minimum for the new window.
        Assert.Equal("new_tick_cap_minimum", VoyagerReturnOnlyRecoveryPolicy.RequestFailure(r, Now).FirstFailedPredicate);
    }

    [Fact]
    public void S60_TickHelpersEchoAndScopeBlockerLift()
    {
        // The flight tick helper returns -1 as its refusal value. The remaining tick helper
        // returns null before the start or for an oversized cap, and 0 once the tick passes the
        // end.
        Assert.Equal(-1, VoyagerReturnOnlyRecoveryPolicy.FlightTicks(1000, 5000));
        Assert.Equal(3600, VoyagerReturnOnlyRecoveryPolicy.FlightTicks(5401, 7200));
        Assert.Equal(-1, VoyagerReturnOnlyRecoveryPolicy.FlightTicks(10000, 3599));
        Assert.Null(VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(1000, 10000, 500));
        Assert.Equal(0, VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(1000, 10000, 20000));
        Assert.Null(VoyagerReturnOnlyRecoveryPolicy.RemainingTicks(1000, 54001, 4000));

        // The echo matches only when the plan's nested task restates the request exactly. A
        // missing task or an upper-case fingerprint fails.
        var r = RecoveryRequest();
        PreparedFlightCheckpointReloadPlan Plan() => new() { CheckpointId = "c", SavedGameTick = 5000, ReturnOnlyTask = RecoveryRequest() };
        Assert.True(VoyagerReturnOnlyRecoveryPolicy.HasMatchingEcho(r, Plan()));
        var p = Plan();
        p.ReturnOnlyTask = null;
        Assert.False(VoyagerReturnOnlyRecoveryPolicy.HasMatchingEcho(r, p));
        p = Plan();
        p.ReturnOnlyTask!.ExpectedCheckpointFileFingerprint = "FP";
        Assert.False(VoyagerReturnOnlyRecoveryPolicy.HasMatchingEcho(r, p));

        // The scope blocker is lifted for cancel and save, and for interplanetary flight only when
        // the flag is true. Load and build keep it. A blocker with the scope code but another
        // message is kept, so both code and message must match.
        var scope = new WriteBlocker { Code = VoyagerReturnOnlyRecoveryPolicy.ScopeBlocker, Message = VoyagerReturnOnlyRecoveryPolicy.ScopeMessage };
        var other = new WriteBlocker { Code = "other", Message = "m" };
        var blockers = new List<WriteBlocker> { scope, other };
        Assert.Equal(new[] { other }, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "cancel_voyager_flight", false));
        Assert.Equal(new[] { other }, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "save", false));
        Assert.Equal(blockers, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "load", false));
        Assert.Equal(new[] { other }, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "interplanetary-flight", true));
        Assert.Equal(blockers, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "interplanetary-flight", false));
        Assert.Equal(blockers, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(blockers, "build", true));
        var reworded = new WriteBlocker { Code = VoyagerReturnOnlyRecoveryPolicy.ScopeBlocker, Message = "other" };
        Assert.Equal(new[] { reworded }, VoyagerReturnOnlyRecoveryPolicy.ActionBlockers(new[] { reworded }, "cancel_voyager_flight", false));
    }
}
