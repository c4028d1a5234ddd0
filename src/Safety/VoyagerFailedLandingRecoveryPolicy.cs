/*
 * Decides whether an owned-world resume may go ahead in two recovery modes, and whether a remote
 * landing charge may proceed. In each mode a `ValidateRequest` checks only the request's shape. An
 * evaluator (`Evaluate` or `Blocker`) then tests facts supplied by native code and returns the
 * first blocker code, or a proof. A `HasMatchingEcho` check then confirms that a prepared plan
 * repeats the request's deadline, scope and caps. Every check returns as soon as one condition
 * fails, so the order of the checks decides which code is reported. The last two classes only hold
 * hashes, snapshots and identifiers for a legacy local-move capture and its binding.
 */
using System;
using System.Security.Cryptography;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Sessions;
namespace Norretro.Bridge.Core.Safety;
/// <summary>
/// Facts used by `Evaluate`. To pass, every flag must be true except
/// `OriginalCheckpointFlightSucceeded`, which must be false, and every tick must be non-negative
/// and ordered as `Evaluate` requires.
/// </summary>
public sealed class VoyagerFailedLandingSourceFacts
{
    public bool FixedLastExit { get; set; }
    public bool CompleteSourceAndPrimary { get; set; }
    public bool ExactOwnedIdentityAndNativeVersion { get; set; }
    public bool Peaceful { get; set; }
    public bool ExactOriginalJourneyCheckpointAndJournal { get; set; }
    public bool OriginalCheckpointRecoveryRequired { get; set; }
    public bool OriginalCheckpointFlightSucceeded { get; set; }
    public bool OriginalOutboundFailureContext { get; set; }
    public bool ExactSelectedRemotePlanet { get; set; }
    public bool CallerAttestsTerminalFailure { get; set; }
    public long SourceGameTick { get; set; }
    public long PrimaryGameTick { get; set; }
    public long TicketMinimumGameTick { get; set; }
    public long CheckpointGameTick { get; set; }
    public long LastAccountedGameTick { get; set; }
    public long SpentGameTicks { get; set; }
    public long MaximumGameTicks { get; set; }
    public long ReturnReserveGameTicks { get; set; }
    public DateTimeOffset NowUtc { get; set; }
}
/// <summary>
/// `Evaluate` fills this in one of two ways: only `BlockerCode` (with `Proved` false and both ticks
/// null), or `Proved` with the anchor tick and the spent ticks.
/// </summary>
public sealed class VoyagerFailedLandingRecoveryDecision
{
    public bool Proved { get; internal set; }
    public string? BlockerCode { get; internal set; }
    public long? SavedAccountingAnchorGameTick { get; internal set; }
    public long? ConservedSpentGameTicks { get; internal set; }
}
public static class VoyagerFailedLandingRecoveryPolicy
{
    /// <summary>
    /// Compared ordinally in `ValidateRequest` and matched exactly in `HasMatchingEcho`, so any
    /// difference in case or spacing counts as a different mode.
    /// </summary>
    public const string Mode = "authorize_failed_landing_last_exit";
    public const int EvidenceVersion = 1;

