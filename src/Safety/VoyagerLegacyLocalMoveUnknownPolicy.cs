/*
 * Decides whether a prepared default-LastExit resume may rely on caller-supplied legacy evidence
 * about one unknown-outcome Move. ValidateRequest first requires both request inputs and checks
 * that they bind the same JSON through HashEvidence. Blocker then compares the parsed capture and
 * its binding against the current flight facts, returning the first failing code. If every check
 * passes, Blocker defers to the shared remaining-journey check. HasMatchingEcho afterwards
 * confirms that the prepared plan echoes the evidence hash and the exact Disclosure text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    // Adapter for the legacy v0.4/v0.5 prepared default-LastExit tail. Its only
    // accepted evidence relation is the current Native Flight ticket/checkpoint/journal
    // plus caller-supplied protected bytes of the original unknown Move's public capture.
    // Native ExitGameModal cannot authenticate that old remote start/end or prove the
    // original resolver outcome; the action remains outcome_unknown. Fresh
    // target/scene/energy preconditions are deliberately re-checked by the normal
    // first-tick world and action policy.
    public static class VoyagerLegacyLocalMoveUnknownPolicy
    {
        /// <summary>
        /// Bound measured in UTF-8 bytes, which is 64 KiB; HashEvidence returns null above it, so
        /// ValidateRequest rejects oversized evidence.
        /// </summary>
        public const int MaximumUtf8Bytes = 65_536;
        public const string LegacySourceSha = "12e6dfcaaae923c844cc3ae0c2b66c185537b93a";
        /// <summary>
        /// HasMatchingEcho requires this exact text inside the plan's confirmation prompt, so any
        /// edit to it changes which prepared plans are accepted.
        /// </summary>
        public const string Disclosure = "Legacy action kind, failure and source-product revision are caller-attested from protected original public captures; Native cannot authenticate those old raw responses or prove the original outcome. The original Move remains outcome_unknown, never known failed or completed. This hash binds bytes, not their truth. Current Native ticket, LastExit, primary, successful checkpoint, Journal and remaining journey are independently checked; fresh first-tick ground/scene/energy admission remains mandatory.";

        /// <summary>
        /// Either non-empty field switches the legacy path on; ValidateRequest then requires both,
        /// so supplying only one is rejected rather than ignored.
        /// </summary>
        public static bool HasEvidence(PrepareOwnedWorldResumeRequest r) =>
            !string.IsNullOrEmpty(r.LegacyLocalMoveUnknownEvidenceJson) ||
            !string.IsNullOrEmpty(r.ExpectedLegacyLocalMoveUnknownEvidenceHash);

        /// <summary>
        /// Accepts only the 64 lowercase hex digits HashEvidence emits, so an uppercase digest
        /// fails even if it names the same bytes.
        /// </summary>
        public static bool IsHash(string value) =>
            value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        public static string HashEvidence(string json)
        {
            // A quick check before encoding: UTF-8 never yields fewer bytes than there are UTF-16
            // chars, so a longer string cannot fit. The byte check after encoding is the real
            // bound.
            if (json == null || json.Length == 0 || json.Length > MaximumUtf8Bytes) return null;
            try
            {
                // No BOM, and invalid UTF-16 such as a lone surrogate throws; the catch below
                // turns that into null, so malformed text never gets a digest.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(json);
                if (bytes.Length > MaximumUtf8Bytes) return null;
                // Lowercase hex of the SHA-256 digest with BitConverter's dashes removed, the same
                // form IsHash accepts.
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
            catch (EncoderFallbackException) { return null; }
        }

        /// <summary>
        /// Returns null when there is no legacy evidence or when it validates, otherwise a message.
        /// A well-formed expected hash paired with null JSON fails, because HashEvidence(null) is
        /// null.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r)
        {
            if (!HasEvidence(r)) return null;
            // The legacy path is exclusive: no other recovery mode, no prior failed-resume
            // witness, no remote recovery fingerprint.
            if (r.RecoveryMode != "default" || OwnedWorldRecoveryPolicy.HasPriorFailedResumeWitness(r) || !string.IsNullOrEmpty(r.ExpectedRemoteRecoveryContextFingerprint))
                return "Legacy local-Move-unknown evidence is default LastExit only and cannot borrow prior failed-resume witnesses or another recovery mode.";
            if (!IsHash(r.ExpectedLegacyLocalMoveUnknownEvidenceHash) || HashEvidence(r.LegacyLocalMoveUnknownEvidenceJson) != r.ExpectedLegacyLocalMoveUnknownEvidenceHash)
                return "Both legacy evidence inputs must bind the same immutable UTF-8 JSON of at most64KiB by its lowercase SHA256; paths are not accepted.";
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order (flight facts, capture, session snapshot, protected digests)
        /// and return the first failing code. Ticks must chain: landed 1000, started 1200,
        /// completed 1300, session 1350 and source 1400 pass, but a session tick of 1250 fails.
        /// </summary>
        public static string Blocker(LegacyLocalMoveUnknownCapture c, LegacyLocalMoveUnknownBinding b, VoyagerRemoteResumeFacts f)
        {
            // Direct adapter compositions that omit the default-tail facts stop here
            // before evaluating capture data.
            if (!f.DefaultLastExit || !f.ExactOwnedIdentityAndVersion || !f.Peaceful || !f.FullSourceAndPrimaryEvidence ||
                !f.ExactDurableJourneyAndCheckpoint || !f.OriginalJournalCheckpointPresent ||
                !b.RemotePlanetId.HasValue || b.RemotePlanetId.Value <= 0)
                return "legacy_local_move_native_provenance_unproved";
            var a = c.Action; var s = c.Session;
            // The capture must describe exactly the quarantined Move: terminal, not succeeded,
            // outcome_unknown, never reconciled, with GUID ids and the binding's action, session
            // and planet.
            if (c.SourceProductSha != LegacySourceSha || !c.CaptureAttested || a == null || s == null || a.ActionKind != "move" || a.State != "outcome_unknown" || !a.Terminal || a.Succeeded || a.FailureKind != "voyager_local_native_tail_unproved" || a.ReconciledFromOutcomeUnknown ||
                !Guid.TryParse(a.ActionId, out _) || !Guid.TryParse(a.IdempotencyKey, out _) || string.IsNullOrEmpty(a.BeforeStateHash) ||
                a.ActionId != b.QuarantineActionId || a.ActionId == b.SuccessfulFlightActionId || a.SessionId != b.SourceSessionId || a.PlanetId != b.RemotePlanetId ||
                !a.StartedAtGameTick.HasValue || !a.CompletedAtGameTick.HasValue || a.StartedAtGameTick.Value < f.LastLandedGameTick || a.CompletedAtGameTick.Value < a.StartedAtGameTick.Value)
                return "legacy_local_move_caller_capture_unproved";
            // The source session must still be loaded, owned and write-quarantined by this very
            // action. It must not have been loaded from a flight checkpoint, and its last owned
            // save must sit at the primary tick.
            if (!s.GameLoaded || !s.OwnedByNorretro || s.WritesAllowed || s.WriteHealth != "quarantined" ||
                s.CurrentSessionLoadedFromFlightCheckpoint || s.WriteQuarantineActionId != a.ActionId ||
                s.SessionId != b.SourceSessionId || s.SaveName != b.OwnedSaveName || s.GameVersion != b.NativeVersion ||
                s.LocalPlanetId != b.RemotePlanetId || !s.GameTick.HasValue || s.GameTick.Value < a.CompletedAtGameTick.Value ||
                s.GameTick.Value < f.TicketMinimumGameTick || f.SourceGameTick < s.GameTick.Value || s.LastOwnedSaveGameTick != f.PrimaryGameTick)
                return "legacy_local_move_source_snapshot_mismatch";
            // The ticket, journey, checkpoint and journal digests must be well-formed and match
            // the binding, so any change to the protected files blocks.
            if (!IsHash(c.TicketSha256) || !IsHash(c.JourneySha256) || !IsHash(c.CheckpointSha256) || !IsHash(c.JournalSha256) ||
                b.CredentialRawFingerprint != CanonicalStateHash.Combine("remote-active-credential-raw-v1", c.TicketSha256, c.TicketSha256) ||
                c.JourneySha256 != b.JourneySha256 || c.CheckpointSha256 != b.CheckpointSha256 || c.JournalSha256 != b.JournalSha256)
                return "legacy_local_move_protected_snapshot_changed";
            // Once the legacy checks pass, the shared remaining-journey check decides, and its
            // result is returned unchanged.
            return VoyagerRemoteResumePolicy.RemainingJourneyBlocker(f, null);
        }

        /// <summary>
        /// The echo also re-runs ValidateRequest and requires a prepared default plan that needs
        /// user confirmation, cannot commit yet, has no prior-failure provenance, and whose
        /// candidate tick equals its minimum tick.
        /// </summary>
        public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p) =>
            HasEvidence(r) && ValidateRequest(r) == null && p.Prepared && p.RecoveryMode == "default" &&
            p.LegacyLocalMoveUnknownProvenanceUsed && p.LegacyLocalMoveUnknownKindCallerAttested && !p.NativeOriginalOutcomeProved &&
            p.LegacyLocalMoveUnknownEvidenceHash == r.ExpectedLegacyLocalMoveUnknownEvidenceHash &&
            !p.PriorFailedResumeProvenanceUsed && !p.PriorFailedResumeV2ProvenanceUsed && !p.PriorFailedResumeV3ProvenanceUsed &&
            !p.PriorActionTerminalFailureAttested && !p.FailedRemoteLastExitReauthorizationUsed && p.ExactEmbeddedIdentityVerified &&
            p.UserConfirmationRequired && !p.CommitAllowedNow && p.RecoveryEvidenceVersion >= 1 && p.OriginalJourneyDeadlineUtc.HasValue &&
            !string.IsNullOrEmpty(p.PlanToken) && p.CandidateGameTick.HasValue && p.CandidateGameTick.Value == p.MinimumGameTick &&
            OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(p.ConfirmationDigest) && p.ConfirmationPrompt != null && p.ConfirmationPrompt.Contains(Disclosure);
    }
}
