/*
 * Gates a one-way version migration of the owned primary save to exactly two directional version
 * pairs, each with its own evidence version and confirmation prompt. Prepare requests are refused
 * if they carry confirmation or ticks, since the tick comes from the saved file. Candidates on a
 * supported pair are passed on to OwnedWorldReauthorizationPolicy. A prepared plan's echo must
 * match the evidence version and prompt text that belong to its pair.
 */
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>One-way migration of the exact owned primary across a supported game-version pair.
    /// It loads no copy and refuses every request-provided tick.</summary>
    public static class OwnedWorldPrimaryMigrationPolicy
    {
        public const int EvidenceVersion = 5;
        /// <summary>
        /// HasMatchingEcho compares the plan's prompt with this text verbatim, so any edit here
        /// makes plans prepared with the old wording fail.
        /// </summary>
        public const string ConfirmationPrompt =
            "Confirm after reading this prepared plan: migrate only the exact previously owned primary "
            + "save from 0.10.35.29104 to 0.10.35.29131 at the verified candidate tick, preserving its "
            + "owned identity and complete gameplay journal. No other save, import copy, LastExit or "
            + "autosave will be loaded. The unchanged active credential is durably consumed before native "
            + "loading; a crash or failed load after consumption requires investigation, not replay. The "
            + "exact third journal transition must be durable before normal saving issues a new "
            + "target-version credential. Continue?";
        public const int NextPatchEvidenceVersion = 6;
        public const string NextPatchConfirmationPrompt =
            "Confirm after reading this prepared plan: migrate only the exact previously owned primary "
            + "save from 0.10.35.29131 to 0.10.35.29145 at the verified candidate tick, preserving its "
            + "owned identity and complete gameplay journal. No other save, import copy, LastExit or "
            + "autosave will be loaded. The unchanged active credential is durably consumed before native "
            + "loading; a crash or failed load after consumption requires investigation, not replay. The "
            + "exact fourth journal transition must be durable before normal saving issues a new "
            + "target-version credential. Continue?";

        /// <summary>
        /// Only these two directions pass, compared by exact string equality. A reverse pair or a
        /// skip from 29104 straight to 29145 is unsupported.
        /// </summary>
        public static bool IsSupportedPair(string source, string target) =>
            (source == "0.10.35.29104" && target == "0.10.35.29131")
            || (source == "0.10.35.29131" && target == "0.10.35.29145");

        /// <summary>
        /// 29104 to 29131 gives 5, 29131 to 29145 gives 6, and any unsupported pair gives 0. The
        /// target alone tells the two supported pairs apart.
        /// </summary>
        public static int EvidenceVersionFor(string source, string target) =>
            IsSupportedPair(source, target) ? (target == "0.10.35.29145" ? NextPatchEvidenceVersion : EvidenceVersion) : 0;

        /// <summary>
        /// Unsupported pairs yield an empty prompt.
        /// </summary>
        public static string ConfirmationPromptFor(string source, string target) =>
            IsSupportedPair(source, target)
                ? target == "0.10.35.29145" ? NextPatchConfirmationPrompt : ConfirmationPrompt
                : string.Empty;

        /// <summary>
        /// Confirmation and tick fields are refused because prepare only discloses the protected
        /// primary. The tick comes from the save itself.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest request)
            => request.RecoveryMode != "reauthorize_version_changed_primary"
                || request.UserConfirmedInConversation
                || request.MinimumRecoveryGameTick.HasValue || request.ExpectedRecoveryGameTick.HasValue
                ? "Version-changed-primary prepare only discloses the exact protected primary; confirmation belongs to a subsequent commit."
                : null;

        /// <summary>
        /// An unsupported pair is refused here without consulting the reauthorization policy.
        /// </summary>
        public static string ValidateCandidate(long savedTick, string source, string target, OwnedSavePrefixEvidence evidence)
            => IsSupportedPair(source, target)
                ? OwnedWorldReauthorizationPolicy.ValidateCandidate(savedTick, source, evidence)
                : "Only the researched 0.10.35.29104 to 0.10.35.29131 or 0.10.35.29131 to 0.10.35.29145 active-primary migration is supported.";

        /// <summary>
        /// The pair is checked before the version and prompt lookups, so the 0 and empty results
        /// for unsupported pairs can never satisfy this check.
        /// </summary>
        public static bool HasMatchingEcho(PreparedOwnedWorldResumePlan plan)
            => plan.Prepared
               && plan.RecoveryMode == "reauthorize_version_changed_primary"
               && IsSupportedPair(plan.SourceGameVersion, plan.TargetGameVersion)
               && plan.RecoveryEvidenceVersion == EvidenceVersionFor(plan.SourceGameVersion, plan.TargetGameVersion)
               && plan.ExactEmbeddedIdentityVerified
               && plan.CandidateGameTick >= 0 && plan.CandidateGameTick == plan.MinimumGameTick
               && plan.UserConfirmationRequired && !plan.CommitAllowedNow
               && !string.IsNullOrWhiteSpace(plan.ConfirmationDigest)
               && plan.ConfirmationPrompt == ConfirmationPromptFor(plan.SourceGameVersion, plan.TargetGameVersion);
    }
}