    /// <summary>True only for an exact, complete Prepared response echo: it pins source+target identity, preservation anchors,
    /// terminal attestations, callback digest, finite deadline/window/caps and conservative unspent-work accounting.</summary>
    public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p) =>
        p is
           { Prepared: true,
             RecoveryMode:Mode,
             RecoveryEvidenceVersion:EvidenceVersion,
             FailedLandingRecoveryAuthorizationUsed:true,
             CompletedSavedLandingAdmissionUsed:false
           }
        && ValidateRequest(r) is null
        && !string.IsNullOrEmpty(p.SourceGameVersion) && p.SourceGameVersion == p.TargetGameVersion
        && p.SavedLandingAccountingAnchorGameTick == r.ExpectedRecoveryGameTick
        && p.CandidateGameTick == r.ExpectedRecoveryGameTick && p.MinimumGameTick == r.ExpectedRecoveryGameTick
        && p.ExpectedPlanetId > 0
        && Guid.TryParse(p.OriginalFailedFlightActionId, out _)
        && p.PriorActionTerminalFailureAttested && !p.PriorActionTerminalCompletionAttested
        && p.ExactEmbeddedIdentityVerified && p.UserConfirmationRequired && !p.CommitAllowedNow
        && OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest)
        && p.EffectiveRecoveryDeadlineUtc == r.RecoveryDeadlineUtc
        && p.RecoveryScope == r.RecoveryScope && p.MaximumChargeGameTicks == r.MaximumChargeGameTicks
        && p.MaximumChargeWallSeconds == r.MaximumChargeWallSeconds && p.NativeChargeFeasibilityRequiresFreshCapture
        && !p.NewChargingProhibited && p.AdditionalVoyagerGameTicks == 0
        && p.OriginalJourneyMaximumGameTicks is { } originalMaximum
        && p.EffectiveJourneyMaximumGameTicks == originalMaximum
        && p.SuccessfulFlightWitnessRetiredAtGameTick == null
        && !p.RemotePrimaryRecoveryAuthorizationUsed && !p.FailedRemoteLastExitReauthorizationUsed
        && !p.CompletedRemoteLastExitContinuationUsed && p.ReturnOnlyContinuation == null
        && !p.OpensSavedWorldOnly && !p.NativeOriginalOutcomeProved;

    /// <summary>Validates shape only; Native must then prove copied terminal identity, unsaved-progress allowance, caller caps and all resource/core/fuel/time boundaries.</summary>
    public static string? ValidateRequest(PrepareOwnedWorldResumeRequest r)
    {
        // Any other mode falls into the else branch, so this validator rejects every
        // non-failed-landing request with the same code.
        bool failedLanding = string.Equals(r.RecoveryMode, Mode, StringComparison.Ordinal);
        // The empty then-branch means the request passes only if all of these hold. There is no
        // conversation confirmation, no accepted progress loss and no extra ticks. Terminal
        // failure is exactly true and completion is null. The minimum tick is non-null (null does
        // not match `>= 0`) and equals the expected tick. Every prior-token, fingerprint and
        // legacy-evidence field is empty.
        if (failedLanding && !r.UserConfirmedInConversation && !r.AcceptUnstoredProgressLoss && r.AdditionalVoyagerGameTicks == 0 &&
            r.PriorActionKnownTerminalFailed == true && r.PriorActionKnownTerminalCompleted == null &&
            r.MinimumRecoveryGameTick is >= 0 && r.ExpectedRecoveryGameTick == r.MinimumRecoveryGameTick &&
            string.IsNullOrEmpty(r.PriorConsumedResumeToken) && string.IsNullOrEmpty(r.PriorSourceFingerprint) &&
            string.IsNullOrEmpty(r.PriorLegacySourceFingerprint) && string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint) &&
            string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint) &&
            string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson) && string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash)) { }
        else { return "failed_landing_exact_no_loss_request_required"; }
        // NaN and infinity are tested separately because every comparison with NaN is false, so
        // `<= 0` and `> 300` alone would let NaN through. Valid caps are 1 to 18000 ticks and a
        // wall time in the range (0, 300] seconds.
        if (r.RecoveryDeadlineUtc is null || r.RecoveryScope != "continue_original_finite_task" ||
            r.MaximumChargeGameTicks is < 1 or > 18_000 ||
            double.IsNaN(r.MaximumChargeWallSeconds) || double.IsInfinity(r.MaximumChargeWallSeconds) ||
            r.MaximumChargeWallSeconds <= 0 || r.MaximumChargeWallSeconds > 300)
            { return "failed_landing_finite_window_required"; }
        // Null means the shape is accepted; `Evaluate` and `HasMatchingEcho` both treat any
        // non-null value as a rejection.
        return null;
    }

    /// <summary>Pure failed-landing predicate used by the native plan after it copies source, journey, checkpoint and terminal-failure state.</summary>
    public static VoyagerFailedLandingRecoveryDecision Evaluate(PrepareOwnedWorldResumeRequest request, VoyagerFailedLandingSourceFacts f)
    {
        // Creates a decision with only the code set, so `Proved` stays false and neither tick is
        // reported.
        static VoyagerFailedLandingRecoveryDecision Reject(string code) => new() { BlockerCode = code };
        // Repeating the shape check means `Evaluate` can never prove a request that
        // `HasMatchingEcho` would reject. It also guarantees the deadline dereferenced further
        // down is non-null.
        if (ValidateRequest(request) is { } shape) { return Reject(shape); }
        if (!f.FixedLastExit || !f.CompleteSourceAndPrimary || !f.ExactOwnedIdentityAndNativeVersion || !f.Peaceful)
        { return Reject("failed_landing_complete_owned_source_required"); }
        // `OriginalCheckpointFlightSucceeded` is the only fact in this group that must be false.
        if (!f.ExactOriginalJourneyCheckpointAndJournal || !f.OriginalCheckpointRecoveryRequired || f.OriginalCheckpointFlightSucceeded ||
            !f.OriginalOutboundFailureContext || !f.ExactSelectedRemotePlanet || !f.CallerAttestsTerminalFailure)
        { return Reject("failed_landing_original_failure_context_unproved"); }
        // Required order: ticket minimum ≤ source, primary ≤ source, checkpoint ≤ last accounted =
        // source, and source equals the request's minimum tick. For example, with checkpoint 1000
        // the source and last accounted ticks might both be 1500.
        if (f.SourceGameTick < 0 || f.PrimaryGameTick < 0 || f.CheckpointGameTick < 0 || f.LastAccountedGameTick < 0 ||
            f.TicketMinimumGameTick < 0 || f.SourceGameTick < f.TicketMinimumGameTick || f.SourceGameTick != request.MinimumRecoveryGameTick ||
            f.SourceGameTick < f.PrimaryGameTick || f.SourceGameTick != f.LastAccountedGameTick || f.LastAccountedGameTick < f.CheckpointGameTick)
        { return Reject("failed_landing_current_boundary_not_preserved"); }
        // Spent ticks must cover at least source minus checkpoint, computed in decimal; for
        // checkpoint 1000 and source 1500, spent must be at least 500. The maximum must lie
        // between 7200 and 108000, and the reserve between 3600 and maximum minus 3600, so a
        // maximum of 7200 forces a reserve of exactly 3600.
        if (f.SpentGameTicks < 0 || (decimal)f.SpentGameTicks < (decimal)f.SourceGameTick - f.CheckpointGameTick ||
            f.MaximumGameTicks is < 7_200 or > 108_000 || f.ReturnReserveGameTicks is < 3_600 || f.ReturnReserveGameTicks > f.MaximumGameTicks - 3_600)
        { return Reject("failed_landing_original_budget_unproved"); }
        decimal spent = f.SpentGameTicks;
        // Spent ticks plus the reserve plus 14 must fit within the maximum. For example, with
        // maximum 36000 and reserve 3600, spent may be at most 32386.
        if (spent > long.MaxValue || spent + f.ReturnReserveGameTicks + 1 + 13 > f.MaximumGameTicks)
        { return Reject("failed_landing_original_return_reserve_insufficient"); }
        // The deadline is known to be non-null here because `ValidateRequest` ran at the top of
        // the method.
        var remainingForNewWindow = (request.RecoveryDeadlineUtc!.Value - f.NowUtc).TotalSeconds;
        // Both times must be in UTC, and the current time must be set. The remaining window must
        // not exceed `MaximumConfirmedWindow`. It must also be strictly longer than the reserve
        // converted to seconds (ticks divided by 60) plus 1 + 1/60 s. For example, a reserve of
        // 3600 ticks needs more than about 61.017 s.
        if (f.NowUtc == default || f.NowUtc.Offset != TimeSpan.Zero || request.RecoveryDeadlineUtc.Value.Offset != TimeSpan.Zero ||
            remainingForNewWindow > VoyagerRecoveryWindowPolicy.MaximumConfirmedWindow.TotalSeconds ||
            remainingForNewWindow <= f.ReturnReserveGameTicks / 60d + 1 + 1 / 60d)
        { return Reject("failed_landing_new_owner_window_unproved"); }
        // The source tick becomes the saved accounting anchor, and the spent ticks are passed on
        // unchanged as the conserved spent count.
        return new() { Proved = true, SavedAccountingAnchorGameTick = f.SourceGameTick, ConservedSpentGameTicks = (long)spent };
    }
}
/// <summary>
/// Policy for re-authorizing a failed remote last exit. Unlike the failed-landing mode, it requires
/// a prior consumed token and an owner context fingerprint. Its validation failures are sentences
/// rather than codes.
/// </summary>
public static class VoyagerFailedRemoteReauthorizationPolicy
{
    public const int EvidenceVersion = 1;
    public const string ContextDomain = "voyager-zero-progress-remote-context-v1";
    /// <summary>
    /// Hashes `ContextDomain` followed by the journey, checkpoint, primary and journal inputs and
    /// both ticks, all through `CanonicalStateHash.Combine`.
    /// </summary>
    public static string ContextFingerprint(string journeyJson, string checkpointJson, string checkpointNativeFingerprint, string primaryFingerprint,
        long sourceTick, long primaryTick, string journalCheckpointJson, string validatedJournalHash) =>
        CanonicalStateHash.Combine(ContextDomain, journeyJson, checkpointJson, checkpointNativeFingerprint, primaryFingerprint,
            sourceTick, primaryTick, journalCheckpointJson, validatedJournalHash);
    public static string? ValidateRequest(PrepareOwnedWorldResumeRequest r)
    {
        // Requires: the exact mode, a canonical expected context fingerprint, a non-blank prior
        // consumed token of at most 256 characters, terminal failure explicitly true, and no
        // legacy source witnesses.
        if (r.RecoveryMode != "reauthorize_failed_remote_last_exit" ||
            !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(r.ExpectedRemoteRecoveryContextFingerprint) ||
            string.IsNullOrWhiteSpace(r.PriorConsumedResumeToken) || r.PriorConsumedResumeToken.Length > 256 ||
            r.PriorActionKnownTerminalFailed != true || !string.IsNullOrEmpty(r.PriorSourceFingerprint) ||
            !string.IsNullOrEmpty(r.PriorLegacySourceFingerprint) || !string.IsNullOrEmpty(r.PriorIntermediateSourceFingerprint))
        { return "Failed-remote-LastExit reauthorization requires the exact owner context, immediately prior consumed token and explicit known-terminal-failed caller attestation; legacy source witnesses are not accepted in this mode."; }
        // At prepare time the caller must not confirm and must not supply either tick; the
        // candidate ticks are left for native code to derive.
        if (r.UserConfirmedInConversation || r.MinimumRecoveryGameTick != null || r.ExpectedRecoveryGameTick != null)
        { return "Failed-remote-LastExit prepare only discloses the current context; confirmation belongs to commit and candidate ticks are Native-derived."; }
        // The same finite-window test as the failed-landing validator, including the explicit NaN
        // and infinity checks.
        if (r.RecoveryDeadlineUtc is null || r.RecoveryScope != "continue_original_finite_task" ||
            r.MaximumChargeGameTicks is < 1 or > 18_000 ||
            double.IsNaN(r.MaximumChargeWallSeconds) || double.IsInfinity(r.MaximumChargeWallSeconds) ||
            r.MaximumChargeWallSeconds <= 0 || r.MaximumChargeWallSeconds > 300)
        { return "Failed-remote-LastExit reauthorization requires its finite absolute UTC, original task scope and both charge caps together."; }
        return null;
    }
    /// <summary>
    /// Runs ordered checks and returns the first failing code. If all pass, it returns whatever
    /// `RemainingJourneyBlocker` reports, so a null result depends on that call.
    /// </summary>
    public static string? Blocker(VoyagerRemoteResumeFacts f, string expectedContext, string actualContext,
        bool immediateConsumptionProved, bool terminalFailureAttested, long? successfulFlightTick, VoyagerRecoveryWindowProposal? priorProposal)
    {
        if (!f.DefaultLastExit) { return "remote_reauthorization_fixed_last_exit_required"; }
        if (!f.ExactOwnedIdentityAndVersion || !f.Peaceful) { return "remote_resume_native_identity_unproved"; }
        if (!f.FullSourceAndPrimaryEvidence) { return "remote_resume_full_file_evidence_unproved"; }
        if (!f.ExactDurableJourneyAndCheckpoint || !f.OriginalJournalCheckpointPresent || !immediateConsumptionProved || !terminalFailureAttested)
        { return "remote_reauthorization_current_provenance_unproved"; }
        // The expected context must be canonical and match the actual one by ordinal equality.
        if (!OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(expectedContext) || !string.Equals(expectedContext, actualContext, StringComparison.Ordinal))
        { return "remote_reauthorization_owner_context_mismatch"; }
        // A zero-progress edge. The last landing is at least 0 and below `long.MaxValue`, the
        // source tick is past it and equals the ticket minimum, and both the accounted and
        // successful-flight ticks equal the landing. For example, landed 900 and source 901
        // passes.
        if (f.LastLandedGameTick is < 0 or long.MaxValue || f.SourceGameTick != f.TicketMinimumGameTick ||
            f.SourceGameTick <= f.LastLandedGameTick || f.LastAccountedGameTick != f.LastLandedGameTick || successfulFlightTick != f.LastLandedGameTick)
        { return "remote_reauthorization_zero_progress_edge_unproved"; }
        // The new proposal's charge caps may equal or shrink the prior proposal's caps but never
        // exceed them. The prior caps must themselves be within 1 to 18000 ticks and (0, 300]
        // seconds.
        if (priorProposal is null || f.RecoveryProposal is null || priorProposal.Scope != "continue_original_finite_task" ||
            priorProposal.MaximumChargeGameTicks is < 1 or > 18_000 ||
            double.IsNaN(priorProposal.MaximumChargeWallSeconds) || double.IsInfinity(priorProposal.MaximumChargeWallSeconds) ||
            priorProposal.MaximumChargeWallSeconds <= 0 || priorProposal.MaximumChargeWallSeconds > 300 ||
            f.RecoveryProposal.MaximumChargeGameTicks > priorProposal.MaximumChargeGameTicks ||
            f.RecoveryProposal.MaximumChargeWallSeconds > priorProposal.MaximumChargeWallSeconds)
        { return "remote_reauthorization_prior_charge_caps_exceeded"; }
        return VoyagerRemoteResumePolicy.RemainingJourneyBlocker(f, null);
    }
    /// <summary>
    /// The plan must echo the request's context fingerprint, deadline, scope and both caps. It must
    /// use no prior failed-resume provenance and no remote-primary authorization. It must carry a
    /// non-null candidate tick equal to its minimum, and it must still require user confirmation
    /// before commit.
    /// </summary>
    public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p) =>
        p.Prepared && p.RecoveryMode == "reauthorize_failed_remote_last_exit" &&
        p.RecoveryEvidenceVersion == EvidenceVersion && p.FailedRemoteLastExitReauthorizationUsed &&
        p.RemoteRecoveryContextFingerprint == r.ExpectedRemoteRecoveryContextFingerprint &&
        p.ConservedObservedProgressDebitGameTicks == null &&
        !p.PriorFailedResumeProvenanceUsed && !p.PriorFailedResumeV2ProvenanceUsed && !p.PriorFailedResumeV3ProvenanceUsed && p.PriorActionTerminalFailureAttested &&
        !p.RemotePrimaryRecoveryAuthorizationUsed && p.CandidateGameTick != null &&
        p.CandidateGameTick == p.MinimumGameTick && p.ExactEmbeddedIdentityVerified && p.UserConfirmationRequired &&
        !p.CommitAllowedNow && OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest) &&
        // The immutable journey deadline remains inspectable, while the current-context window is the distinct response deadline.
        p.OriginalJourneyDeadlineUtc is not null && p.EffectiveRecoveryDeadlineUtc == r.RecoveryDeadlineUtc && p.RecoveryScope == r.RecoveryScope &&
        p.MaximumChargeGameTicks == r.MaximumChargeGameTicks && p.MaximumChargeWallSeconds == r.MaximumChargeWallSeconds &&
        p.NativeChargeFeasibilityRequiresFreshCapture;
}
/// <summary>
/// Inputs to `VoyagerLandingChargePolicy.Blocker`. Ticks count from contact through stabilization,
/// and the control lease bounds how much wall time may be spent.
/// </summary>
public sealed class VoyagerLandingChargeFacts
{
    public VoyagerRemoteIdleAdmissionFacts? Admission { get; set; }
    public bool ContinuingWait { get; set; }
    public bool OriginalFlightActive { get; set; }
    public bool NativeGuardFresh { get; set; }
    public bool CostEnvelopeStable { get; set; }
    public string? EnvironmentBlocker { get; set; }
    public long ContactAtGameTick { get; set; }
    public long StableAtGameTick { get; set; }
    public long FlightDeadlineGameTick { get; set; }
    public DateTimeOffset NowUtc { get; set; }
    public DateTimeOffset ControlLeaseExpiresAtUtc { get; set; }
    public double CoreCapacityJoules { get; set; }
    public double ReturnCoreMinimumJoules { get; set; }
}
public static class VoyagerLandingChargePolicy
{
    /// <summary>
    /// The only admission blocker that `Blocker` tolerates when a charge is first entered.
    /// </summary>
    public const string CoreBlocker = "remote_idle_core_stop_reserve_insufficient";

