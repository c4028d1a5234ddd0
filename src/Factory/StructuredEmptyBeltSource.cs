/*
 * Defines the evidence records for structured construction: an empty belt source that a new belt
 * chain extends, native endpoint identities, step connections, and the bridge's control state for
 * one paid construction window. Each record reduces its fields to a canonical hash through
 * CanonicalStateHash.Combine under a versioned label, and the belt source and endpoint validate by
 * throwing InvalidDataException before hashing. The control state holds a window's phase, clocks
 * and drain evidence. RequestStop opens a drain, then RecordDisabledNativeFactoryPass and
 * TryMarkPhysicalIdle record the barrier evidence in that order. RemainingWorkGameTicks,
 * CanReadmitPaidPending and RenewObservationLease read both clocks to decide what a later
 * observation may do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norretro.Contracts.Factory;
using Norretro.Bridge.Core.Safety;

namespace Norretro.Bridge.Core.Factory
{
    /// <summary>One exact NEW belt tail extending an idle empty visible source.</summary>
    public sealed class StructuredEmptyBeltSource
    {
        public int ObjectId { get; set; }
        public string BindingHash { get; set; } = string.Empty;
        public string CargoHash { get; set; } = string.Empty;
        public string CompletionTopologyHash { get; set; } = string.Empty;
        public int CargoStackCount { get; set; }

        /// <summary>
        /// The current cargo stack count must be zero, and Hash already forces the stored one to
        /// zero. Hash strings are compared through BeltSourceReusePolicy.SameEvidence.
        /// </summary>
        public bool MatchesCurrent(int objectId, string bindingHash, string cargoHash,
            string completionTopologyHash, int cargoStackCount)
        {
            // The returned hash is discarded; the call is kept so that invalid stored evidence
            // throws instead of quietly failing to match.
            Hash();
            return ObjectId == objectId && cargoStackCount == 0 &&
                   BeltSourceReusePolicy.SameEvidence(BindingHash, bindingHash) &&
                   BeltSourceReusePolicy.SameEvidence(CargoHash, cargoHash) &&
                   BeltSourceReusePolicy.SameEvidence(CompletionTopologyHash,
                       completionTopologyHash);
        }

        /// <summary>
        /// Rejects a non-positive object id, a non-zero stack count, or any hash that is not a
        /// canonical fingerprint, then combines all five fields under a versioned label, so
        /// CargoStackCount is always 0 in the hashed value.
        /// </summary>
        public string Hash()
        {
            if (ObjectId <= 0 || CargoStackCount != 0 ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(BindingHash) ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(CargoHash) ||
                !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(CompletionTopologyHash))
                throw new InvalidDataException("Invalid empty belt source evidence.");
            return CanonicalStateHash.Combine("structured-empty-belt-source-evidence-v1", ObjectId,
                BindingHash, CargoHash, CompletionTopologyHash, CargoStackCount);
        }

        /// <summary>
        /// Accepts only a belt binding whose single endpoint is this source object, with no
        /// destination object, a native check that ran and passed, at least two site objects all
        /// with item id 2001, and no existing connection on the source's slot 0. The first step
        /// must feed from this object, slot 0 into slot 1, and the last step must output to no
        /// existing object.
        /// </summary>
        public void Validate(StructuredConstructionBinding binding, BlueprintSiteSnapshot site)
        {
            // Validates this record's own evidence first, so a malformed source fails before the
            // binding is inspected.
            Hash();
            // Steps is indexed directly here, so the binding must hold at least one step.
            if (!site.NativeCheckPerformed || !site.NativeCheckPassed || binding.Kind != "belt" ||
                binding.SourceObjectId != ObjectId || binding.DestinationObjectId != 0 ||
                site.Objects.Count < 2 || site.Objects.Any(o => o.ItemId != 2001) ||
                binding.Endpoints.Count != 1 || binding.Endpoints[0].ObjectId != ObjectId ||
                binding.Endpoints[0].ItemId != 2001 ||
                binding.Endpoints[0].ExistingConnections.Any(c => c.Slot == 0) ||
                binding.Steps[0].InputObjectId != ObjectId || binding.Steps[0].InputStepIndex != -1 ||
                binding.Steps[0].InputFromSlot != 0 || binding.Steps[0].InputToSlot != 1 ||
                binding.Steps[binding.Steps.Count - 1].OutputObjectId != 0)
                throw new InvalidDataException(
                    "Empty source extension requires one exact existing open belt tail and only new output objects.");
            // Checks that the steps form one straight chain: step i reads from step i-1, or from
            // this object when i is 0, always slot 0 into slot 1, and writes to step i+1 with no
            // existing output object. Example with three steps: step 0 has input -1 from ObjectId
            // and output 1, step 1 has input 0 and output 2, and step 2 has input 1 and output -1.
            // OutputToSlot must be 1 on every step but the last, whose target slot is not checked.
            for (int i = 0; i < binding.Steps.Count; i++)
            {
                var c = binding.Steps[i];
                if (c.InputStepIndex == (i == 0 ? -1 : i - 1) &&
                    c.InputObjectId == (i == 0 ? ObjectId : 0) &&
                    c.InputFromSlot == 0 && c.InputToSlot == 1 &&
                    c.OutputStepIndex == (i + 1 < binding.Steps.Count ? i + 1 : -1) &&
                    c.OutputObjectId == 0 && c.OutputFromSlot == 0 &&
                    (i + 1 >= binding.Steps.Count || c.OutputToSlot == 1)) continue;
                throw new InvalidDataException(
                    "Empty source extension requires the exact directed NEW belt chain.");
            }
        }
    }

    /// <summary>One exact native endpoint identity and its primitive connection records.</summary>
    public sealed class StructuredConstructionEndpoint
    {
        public int ObjectId { get; set; }
        public int ItemId { get; set; }
        public Vector3Snapshot Position { get; set; } = new Vector3Snapshot();
        public QuaternionSnapshot Rotation { get; set; } = new QuaternionSnapshot();
        public List<FactoryConnectionSnapshot> ExistingConnections { get; set; }
            = new List<FactoryConnectionSnapshot>();

        /// <summary>
        /// Validates first, then hashes identity, pose and the connections sorted by slot, so the
        /// same connections in any list order give the same hash; Validate makes slots unique,
        /// which keeps that order total.
        /// </summary>
        public string Hash()
        {
            Validate();
            return CanonicalStateHash.Combine("structured-endpoint-v1", ObjectId, ItemId,
                Position.X, Position.Y, Position.Z,
                Rotation.X, Rotation.Y, Rotation.Z, Rotation.W,
                CanonicalStateHash.Combine("old-connections", ExistingConnections
                    .OrderBy(c => c.Slot).Select(c =>
                        CanonicalStateHash.Combine("edge", c.Slot, c.IsOutput, c.OtherObjectId,
                            c.OtherSlot)).ToArray()));
        }

        /// <summary>
        /// Requires positive ids, a non-null pose, and at most 16 connections. Each connection
        /// needs a slot and other slot in 0 to 15 and a non-zero peer id, with no slot repeated.
        /// All position and rotation components must be finite. A negative peer id passes; only
        /// zero is rejected.
        /// </summary>
        public void Validate()
        {
            if (ObjectId <= 0 || ItemId <= 0 || Position == null || Rotation == null ||
                ExistingConnections == null || ExistingConnections.Count > 16 ||
                ExistingConnections.Any(c => c == null || c.Slot < 0 || c.Slot >= 16 ||
                    c.OtherObjectId == 0 || c.OtherSlot < 0 || c.OtherSlot >= 16) ||
                ExistingConnections.Select(c => c.Slot).Distinct().Count() !=
                    ExistingConnections.Count ||
                new[] { Position.X, Position.Y, Position.Z,
                    Rotation.X, Rotation.Y, Rotation.Z, Rotation.W }
                    .Any(v => float.IsNaN(v) || float.IsInfinity(v)))
                throw new InvalidDataException("Invalid native structured endpoint identity.");
        }
    }

    /// <summary>Native input/output choice, including physical source/sink variants.</summary>
    public sealed class StructuredConstructionConnection
    {
        /// <summary>
        /// -1 means no step on that side; other values index steps of the same binding, as the
        /// empty-source chain check shows.
        /// </summary>
        public int InputStepIndex { get; set; } = -1;
        public int OutputStepIndex { get; set; } = -1;
        /// <summary>
        /// Zero means no existing native object, which the empty-source check requires for every
        /// output.
        /// </summary>
        public int InputObjectId { get; set; }
        public int OutputObjectId { get; set; }
        public int? NativeModelIndex { get; set; }
        /// <summary>
        /// Follows the ShouldSerialize naming pattern, so a serializer that honours it omits the
        /// field while it is null.
        /// </summary>
        public bool ShouldSerializeNativeModelIndex() => NativeModelIndex.HasValue;
        public int InputFromSlot { get; set; }
        public int InputToSlot { get; set; }
        public int OutputFromSlot { get; set; }
        public int OutputToSlot { get; set; }
        public float Yaw { get; set; }
        public bool IsConnectionNode { get; set; }

        /// <summary>
        /// A null NativeModelIndex gives the plain connection hash; a set one wraps that hash in a
        /// second labelled combine, so model index 0 and no model index hash differently.
        /// </summary>
        public string Hash()
        {
            var c = CanonicalStateHash.Combine("structured-connection-v1", InputStepIndex,
                OutputStepIndex, InputObjectId, OutputObjectId, InputFromSlot, InputToSlot,
                OutputFromSlot, OutputToSlot, Yaw, IsConnectionNode);
            return !NativeModelIndex.HasValue ? c :
                CanonicalStateHash.Combine("structured-native-model-v1", c, NativeModelIndex.Value);
        }
    }

    /// <summary>Bridge-reserved native adapter state. Native state is not stored.</summary>
    public sealed class StructuredConstructionControlState
    {
        /// <summary>
        /// Every phase value Validate accepts; the comparison is ordinal, so a value differing only
        /// in case counts as unknown.
        /// </summary>
        private static readonly HashSet<string> Phases = new HashSet<string>(StringComparer.Ordinal)
        {
            "reserved", "working", "stop_draining", "completed_idle", "paused_idle",
            "quarantined", "interrupted"
        };
        public string Phase { get; set; } = "reserved";
        public Vector3Snapshot Anchor { get; set; } = new Vector3Snapshot();
        /// <summary>
        /// Validate requires this to be non-blank.
        /// </summary>
        public string NativeCostHash { get; set; } = string.Empty;
        public long StartedAtGameTick { get; set; }
        public DateTimeOffset StartedAtUtc { get; set; }
        /// <summary>
        /// The work deadline is kept on both clocks. Validate caps the span at 3600 ticks, and at
        /// 60 seconds or the wall budget for 3600 ticks when the native fixed delta is known.
        /// </summary>
        public long WorkDeadlineGameTick { get; set; }
        public DateTimeOffset WorkDeadlineUtc { get; set; }
        public DateTimeOffset ObservationLeaseExpiresAtUtc { get; set; }
        /// <summary>
        /// Ticks the native side may still run after a stop; Validate keeps the value between 1 and
        /// 7200.
        /// </summary>
        public long TailGameTicks { get; set; }
        public double? NativeFixedDeltaTimeSeconds { get; set; }
        public bool ShouldSerializeNativeFixedDeltaTimeSeconds() => NativeFixedDeltaTimeSeconds.HasValue;
        /// <summary>
        /// Converts the tail to wall seconds. With no native fixed delta it assumes 60 ticks per
        /// second, so 120 ticks gives 2.0 s. Otherwise it uses
        /// NativeConstructionCadencePolicy.WallBudget and yields NaN when that has no value, which
        /// callers then reject through Finite.
        /// </summary>
        public double DrainWallSeconds() => NativeFixedDeltaTimeSeconds == null
            ? TailGameTicks / 60.0
            : NativeConstructionCadencePolicy.WallBudget(TailGameTicks, NativeFixedDeltaTimeSeconds.Value)
                .GetValueOrDefault(double.NaN);
        public double TailAndNextTickEnergyJoules { get; set; }
        public double NativePowerUpperWatts { get; set; }
        /// <summary>
        /// The drain start is set as a tick and UTC pair; Validate requires both or neither.
        /// </summary>
        public long? DrainStartedAtGameTick { get; set; }
        public DateTimeOffset? DrainStartedAtUtc { get; set; }
        public bool DispatchDisabled { get; set; }
        public bool PhysicalIdleVerified { get; set; }
        public long? PhysicalIdleVerifiedAtGameTick { get; set; }
        /// <summary>
        /// Set once by RecordDisabledNativeFactoryPass and never earlier than the drain start.
        /// </summary>
        public long? DisabledNativeFactoryPassGameTick { get; set; }
        /// <summary>
        /// Holds up to 1024 distinct positive ids. They are compared in order by SequenceEqual, so
        /// a reordered list counts as different.
        /// </summary>
        public List<int> PreexistingEntityIds { get; set; } = new List<int>();
        public bool BindingLost { get; set; }
        public bool OriginalDroneEnabled { get; set; }
        /// <summary>
        /// Either null or a parseable Guid; CanReadmitPaidPending requires it to be set.
        /// </summary>
        public string NativeCreateActionId { get; set; }
        public string StopReason { get; set; }

        /// <summary>The remaining finished-work interval authorized by this exact observation.</summary>
        public long? RemainingWorkGameTicks(long tick, DateTimeOffset nowUtc)
        {
            if (tick < StartedAtGameTick || tick >= WorkDeadlineGameTick ||
                nowUtc == default(DateTimeOffset) || nowUtc < StartedAtUtc ||
                nowUtc >= WorkDeadlineUtc) return null;
            double maximumTicks = NativeFixedDeltaTimeSeconds == null
                ? Math.Floor((WorkDeadlineUtc - nowUtc).TotalSeconds * 60)
                : Math.Floor((WorkDeadlineUtc - nowUtc).TotalSeconds /
                    Math.Max(1.0 / 60.0, NativeFixedDeltaTimeSeconds.Value));
            if (maximumTicks < 1) return null;
            return (long)Math.Min(WorkDeadlineGameTick - tick, maximumTicks);
        }

        /// <summary>
        /// True only when a later paid observation is the same native construction boundary
        /// and therefore retains the original finish instant and disabled-drone restoration.
        /// </summary>
        public bool RetainsOriginalWindowAndSubmission(StructuredConstructionControlState original)
        {
            // Compares clocks, cadence, drone flag and preexisting ids exactly. A null create
            // action on the original accepts any value here, while a set one must match.
            return StartedAtGameTick == original.StartedAtGameTick &&
                StartedAtUtc == original.StartedAtUtc &&
                WorkDeadlineGameTick == original.WorkDeadlineGameTick &&
                WorkDeadlineUtc == original.WorkDeadlineUtc &&
                NativeFixedDeltaTimeSeconds == original.NativeFixedDeltaTimeSeconds &&
                OriginalDroneEnabled == original.OriginalDroneEnabled &&
                (original.NativeCreateActionId == null ||
                 NativeCreateActionId == original.NativeCreateActionId) &&
                PreexistingEntityIds.SequenceEqual(original.PreexistingEntityIds);
        }

        /// <summary>
        /// Paid re-observation may reopen one retained paused native boundary. The caller
        /// must separately retain every window, cost, trigger and issued create action.
        /// Quarantine remains immutable and forbids reopening its half-closed state.
        /// </summary>
        public bool CanReadmitPaidPending(long tick, DateTimeOffset nowUtc)
        {
            // Needs the paused_idle phase with dispatch disabled, physical idle verified at or
            // before this tick, no lost binding, a stop reason, a parseable create action id, and
            // a time not before the window start. At least one of the two deadlines must have
            // passed, so a window that still has work time on both clocks cannot be reopened.
            return Phase == "paused_idle" && DispatchDisabled &&
                PhysicalIdleVerified && PhysicalIdleVerifiedAtGameTick != null &&
                tick >= PhysicalIdleVerifiedAtGameTick.Value && !BindingLost &&
                StopReason != null && Guid.TryParse(NativeCreateActionId, out _) &&
                tick >= StartedAtGameTick && nowUtc >= StartedAtUtc &&
                (tick >= WorkDeadlineGameTick || nowUtc >= WorkDeadlineUtc);
        }

        public bool IsNewWindowFor(StructuredConstructionControlState original)
        {
            // This record counts as a new window for original when original could be readmitted at
            // this record's start tick and time, and the create action id, drone flag and
            // preexisting ids carry over unchanged.
            return original.CanReadmitPaidPending(StartedAtGameTick, StartedAtUtc) &&
                NativeCreateActionId == original.NativeCreateActionId &&
                OriginalDroneEnabled == original.OriginalDroneEnabled &&
                PreexistingEntityIds.SequenceEqual(original.PreexistingEntityIds);
        }

        public bool RenewObservationLease(DateTimeOffset nowUtc)
        {
            // Before a stop the lease is bounded by the work deadline. While draining with a known
            // drain start and a finite wall budget, it is bounded by drain start plus that budget.
            // Any other stopped state gives default, which every now reaches, so renewal is
            // refused.
            var nominalEnd = StopReason == null ? WorkDeadlineUtc :
                Phase == "stop_draining" && DrainStartedAtUtc != null &&
                Finite(DrainWallSeconds()) ? DrainStartedAtUtc.Value.AddSeconds(DrainWallSeconds()) :
                default(DateTimeOffset);
            // Only the working phase, or stop_draining with a known native fixed delta, may renew,
            // and only between the start and the nominal end.
            if ((Phase != "working" &&
                !((Phase == "stop_draining" && NativeFixedDeltaTimeSeconds.HasValue))) ||
                nowUtc == default(DateTimeOffset) || nowUtc < StartedAtUtc ||
                nowUtc >= nominalEnd) return false;
            // The lease runs 30 seconds, clipped to the nominal end; 10 s before the deadline, for
            // example, it ends at the deadline.
            ObservationLeaseExpiresAtUtc = nowUtc.AddSeconds(30) < nominalEnd
                ? nowUtc.AddSeconds(30) : nominalEnd;
            return true;
        }

        public bool RequestStop(string reason, long tick, DateTimeOffset nowUtc, bool bindingLost)
        {
            // A lost binding is recorded even when a stop already exists; only the first reason is
            // kept, and later calls return false.
            BindingLost |= bindingLost;
            if (StopReason != null) return false;
            if (string.IsNullOrWhiteSpace(reason) || tick < StartedAtGameTick)
                throw new InvalidOperationException("A stop needs its original finite clock facts.");
            // With no usable wall clock there is no drain timing, so the window goes straight to
            // interrupted and is marked as binding lost.
            if (nowUtc == default(DateTimeOffset) || nowUtc < StartedAtUtc)
            {
                StopReason = reason;
                Phase = "interrupted";
                BindingLost = true;
                return true;
            }
            // Drain timing starts at this observation; StopOutcomeUnknown and
            // RenewObservationLease measure the tail from here.
            StopReason = reason;
            Phase = "stop_draining";
            DrainStartedAtGameTick = tick;
            DrainStartedAtUtc = nowUtc;
            return true;
        }

        public bool StopOutcomeUnknown(long? currentGameTick, DateTimeOffset? nowUtc)
        {
            if (StopReason == null) return false;
            // Returns false before any stop. After a stop the outcome is unknown when a clock is
            // absent, the tail is outside 1 to 7200, time runs backwards, or the tail has ended on
            // either clock. A drain at tick 500 with a 120-tick tail is unknown from tick 620 on.
            // The decimal sum cannot overflow the way a long addition could.
            return currentGameTick == null || nowUtc == null || DrainStartedAtGameTick == null ||
                DrainStartedAtUtc == null || TailGameTicks < 1 || TailGameTicks > 7200 ||
                currentGameTick.Value < DrainStartedAtGameTick.Value ||
                nowUtc.Value < DrainStartedAtUtc.Value ||
                (decimal)currentGameTick.Value >= (decimal)DrainStartedAtGameTick.Value + TailGameTicks ||
                !Finite(DrainWallSeconds()) || nowUtc.Value >= DrainStartedAtUtc.Value.AddSeconds(DrainWallSeconds());
        }

        public bool MayRestoreOriginalDroneSetting(bool allObjectsComplete,
            bool originalOutcomeKnown, bool exactOwnedHoldStillPresent, bool userPaused)
        {
            // Every caller fact must hold, and this record must be completed_idle after a
            // construction_complete_draining stop, with drones originally enabled, binding kept,
            // dispatch disabled and idle verified. The barrier is checked at the idle verification
            // tick, with the cache flag fixed to true.
            return allObjectsComplete && originalOutcomeKnown && exactOwnedHoldStillPresent &&
                !userPaused && OriginalDroneEnabled && !BindingLost && DispatchDisabled &&
                PhysicalIdleVerified && PhysicalIdleVerifiedAtGameTick != null &&
                NativeDrainBarrierPassed(PhysicalIdleVerifiedAtGameTick.Value, true) &&
                Phase == "completed_idle" && StopReason == "construction_complete_draining";
        }

        public bool NativeDrainBarrierPassed(long currentGameTick,
            bool ownPrelaunchCacheClear)
        {
            // Passes when a disabled native factory pass was recorded between the drain start and
            // currentGameTick inclusive, and currentGameTick is strictly after the drain start.
            // With a drain at 500 and a pass at 500, current tick 501 passes and 500 fails.
            return DispatchDisabled && DrainStartedAtGameTick != null &&
                currentGameTick > DrainStartedAtGameTick.Value &&
                DisabledNativeFactoryPassGameTick != null &&
                DisabledNativeFactoryPassGameTick.Value >= DrainStartedAtGameTick.Value &&
                DisabledNativeFactoryPassGameTick.Value <= currentGameTick &&
                ownPrelaunchCacheClear;
        }

        public bool RecordDisabledNativeFactoryPass(long nativePassGameTick)
        {
            // Accepts one pass only, while dispatch is disabled and at or after the drain start;
            // later calls return false and keep the first tick.
            if (!DispatchDisabled || DrainStartedAtGameTick == null ||
                nativePassGameTick < DrainStartedAtGameTick.Value ||
                DisabledNativeFactoryPassGameTick != null) return false;
            DisabledNativeFactoryPassGameTick = nativePassGameTick;
            return true;
        }

        // Non-throwing paid observation path. A stale physical fact may keep the original
        // stop open, but it must never atomically mark a newer native run complete.
        public bool TryMarkPhysicalIdle(long currentGameTick, bool ownPrelaunchCacheClear,
            bool nativePoolAndModuleIdle)
        {
            // Idle needs both the caller's pool and module idle fact and a passed drain barrier.
            if (!nativePoolAndModuleIdle ||
                !NativeDrainBarrierPassed(currentGameTick, ownPrelaunchCacheClear)) return false;
            PhysicalIdleVerified = true;
            // Repeat calls keep the first verification tick, so a later observation never moves
            // it.
            PhysicalIdleVerifiedAtGameTick = PhysicalIdleVerifiedAtGameTick ?? currentGameTick;
            return true;
        }

        public void Validate(long capturedTick)
        {
            // A completed, idle, unbroken record may keep its recorded factory pass after dispatch
            // is re-enabled; any other record needs DispatchDisabled while a pass is recorded.
            bool complete = Phase == "completed_idle" && OriginalDroneEnabled && !BindingLost &&
                PhysicalIdleVerified && StopReason == "construction_complete_draining";
            // Rejects non-finite anchors, a blank cost hash, a start before the captured tick, and
            // a work span over 3600 ticks or its wall budget; an unavailable budget becomes -1 and
            // fails every span. It also rejects a tail outside 1 to 7200, negative or non-finite
            // energy or power, bad entity or action ids, an unknown phase, and unpaired drain
            // fields. Idle evidence must order as drain start <= factory pass <= idle tick, with
            // idle strictly after the drain start.
            if (Anchor == null ||
                new[] { Anchor.X, Anchor.Y, Anchor.Z }.Any(v => float.IsNaN(v) || float.IsInfinity(v)) ||
                string.IsNullOrWhiteSpace(NativeCostHash) ||
                StartedAtGameTick < capturedTick ||
                WorkDeadlineGameTick <= StartedAtGameTick ||
                (decimal)WorkDeadlineGameTick - StartedAtGameTick > 3600 ||
                StartedAtUtc == default(DateTimeOffset) || WorkDeadlineUtc <= StartedAtUtc ||
                (WorkDeadlineUtc - StartedAtUtc).TotalSeconds >
                    (NativeFixedDeltaTimeSeconds == null
                        ? 60.0
                        : NativeConstructionCadencePolicy.WallBudget(3600, NativeFixedDeltaTimeSeconds.Value)
                            .GetValueOrDefault(-1.0)) ||
                (NativeFixedDeltaTimeSeconds.HasValue &&
                    !NativeConstructionCadencePolicy.WallBudget(TailGameTicks,
                        NativeFixedDeltaTimeSeconds.Value).HasValue) ||
                ObservationLeaseExpiresAtUtc == default(DateTimeOffset) ||
                TailGameTicks < 1 || TailGameTicks > 7200 ||
                !Finite(TailAndNextTickEnergyJoules) ||
                !Finite(NativePowerUpperWatts) ||
                PreexistingEntityIds == null || PreexistingEntityIds.Count > 1024 ||
                PreexistingEntityIds.Any(id => id <= 0) || PreexistingEntityIds.Distinct().Count() != PreexistingEntityIds.Count ||
                NativeCreateActionId != null && !Guid.TryParse(NativeCreateActionId, out _) ||
                !Phases.Contains(Phase) ||
                DrainStartedAtGameTick.HasValue != DrainStartedAtUtc.HasValue ||
                DisabledNativeFactoryPassGameTick.HasValue &&
                    (!DispatchDisabled && !complete || DrainStartedAtGameTick == null ||
                     DisabledNativeFactoryPassGameTick.Value < DrainStartedAtGameTick.Value) ||
                PhysicalIdleVerified != PhysicalIdleVerifiedAtGameTick.HasValue ||
                PhysicalIdleVerified && (DrainStartedAtGameTick == null ||
                    PhysicalIdleVerifiedAtGameTick.Value <= DrainStartedAtGameTick.Value ||
                    DisabledNativeFactoryPassGameTick == null ||
                    DisabledNativeFactoryPassGameTick.Value < DrainStartedAtGameTick.Value ||
                    DisabledNativeFactoryPassGameTick.Value > PhysicalIdleVerifiedAtGameTick.Value) ||
                (DrainStartedAtGameTick != null &&
                    (DrainStartedAtGameTick.Value < StartedAtGameTick ||
                     DrainStartedAtUtc.Value == default(DateTimeOffset))))
                throw new InvalidDataException("Invalid finite structured construction control record.");
        }

        /// <summary>
        /// Also rejects negatives, so Finite doubles as a non-negative check.
        /// </summary>
        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0;
        /// <summary>
        /// Hashes every control field except the observation lease. The cadence is added in an
        /// outer combine only when set, so a record without it keeps the plain basis hash.
        /// </summary>
        public string EvidenceHash()
        {
            string basis = CanonicalStateHash.Combine("structured-control-evidence-v1", Phase,
                Anchor.X, Anchor.Y, Anchor.Z, NativeCostHash, StartedAtGameTick, StartedAtUtc,
                WorkDeadlineGameTick, WorkDeadlineUtc, TailGameTicks, TailAndNextTickEnergyJoules,
                NativePowerUpperWatts, DrainStartedAtGameTick, DrainStartedAtUtc,
                DispatchDisabled, PhysicalIdleVerified, PhysicalIdleVerifiedAtGameTick,
                DisabledNativeFactoryPassGameTick,
                BindingLost, OriginalDroneEnabled, NativeCreateActionId, StopReason,
                CanonicalStateHash.Combine("old-entities", PreexistingEntityIds.Cast<object>().ToArray()));
            return NativeFixedDeltaTimeSeconds == null ? basis :
                CanonicalStateHash.Combine("structured-control-cadence-v1", basis,
                    NativeFixedDeltaTimeSeconds);
        }
    }
}
