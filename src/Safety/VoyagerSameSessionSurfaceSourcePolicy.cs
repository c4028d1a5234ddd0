/*
 * Decides whether two captured fact snapshots of a paused, write-quarantined game session can be
 * bound into one surface source. TryBind runs Blocker on each snapshot, and Blocker walks a fixed
 * order of checks, returning the first rejection code or null. The checks cover native references,
 * the quarantine, the unresolved original move, the paused order, player and physics state, the
 * target, journey funding and energy, and the recovery window. TryBind then requires that the
 * second capture is a later frame within two seconds, holds the same object references and has an
 * identical Fingerprint. Fingerprint assumes Blocker passed, because it reads nullable values and
 * nested objects without checking them.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Norretro.Bridge.Core.Safety
{
    public static class VoyagerSameSessionSurfaceSourcePolicy
    {
        /// <summary>
        /// Returns true with a binding only when both snapshots pass Blocker and prove a stable
        /// pause. On false, binding is null and rejection holds a code.
        /// </summary>
        public static bool TryBind(
            VoyagerSameSessionSurfaceSourceFacts first,
            VoyagerSameSessionSurfaceSourceFacts second,
            out VoyagerSameSessionSurfaceSourceBinding binding,
            out string rejection)
        {
            // Set first so that every early return leaves the out parameter null.
            binding = null;
            // The first snapshot's code wins when both fail. An empty string means both passed,
            // which the length test below relies on.
            rejection = Blocker(first) ?? Blocker(second) ?? string.Empty;
            if (rejection.Length != 0) return false;
            // A stable pause needs a strictly later render frame, no earlier capture time and at
            // most two seconds between captures. Example: frame 100 at 12:00:00.0 and frame 101 at
            // 12:00:01.5 pass. Equal frames fail, and so does a 2.5 second gap.
            if (second.RenderFrame <= first.RenderFrame ||
                second.CapturedAtUtc < first.CapturedAtUtc ||
                (second.CapturedAtUtc - first.CapturedAtUtc).TotalSeconds > 2)
            {
                rejection = "same_session_surface_stable_pause_unproved";
                return false;
            }
            // References are compared by identity, then every hashed field through the
            // fingerprint. A change to any fingerprinted value between the captures rejects the
            // pair.
            if (!SameReferences(first, second) ||
                Fingerprint(first) != Fingerprint(second))
            {
                rejection = "same_session_surface_frozen_source_changed";
                return false;
            }
            // The binding carries the second snapshot. Its fingerprint equals the first's, as
            // proved just above.
            binding = new VoyagerSameSessionSurfaceSourceBinding(
                second, Fingerprint(second));
            return true;
        }

        /// <summary>
        /// Returns null when every group passes, otherwise the code of the first failing group.
        /// Order matters: later groups dereference values that earlier groups proved non-null (the
        /// session in the move check, the player state before its physics, the fixed delta time
        /// before StopWallPatience).
        /// </summary>
        internal static string Blocker(VoyagerSameSessionSurfaceSourceFacts f)
        {
            if (f == null ||
                f.World == null || f.Player == null ||
                f.Controller == null || f.Rigidbody == null ||
                f.Factory == null || f.NativeSceneBinding == null ||
                f.NativeTransformBinding == null ||
                f.JourneyStore == null || f.OriginalActionRecord == null ||
                !f.ExactNativeReferencesProved ||
                !f.SceneAndColliderOwnershipProved ||
                !f.NativeTransformStillMatches ||
                !f.DurableEvidenceVerified ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(
                    f.JourneySnapshotFingerprint) ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(
                    f.DurableEvidenceFingerprint))
                return "same_session_surface_native_binding_unproved";

            // The session must be loaded, owned, unrestricted, write-blocked and in "quarantined"
            // health, with exactly one blocker whose code marks the write subsystem quarantined. A
            // null multiplier, NaN, infinity or zero is rejected.
            var s = f.Session;
            if (s == null || !s.GameLoaded ||
                !s.OwnedByNorretro ||
                s.AccessRestricted || s.WritesAllowed ||
                s.WriteHealth != "quarantined" ||
                string.IsNullOrWhiteSpace(s.SessionId) ||
                string.IsNullOrWhiteSpace(s.SaveName) ||
                string.IsNullOrWhiteSpace(s.GameVersion) ||
                s.PeacefulMode != "confirmed_peaceful" ||
                s.SandboxMode != "confirmed_disabled" ||
                !s.ResourceMultiplier.HasValue ||
                !Finite(s.ResourceMultiplier.Value) ||
                s.ResourceMultiplier.Value <= 0 ||
                s.LocalPlanetId == null ||
                s.LocalPlanetId.Value <= 0 ||
                s.GameTick == null || s.GameTick.Value < 0 ||
                s.Revision <= 0 || s.WriteBlockers == null ||
                s.WriteBlockers.Count != 1 || s.WriteBlockers[0] == null ||
                s.WriteBlockers[0].Code != "WRITE_SUBSYSTEM_QUARANTINED")
                return "same_session_surface_quarantine_unproved";

            var move = f.OriginalMove;
            // Read through a conditional so a null move reaches the rejection below instead of
            // throwing.
            var failure = move == null ? null : move.NativeFirstFailure;
            // The move must be the terminal, unsucceeded, outcome-unknown move named by the
            // session's quarantine action id, with a first failure at the stop stage. That failure
            // must show the ground-sphere predicate as "false" and the order-absent observation as
            // "true". Ticks must run started ≥ 0, completed ≥ started, completed ≤ session tick.
            // Example: started 100, completed 160, session tick 200 passes; completed 210 fails.
            // The blocker message must equal the move message.
            if (move == null ||
                !move.Terminal || move.Succeeded ||
                move.State != "outcome_unknown" ||
                move.ActionKind != "move" ||
                move.FailureKind != "voyager_local_native_tail_unproved" ||
                move.ReconciledFromOutcomeUnknown ||
                !Guid.TryParse(move.ActionId, out _) ||
                !Guid.TryParse(move.IdempotencyKey, out _) ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(
                    move.BeforeStateHash) ||
                string.IsNullOrWhiteSpace(move.Message) ||
                failure == null ||
                failure.Code != "voyager_local_native_tail_unproved" ||
                failure.Stage != "original_move_stop_pre_player" ||
                failure.FactsState != "observed" ||
                failure.FirstFailedPredicate != "strict_ground_sphere" ||
                failure.CapturedAtGameTick !=
                    move.CompletedAtGameTick ||
                !failure.CapturedAtUtc.HasValue ||
                failure.Predicates == null ||
                failure.Observations == null ||
                failure.Values == null ||
                !failure.Predicates.TryGetValue(
                    "strict_ground_sphere", out var gate) ||
                gate != "false" ||
                !failure.Observations.TryGetValue(
                    "original_order_absent", out var absent) ||
                absent != "true" ||
                failure.Predicates.Any(kv => kv.Value == null) ||
                failure.Observations.Any(kv => kv.Value == null) ||
                failure.Values.Any(kv =>
                    kv.Value.HasValue && !Finite(kv.Value.Value)) ||
                move.ActionId != s.WriteQuarantineActionId ||
                move.SessionId != s.SessionId ||
                move.PlanetId != s.LocalPlanetId ||
                move.StartedAtGameTick == null ||
                move.StartedAtGameTick.Value < 0 ||
                move.CompletedAtGameTick == null ||
                move.CompletedAtGameTick.Value <
                    move.StartedAtGameTick.Value ||
                move.CompletedAtGameTick.Value > s.GameTick ||
                s.WriteBlockers[0].Message != move.Message)
                return "same_session_surface_original_move_unproved";

            // Both captures must come from a natively paused frame, with a capture time set, no
            // other active actions and idle input.
            if (f.NativePaused != true || f.RenderFrame < 0 ||
                f.CapturedAtUtc == default ||
                !f.NoOtherActiveActions || !f.NativeInputIdle)
                return "same_session_surface_paused_order_unproved";

            // The player snapshot must come from the same session, planet and tick. The player
            // must be alive on the planet and drifting, not flying, sailing or in transit, with an
            // empty hand and an empty handcraft queue. Every drone must be idle and alive, with no
            // pending targets. The stored state hash must also recompute.
            var p = f.PlayerState;
            if (p == null || p.SessionId != s.SessionId ||
                p.PlanetId != s.LocalPlanetId ||
                p.CapturedAtGameTick != s.GameTick ||
                !p.IsAlive || !p.IsOnPlanet || p.IsFlying ||
                p.IsSailing || p.MovementState != "Drift" ||
                p.SpaceTransit != null || p.InHandItem != null ||
                p.HandcraftQueue == null || p.HandcraftQueue.Count != 0 ||
                p.ConstructionDrones == null ||
                p.ConstructionDrones.ActiveObservationsComplete != true ||
                p.ConstructionDrones.Working != 0 ||
                p.ConstructionDrones.Idle != p.ConstructionDrones.Total ||
                p.ConstructionDrones.Alive != p.ConstructionDrones.Total ||
                p.ConstructionDrones.PendingBuildTargets != 0 ||
                p.ConstructionDrones.PendingRepairTargets != 0 ||
                p.StateHashVersion != 1 || !Finite(p.Position) ||
                !PlayerHashMatches(p))
                return "same_session_surface_player_unproved";

            // The pose counts as frozen only with every velocity exactly zero and a controller
            // vertical speed of exactly 0. Player speed must be finite and within 0 to 0.15.
            // FixedDeltaTimeSeconds and ControllerVerticalSpeed are proved non-null here, and
            // StopWallPatience and Fingerprint read .Value on them later.
            var n = p.NativePhysics;
            if (n == null || n.State != "observed" ||
                n.SimulationMode != "FixedUpdate" ||
                n.AutoSimulation != true ||
                n.AutoSyncTransforms == null ||
                n.FixedDeltaTimeSeconds == null ||
                n.GroundContact == null ||
                n.GroundContact.State != "observed" ||
                n.GroundContact.CapturedAtGameTick !=
                    s.GameTick ||
                n.GroundContact.CheckSphereHit == null ||
                n.GroundContact.QueriesHitTriggers == null ||
                n.UseGravity == null ||
                string.IsNullOrWhiteSpace(n.Constraints) ||
                string.IsNullOrWhiteSpace(n.CollisionDetectionMode) ||
                n.SameDefaultPhysicsScene != true ||
                n.CollidersComplete != true ||
                n.CollidersTruncated != false ||
                n.IsKinematic != false || n.DetectCollisions != true ||
                n.ControllerMovementStateInFrame != "Drift" ||
                n.CurrentOrderPresent != false ||
                n.QueuedOrderCount != 0 ||
                !Zero(n.Velocity) || !Zero(n.WalkRtsVelocity) ||
                !Zero(n.DriftRtsVelocity) ||
                !Zero(n.WalkManualVelocity) ||
                !Zero(n.DriftManualVelocity) ||
                !Zero(f.RigidbodyVelocity) ||
                !Zero(f.RigidbodyAngularVelocity) ||
                n.ControllerVerticalSpeed == null ||
                n.ControllerVerticalSpeed.Value != 0f ||
                !Finite(p.Speed) || p.Speed < 0f || p.Speed > 0.15f)
                return "same_session_surface_frozen_pose_unproved";

            if (!ValidTarget(p.Position, f.Target))
                return "same_session_surface_target_or_support_unproved";

            // The journey id must parse as a GUID and match the expected id. Funding must agree
            // with the session tick, the capture time and the player's core energy. Its patience
            // must equal the value StopWallPatience derives from the fixed delta time.
            if (!Guid.TryParse(f.JourneyId, out _) ||
                f.JourneyId != f.ExpectedJourneyId ||
                f.Funding == null ||
                f.Funding.OriginalJourney == null ||
                f.Funding.GameTick != s.GameTick ||
                f.Funding.NowUtc != f.CapturedAtUtc ||
                f.Funding.CoreEnergyJoules !=
                    p.CoreEnergy ||
                f.Funding.StopWallPatienceSeconds !=
                    VoyagerActiveMoveGroundGapPolicy.StopWallPatience(
                        n.FixedDeltaTimeSeconds.Value))
                return
                    "same_session_surface_original_reserve_unproved";

            // Cost inputs must be proved, and independent debits either excluded or budgeted.
            // Optional figures must be null or finite and non-negative. When budgeted, all three
            // must be present, and the independent figure may not exceed the per-tick total.
            // Example: per-tick 50 with independent 60 fails.
            var c = p.NativeLocalControlEnergy;
            if (c == null || !c.CostInputsProved ||
                (!c.IndependentDebitsExcluded &&
                    !c.IndependentDebitsBudgeted) ||
                string.IsNullOrWhiteSpace(c.Basis) ||
                !Known(c.PerNativeTickEnergyUpperJoules) ||
                !KnownIfPresent(c.IndependentEnergyPerNativeTickUpperJoules) ||
                !KnownIfPresent(c.ShieldRechargeEnergyPerNativeTickUpperJoules) ||
                !KnownIfPresent(c.LaserRechargeEnergyPerNativeTickUpperJoules) ||
                (c.IndependentDebitsBudgeted &&
                    (!Known(c.IndependentEnergyPerNativeTickUpperJoules) ||
                     !Known(c.ShieldRechargeEnergyPerNativeTickUpperJoules) ||
                     !Known(c.LaserRechargeEnergyPerNativeTickUpperJoules) ||
                     c.IndependentEnergyPerNativeTickUpperJoules >
                         c.PerNativeTickEnergyUpperJoules)))
                return "same_session_surface_original_reserve_unproved";
            // The journey must have no saved landing anchor or binding, and a last-landed tick no
            // later than the move start. Example: landed 90 and started 100 passes. Funding's
            // per-tick energy must equal the proved upper bound.
            if (f.Funding.OriginalJourney.SavedLandingAccountingAnchorGameTick != null ||
                f.Funding.OriginalJourney.SavedLandingSourceBindingProved ||
                f.Funding.OriginalJourney.LastLandedGameTick == null ||
                move.StartedAtGameTick <
                    f.Funding.OriginalJourney.LastLandedGameTick ||
                f.Funding.PerNativeTickEnergyJoules !=
                    c.PerNativeTickEnergyUpperJoules)
                return "same_session_surface_original_reserve_unproved";

            var j = f.Funding.OriginalJourney;
            // Both original times must carry a zero offset, with the deadline after issue and
            // issue no later than capture. The journey's own deadline must be set and also carry a
            // zero offset.
            if (f.OriginalJourneyIssuedAtUtc == default ||
                f.OriginalJourneyIssuedAtUtc.Offset != TimeSpan.Zero ||
                f.OriginalJourneyDeadlineUtc.Offset != TimeSpan.Zero ||
                f.OriginalJourneyDeadlineUtc <=
                    f.OriginalJourneyIssuedAtUtc ||
                f.OriginalJourneyIssuedAtUtc > f.CapturedAtUtc ||
                j.JourneyDeadlineUtc == default ||
                j.JourneyDeadlineUtc.Offset != TimeSpan.Zero)
                return "same_session_surface_original_window_unproved";
            // With a proposed deadline, the proposal is validated. Without one, the original
            // window must leave more than the return reserve.
            if (f.ProposedRecoveryDeadlineUtc.HasValue)
            {
                var proposed = f.ProposedRecoveryDeadlineUtc.Value;
                // Built with fixed parameters so that ProposalBlocker judges only the proposed
                // deadline against the original window.
                var defaultProposal =
                    new VoyagerRecoveryWindowProposal(
                        proposed, "continue_original_finite_task",
                        600,
                        20.0,
                        0, null);
                // The proposal must be UTC and fall strictly after both the journey deadline and
                // the original deadline, and ProposalBlocker must return null.
                if (f.CapturedAtUtc.Offset != TimeSpan.Zero ||
                    proposed.Offset != TimeSpan.Zero ||
                    proposed <= j.JourneyDeadlineUtc ||
                    proposed <= f.OriginalJourneyDeadlineUtc ||
                    VoyagerRecoveryWindowPolicy.ProposalBlocker(
                        defaultProposal, f.CapturedAtUtc,
                        f.OriginalJourneyIssuedAtUtc,
                        f.OriginalJourneyDeadlineUtc,
                        j.ReturnReserveGameTicks) != null)
                    return
                        "same_session_surface_proposed_window_invalid";
                if (!VoyagerSurfaceRecoveryPolicy.ProspectiveWindowReserveAllows(
                    f.Funding, proposed))
                    return
                        "same_session_surface_proposed_window_reserve_unproved";
            }
            else
            {
                // True when time left until the journey deadline fits within the return reserve in
                // seconds (ticks / 60), plus patience, plus one tick. Example: reserve 3600 ticks
                // (60 s) with patience 2 s. A deadline 61 s away gives 61 ≤ 62.017, so it is
                // rejected. A deadline 120 s away goes on to OriginalReserveAllows. A reserve
                // outside 3600–108000 or patience outside 1–5 makes this false.
                var basicWall =
                    j.ReturnReserveGameTicks >= 3600 &&
                    j.ReturnReserveGameTicks <= 108000 &&
                    j.NowUtc == f.CapturedAtUtc &&
                    Finite(f.Funding.StopWallPatienceSeconds) &&
                    f.Funding.StopWallPatienceSeconds >= 1 &&
                    f.Funding.StopWallPatienceSeconds <= 5 &&
                    ((j.JourneyDeadlineUtc - f.CapturedAtUtc)
                        .TotalSeconds <=
                    j.ReturnReserveGameTicks / 60.0 +
                    f.Funding.StopWallPatienceSeconds +
                    1.0 / 60.0);
                if (basicWall)
                    return
                        "same_session_surface_original_wall_reserve_unproved";
                if (!VoyagerSurfaceRecoveryPolicy.OriginalReserveAllows(
                        f.Funding))
                    return
                        "same_session_surface_original_reserve_unproved";
            }
            return null;
        }

        /// <summary>
        /// Compares by identity, not equality, so equal but distinct objects count as a changed
        /// source.
        /// </summary>
        private static bool SameReferences(
            VoyagerSameSessionSurfaceSourceFacts a,
            VoyagerSameSessionSurfaceSourceFacts b)
        {
            return ReferenceEquals(a.World, b.World) &&
                ReferenceEquals(a.Player, b.Player) &&
                ReferenceEquals(a.Controller, b.Controller) &&
                ReferenceEquals(a.Rigidbody, b.Rigidbody) &&
                ReferenceEquals(a.Factory, b.Factory) &&
                ReferenceEquals(
                    a.NativeSceneBinding, b.NativeSceneBinding) &&
                ReferenceEquals(
                    a.NativeTransformBinding,
                    b.NativeTransformBinding) &&
                ReferenceEquals(a.JourneyStore, b.JourneyStore) &&
                ReferenceEquals(
                    a.OriginalActionRecord, b.OriginalActionRecord);
        }

        /// <summary>
        /// Precondition: Blocker returned null for f. Without that, the .Value reads and nested
        /// dereferences here can throw. The argument order is part of the hash, so reordering or
        /// inserting fields changes every fingerprint.
        /// </summary>
        internal static string Fingerprint(
            VoyagerSameSessionSurfaceSourceFacts f)
        {
            var s = f.Session;
            var move = f.OriginalMove;
            var p = f.PlayerState;
            var n = p.NativePhysics;
            var j = f.Funding.OriginalJourney;
            var target = f.Target;
            var c = p.NativeLocalControlEnergy;
            const string Version =
                "same-session-surface-source-v1";
            // A missing proposed deadline is passed as a null long, distinct from any tick count.
            return CanonicalStateHash.Combine(Version,
                s.SessionId, s.SaveName, s.GameVersion,
                s.PeacefulMode, s.SandboxMode,
                F(s.ResourceMultiplier.Value), s.LocalPlanetId,
                s.GameTick, s.Revision,
                s.WriteQuarantineActionId,
                s.WriteBlockers[0].Message,
                move.ActionId, move.IdempotencyKey,
                move.BeforeStateHash, move.StartedAtGameTick,
                move.CompletedAtGameTick,
                FailureFingerprint(move.NativeFirstFailure),
                f.JourneyId, f.JourneySnapshotFingerprint,
                f.DurableEvidenceFingerprint,
                f.OriginalJourneyIssuedAtUtc.UtcDateTime.Ticks,
                f.OriginalJourneyDeadlineUtc.UtcDateTime.Ticks,
                f.ProposedRecoveryDeadlineUtc == null
                    ? (long?)null
                    : f.ProposedRecoveryDeadlineUtc.Value.UtcDateTime
                        .Ticks,
                p.StateHash, CanonicalStateHash.Player(p),
                V(p.Position), p.MovementState, F(p.Speed),
                n.ControllerMovementStateInFrame,
                n.AutoSimulation, n.AutoSyncTransforms,
                F(n.FixedDeltaTimeSeconds.Value),
                n.GroundContact.QueriesHitTriggers,
                n.GroundContact.CheckSphereHit,
                n.UseGravity, n.Constraints,
                n.CollisionDetectionMode,
                V(n.Velocity), V(n.WalkRtsVelocity),
                V(n.DriftRtsVelocity), V(n.WalkManualVelocity),
                V(n.DriftManualVelocity),
                V(f.RigidbodyVelocity),
                V(f.RigidbodyAngularVelocity),
                F(n.ControllerVerticalSpeed.Value),
                c.Basis, c.IndependentDebitsExcluded,
                c.IndependentDebitsBudgeted,
                OptionalD(c.IndependentEnergyPerNativeTickUpperJoules),
                OptionalD(c.ShieldRechargeEnergyPerNativeTickUpperJoules),
                OptionalD(c.LaserRechargeEnergyPerNativeTickUpperJoules),
                V(target), j.CurrentGameTick, j.LastLandedGameTick,
                j.SpentGameTicks, j.MaximumGameTicks,
                j.ReturnReserveGameTicks, j.WorkGameTicks,
                j.TailGameTicks, j.JourneyDeadlineUtc.UtcDateTime.Ticks,
                D(j.AvailableLoadedEnergyJoules.Value),
                D(j.LockedReturnFloorJoules.Value), j.NativeWarperCount,
                j.OriginalExtraWarperReserve,
                D(f.Funding.CoreEnergyJoules.Value),
                D(f.Funding.PerNativeTickEnergyJoules.Value),
                D(f.Funding.StopWallPatienceSeconds));
        }

        /// <summary>
        /// The target is valid when the source radius is at least 1, the two radii differ by at
        /// most 4 and the points are at least 1 apart. Example: source (0,100,0) and target
        /// (3,101,0) give radii 100 and about 101.04 and a distance of about 3.16, so the target is
        /// valid.
        /// </summary>
        private static bool ValidTarget(
            Norretro.Contracts.Factory.Vector3Snapshot source,
            Norretro.Contracts.Factory.Vector3Snapshot target)
        {
            if (!Finite(source) || !Finite(target)) return false;
            var sourceLength = Length(source);
            var targetLength = Length(target);
            // Differences are taken in double rather than float.
            var dx = (double)source.X - target.X;
            var dy = (double)source.Y - target.Y;
            var dz = (double)source.Z - target.Z;
            var distance = Math.Sqrt(dx * dx + dy * dy +
                dz * dz);
            return sourceLength >= 1 &&
                Math.Abs(sourceLength - targetLength) <= 4 &&
                distance >= 1 &&
                !double.IsNaN(distance) &&
                !double.IsInfinity(distance);
        }

        private static double Length(
            Norretro.Contracts.Factory.Vector3Snapshot p)
        {
            return Math.Sqrt((double)p.X * p.X + (double)p.Y * p.Y +
                (double)p.Z * p.Z);
        }

        /// <summary>
        /// Requires exact zeros. Negative zero compares equal to 0, so it passes.
        /// </summary>
        private static bool Zero(
            Norretro.Contracts.Factory.Vector3Snapshot p)
        {
            return Finite(p) && p.X == 0 && p.Y == 0 && p.Z == 0;
        }

        /// <summary>
        /// Recomputes the action hash and compares it with the stored one. Any exception during
        /// hashing counts as a mismatch rather than escaping Blocker.
        /// </summary>
        private static bool PlayerHashMatches(
            Norretro.Contracts.Players.PlayerStateSnapshot p)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(p.StateHash) &&
                    p.StateHash == CanonicalStateHash.PlayerAction(p);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each dictionary's count goes in before its entries, and entries are sorted by ordinal
        /// key. That way enumeration order cannot change the hash and entries cannot shift between
        /// groups.
        /// </summary>
        private static string FailureFingerprint(
            Norretro.Contracts.Players
                .NativeResumeFailureSnapshot failure)
        {
            var parts = new System.Collections.Generic.List<object>
            {
                failure.Code, failure.FirstFailedPredicate, failure.Stage,
                failure.CapturedAtGameTick, failure.CapturedAtUtc,
                failure.FactsState, failure.Predicates.Count
            };
            foreach (var item in failure.Predicates.OrderBy(
                p => p.Key, StringComparer.Ordinal))
            {
                parts.Add(item.Key);
                parts.Add(item.Value);
            }
            parts.Add(failure.Observations.Count);
            foreach (var item in failure.Observations.OrderBy(
                p => p.Key, StringComparer.Ordinal))
            {
                parts.Add(item.Key);
                parts.Add(item.Value);
            }
            parts.Add(failure.Values.Count);
            foreach (var item in failure.Values.OrderBy(
                p => p.Key, StringComparer.Ordinal))
            {
                parts.Add(item.Key);
                // Null values stay null. Present values use the round-trip double format.
                parts.Add(item.Value == null
                    ? null
                    : D(item.Value.Value));
            }
            return CanonicalStateHash.Combine(
                "same-session-original-move-failure-v1",
                parts.ToArray());
        }

        /// <summary>
        /// A null vector counts as not finite.
        /// </summary>
        private static bool Finite(
            Norretro.Contracts.Factory.Vector3Snapshot p)
        {
            return p != null && Finite(p.X) && Finite(p.Y) && Finite(p.Z);
        }
        private static bool Finite(float x)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x);
        }
        private static bool Finite(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }
        /// <summary>
        /// Known means present, finite and non-negative. KnownIfPresent also accepts null.
        /// </summary>
        private static bool Known(double? x)
        {
            return x != null && Finite(x.Value) && x.Value >= 0;
        }
        private static bool KnownIfPresent(double? x)
        {
            return x == null || Known(x);
        }
        /// <summary>
        /// Round-trip format under the invariant culture, so the hash input never depends on the
        /// machine's culture.
        /// </summary>
        private static string F(float x)
        {
            return x.ToString(
                "R", CultureInfo.InvariantCulture);
        }
        private static string D(double x)
        {
            return x.ToString(
                "R", CultureInfo.InvariantCulture);
        }
        private static string OptionalD(double? x)
        {
            return x == null ? null : D(x.Value);
        }
        /// <summary>
        /// Components are joined with commas in X, Y, Z order.
        /// </summary>
        private static string V(
            Norretro.Contracts.Factory.Vector3Snapshot p)
        {
            return F(p.X) + "," + F(p.Y) + "," + F(p.Z);
        }
    }
}