    /// <summary>Validates a native callback's exact-once sequence.  The callback must attest the armed watchpoint's current tick; advancement between arming and callback is proved in-order with no more than two game ticks beyond the last silent witness.
    /// After-player callbacks still require an immediate pre-player witness.</summary>
    public static bool NativeSequenceProved(long armedAtGameTick, long? lastPrePlayerGameTick, long currentGameTick, bool postPlayer)
    {
        // Rejects a negative arming tick, a current tick before arming, and a pre-player witness
        // at or before arming.
        if (armedAtGameTick < 0 || currentGameTick < armedAtGameTick || (lastPrePlayerGameTick is { } pre && pre <= armedAtGameTick)) { return false; }
        // A post-player callback needs a pre-player witness at exactly the current tick, so a
        // missing witness fails.
        if (postPlayer) { return lastPrePlayerGameTick == currentGameTick; }
        // Without a pre-player witness, the arming tick counts as the last silent point.
        long silentBefore = lastPrePlayerGameTick ?? armedAtGameTick;
        // Decimal subtraction keeps extreme tick values from overflowing.
        decimal gap = (decimal)currentGameTick - silentBefore;
        // The gap must be 1 or 2. For example, armed at 100 with a witness at 101: current 102 or
        // 103 passes, while 101 or 104 fails.
        return gap > 0 && gap <= 2;
    }

    /// <summary>Pure completed-save, remote-only, strict-idle CoreEnergy choke.  It accepts no charge/arrival request, position, energy
    /// source, reserve, window or cost authority from the caller.  Call only after the original remote flight has actually stopped.</summary>
    public static string? Blocker(VoyagerLandingChargeFacts f, long minimumStableGameTicks, long contactTimeoutGameTicks, NativeResumeDecisionEvidence? evidence = null)
    {
        // A null fact set is a caller error and throws, rather than being reported as a blocker.
        if (f is null) { throw new ArgumentNullException(nameof(f)); }
        // Without evidence the raw value decides; with evidence, `evidence.Require` receives the
        // name and value, and its result decides.
        bool Require(string name, bool value) => evidence is null ? value : evidence.Require(name, value);
        if (!Require("landing_original_flight", f.OriginalFlightActive)) { return "voyager_landing_charge_original_flight_unproved"; }
        if (!Require("landing_native_guard_fresh", f.NativeGuardFresh)) { return "voyager_landing_charge_pre_player_guard_unproved"; }
        if (!Require("landing_cost_envelope_stable", f.CostEnvelopeStable)) { return "voyager_landing_charge_cost_envelope_changed"; }
        // An environment blocker is returned unchanged, ahead of any admission or budget check.
        if (f.EnvironmentBlocker is not null) { return f.EnvironmentBlocker; }
        if (f.Admission is null) { return "voyager_landing_charge_capture_unproved"; }
        // A core-reserve shortfall admits the first entry even when `ContinuingWait` is false. Any
        // other outcome passes only for a continuing wait whose admission is fully proved.
        VoyagerRemoteIdleAdmissionDecision baseAdmission = VoyagerRemoteIdleAdmissionPolicy.Evaluate(f.Admission);
        if (baseAdmission.BlockerCode != CoreBlocker && (!f.ContinuingWait || !baseAdmission.Proved))
        { return baseAdmission.BlockerCode ?? "voyager_landing_charge_entry_requires_core_blocker"; }
        VoyagerLocalActionBudgetFacts? budget = f.Admission.JourneyBudget;
        // `contactTimeoutGameTicks` may not be `long.MaxValue` because the final call passes
        // timeout + 1. For example, with contact 1000, stable 1010, a minimum of 30 and a timeout
        // of 600, the current tick must lie in [1040, 1600] and be below the flight deadline.
        if (budget is null || f.NowUtc == default || f.ControlLeaseExpiresAtUtc <= f.NowUtc ||
            f.ControlLeaseExpiresAtUtc - f.NowUtc > TimeSpan.FromSeconds(VoyagerControlDeadlinePolicy.ControlLeaseSeconds) ||
            minimumStableGameTicks < 1 || contactTimeoutGameTicks < minimumStableGameTicks || contactTimeoutGameTicks == long.MaxValue ||
            f.ContactAtGameTick < 0 || f.StableAtGameTick < f.ContactAtGameTick || budget.CurrentGameTick < f.StableAtGameTick ||
            (decimal)budget.CurrentGameTick - f.StableAtGameTick < minimumStableGameTicks ||
            (decimal)budget.CurrentGameTick - f.ContactAtGameTick > contactTimeoutGameTicks || budget.CurrentGameTick >= f.FlightDeadlineGameTick)
        { return "voyager_landing_charge_original_window_exhausted"; }
        // The budget's last landing must be the current tick, so accounting is projected from this
        // exact point.
        if (budget.LastLandedGameTick != budget.CurrentGameTick) { return "voyager_landing_charge_accounting_projection_unproved"; }
        // The journey-deadline charge check runs before the full local budget evaluation.
        if (VoyagerRecoveryWindowPolicy.ChargeBudgetBlocker(budget, f.NowUtc, budget.JourneyDeadlineUtc, evidence) is { } budgetBlocker) { return budgetBlocker; }
        VoyagerLocalActionBudgetDecision budgetDecision = VoyagerLocalActionBudgetPolicy.Evaluate(budget);
        if (!budgetDecision.Proved) { return budgetDecision.BlockerCode ?? "voyager_landing_charge_full_budget_unproved"; }
        // Missing energy readings are passed as NaN, not zero. The call also receives the ticks
        // elapsed since contact, the timeout + 1 limit and the lease seconds left, and its result
        // is returned as the final blocker, or null.
        return VoyagerRecoveryWindowPolicy.ChargeBlocker(f.Admission.CoreEnergyJoules ?? double.NaN, f.CoreCapacityJoules,
            budget.AvailableLoadedEnergyJoules ?? double.NaN, budget.LockedReturnFloorJoules ?? double.NaN, f.Admission.MovementReserve.PerNativeTickEnergyJoules ?? double.NaN,
            f.ReturnCoreMinimumJoules, budget.SpentGameTicks, 0, budget.MaximumGameTicks, budget.ReturnReserveGameTicks,
            budget.CurrentGameTick - f.ContactAtGameTick, contactTimeoutGameTicks + 1, 0, (f.ControlLeaseExpiresAtUtc - f.NowUtc).TotalSeconds,
            f.NowUtc, budget.JourneyDeadlineUtc, null);
    }
}
/// <summary>
/// Snapshot of a legacy local move with an unknown outcome. The hashes default to empty strings,
/// and the action and session snapshots are optional.
/// </summary>
public sealed class LegacyLocalMoveUnknownCapture
{
    public bool CaptureAttested { get; set; }
    public string SourceProductSha { get; set; } = string.Empty;
    public string TicketSha256 { get; set; } = string.Empty;
    public string JourneySha256 { get; set; } = string.Empty;
    public string CheckpointSha256 { get; set; } = string.Empty;
    public string JournalSha256 { get; set; } = string.Empty;
    public ActionResultSnapshot? Action { get; set; }
    public SessionState? Session { get; set; }
}
/// <summary>
/// Identifiers and hashes that tie such a capture to an owned save, a session, a native version and
/// its action ids.
/// </summary>
public sealed class LegacyLocalMoveUnknownBinding
{
    public string OwnedSaveName { get; set; } = string.Empty;
    public string SourceSessionId { get; set; } = string.Empty;
    public string NativeVersion { get; set; } = string.Empty;
    public string QuarantineActionId { get; set; } = string.Empty;
    public string SuccessfulFlightActionId { get; set; } = string.Empty;
    public string CredentialRawFingerprint { get; set; } = string.Empty;
    public string JourneySha256 { get; set; } = string.Empty;
    public string CheckpointSha256 { get; set; } = string.Empty;
    public string JournalSha256 { get; set; } = string.Empty;
    public int? RemotePlanetId { get; set; }
}
