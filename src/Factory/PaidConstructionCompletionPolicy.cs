using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Factory;

/// <summary>
/// Conservative evidence tail for an already-started submission. A receipt
/// timeout is an observation boundary, not permission to disable work or allow
/// new writes. The tail may complete only after the exact original action has a
/// disabled drain state followed by one physical factory simulation boundary in
/// which every submitted object reports native completion.
/// </summary>
public static class PaidFactoryCompletionPolicy
{
    /// <summary>
    /// Proof needs every object completed, the same object count as the site, and no evidence from
    /// a future tick. It then accepts a saved tail certificate, a saved stop, or the live control's
    /// idle proof.
    /// </summary>
    public static bool HasCompletedIdleProof(BlueprintBuildState build, long currentTick)
    {
        if (build.StructuredConstruction is null) return false;
        if (build.ConstructionControl is null || build.LastEvidenceGameTick > currentTick ||
            build.Objects.Count == 0 ||
            build.Objects.Count != build.Site.Objects.Count ||
            build.Objects.Any(o => o.State != "completed"))
            return false;
        // The native action can atomically consume the last inventory item and
        // mark the final object completed before the second idle simulation
        // boundary. Only a durable saved certificate may carry that
        // already-completed tail across restart; a new or different completion
        // still waits for an independent physical boundary.
        if (build.SavedTailCompletion?.Matches(build, currentTick) ?? false)
            return true;
        if (SavedPaidConstructionStop.Current(build, currentTick) is not null)
            return true;
        var control = build.ConstructionControl;
        // Live path order: native pass <= verified idle <= current tick. For example, pass 100,
        // idle 120 and current 130 succeeds, while idle 140 at tick 130 fails.
        return build.Phase == "completed" &&
               control.Phase == "completed_idle" &&
               control.PhysicalIdleVerified &&
               control.PhysicalIdleVerifiedAtGameTick is long verified &&
               verified <= currentTick &&
               control.DisabledNativeFactoryPassGameTick is long nativePass &&
               nativePass <= verified;
    }
}

public sealed class SavedFactoryTailCertificate
{
    public string OriginalActionId { get; set; } = string.Empty;
    public string OriginalControlHash { get; set; } = string.Empty;
    public string BuildPlanHash { get; set; } = string.Empty;
    public long SourceGameTick { get; set; }
    public long NativeFactoryPassGameTick { get; set; }
    public long PhysicalIdleGameTick { get; set; }
    public string SourceFingerprint { get; set; } = string.Empty;

    public bool Matches(BlueprintBuildState b, long currentTick)
    {
        var control = b.ConstructionControl;
        // The action id must parse as a Guid and equal both the build's id and the control's
        // native create id. Ticks must run source < native pass <= physical idle <= current.
        return control is not null && Guid.TryParse(OriginalActionId, out _) &&
               OriginalActionId == b.ActionId && OriginalActionId == control.NativeCreateActionId &&
               OriginalControlHash == control.EvidenceHash() &&
               BuildPlanHash == b.PlanHash && !string.IsNullOrEmpty(SourceFingerprint) &&
               SourceGameTick >= 0 && NativeFactoryPassGameTick > SourceGameTick &&
               PhysicalIdleGameTick >= NativeFactoryPassGameTick && PhysicalIdleGameTick <= currentTick &&
               b.Objects.All(o => o.State == "completed");
    }

    /// <summary>
    /// The tag and field order are part of the hash, so reordering fields gives a different hash
    /// for the same data.
    /// </summary>
    public string EvidenceHash() => CanonicalStateHash.Combine(
        "saved-factory-tail-state-v1", OriginalActionId, OriginalControlHash,
        BuildPlanHash, SourceGameTick, NativeFactoryPassGameTick, PhysicalIdleGameTick,
        SourceFingerprint);
}

public static class SavedFactoryTopologyPolicy
{
    /// <summary>
    /// Returns null when valid, otherwise an error code. The bounds are 1 to 512 distinct nonzero
    /// object ids and at most 8192 receipt edges and 8192 ports.
    /// </summary>
    public static string? Validate(IReadOnlyCollection<int> objectIds,
        IReadOnlyCollection<SavedFactoryEdge> expected, IReadOnlyCollection<SavedFactoryPort> observed)
    {
        if (objectIds is null || expected is null || observed is null ||
            objectIds.Count is < 1 or > 512 || expected.Count > 8192 || observed.Count > 8192 ||
            objectIds.Any(id => id == 0) || objectIds.Distinct().Count() != objectIds.Count)
            return "saved_factory_topology_bounds";
        var objects = new HashSet<int>(objectIds);
        var ports = new Dictionary<(int, int), SavedFactoryPort>();
        foreach (var p in observed)
        {
            // Each (object, slot) pair may appear only once and must link two different known
            // objects. Native slots are 0 to 15.
            if (p is null || !objects.Contains(p.ObjectId) || !objects.Contains(p.OtherObjectId) ||
                p.ObjectId == p.OtherObjectId || p.Slot is < 0 or >= 16 || p.OtherSlot is < 0 or >= 16 ||
                ports.ContainsKey((p.ObjectId, p.Slot)))
                return "saved_factory_native_port_invalid";
            ports.Add((p.ObjectId, p.Slot), p);
        }
        var expectedByEdge = new Dictionary<(int, int), List<SavedFactoryEdge>>();
        foreach (var e in expected)
        {
            // Receipt slots may be -1, which Matches treats as any slot.
            if (e is null || !objects.Contains(e.From) || !objects.Contains(e.To) || e.From == e.To ||
                e.FromSlot is < -1 or >= 16 || e.ToSlot is < -1 or >= 16)
                return "saved_factory_receipt_edge_invalid";
            if (!expectedByEdge.TryGetValue((e.From, e.To), out var bucket))
                expectedByEdge[(e.From, e.To)] = bucket = new();
            bucket.Add(e);
        }
        // Native save/load materializes both ends. Anything duplicated,
        // one-way, or absent from the immutable requested graph is not the
        // authored prefix-plus-tail topology.
        var matchedByEdge = new Dictionary<(int, int), List<SavedFactoryPort>>();
        foreach (var p in observed)
        {
            // The far port must point back to this one with the opposite direction. Only the
            // output side is checked against receipts, so each physical link is counted once.
            if (!ports.TryGetValue((p.OtherObjectId, p.OtherSlot), out var other) ||
                other.OtherObjectId != p.ObjectId || other.OtherSlot != p.Slot || other.IsOutput == p.IsOutput)
                return "saved_factory_native_edge_not_reciprocal";
            if (p.IsOutput)
            {
                if (!expectedByEdge.TryGetValue((p.ObjectId, p.OtherObjectId), out var edges) ||
                    !edges.Any(e => Matches(e, p)))
                    return "saved_factory_unreceipted_edge";
                if (!matchedByEdge.TryGetValue((p.ObjectId, p.OtherObjectId), out var bucket))
                    matchedByEdge[(p.ObjectId, p.OtherObjectId)] = bucket = new();
                bucket.Add(p);
            }
        }
        // Every receipt edge must be covered by at least one observed output port.
        foreach (var edge in expected)
            if (!matchedByEdge.TryGetValue((edge.From, edge.To), out var bucket) || !bucket.Any(p => Matches(edge, p)))
                return "saved_factory_receipted_edge_missing";
        return null;
    }

    /// <summary>
    /// A negative receipt slot matches any slot. For example, FromSlot -1 and ToSlot 3 match a port
    /// with Slot 7 and OtherSlot 3.
    /// </summary>
    private static bool Matches(SavedFactoryEdge edge, SavedFactoryPort port) =>
        (edge.FromSlot < 0 || edge.FromSlot == port.Slot) &&
        (edge.ToSlot < 0 || edge.ToSlot == port.OtherSlot);
}

public sealed class SavedFactoryEdge
{
    public int From { get; set; }
    public int FromSlot { get; set; }
    public int To { get; set; }
    public int ToSlot { get; set; }
}

public sealed class SavedFactoryPort
{
    public int ObjectId { get; set; }
    public int Slot { get; set; }
    public bool IsOutput { get; set; }
    public int OtherObjectId { get; set; }
    public int OtherSlot { get; set; }
}

/// <summary>
/// Durable native certificate for a native stop of the exact submitted control
/// set. The submitted prefix and stop evidence remain frozen; only the save's
/// stopped action/topology is materialized identity.
/// </summary>
public sealed class SavedPaidConstructionStop
{
    public string OriginalActionId { get; set; } = string.Empty;
    public string StoppedActionId { get; set; } = string.Empty;
    public string OriginalControlHash { get; set; } = string.Empty;
    public string BuildPlanHash { get; set; } = string.Empty;
    public string PaidSubmissionHash { get; set; } = string.Empty;
    public string NativeSessionId { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public long SourceGameTick { get; set; }
    public long NativeFactoryPassGameTick { get; set; }
    public long PhysicalIdleGameTick { get; set; }
    public List<SavedPaidCompletedObject> CompletedAtStop { get; set; } = new();

    /// <summary>
    /// Binds the immutable paid prefix without relying on the gated mutable
    /// disabled-evidence object. Index, prebuild, submission tick, before/after
    /// inventory and their hashes may not change.
    /// </summary>
    public static string SubmissionHash(BlueprintBuildState b) =>
        CanonicalStateHash.Combine("saved-paid-submission-v1", b.BuildId, b.PlanHash,
            CanonicalStateHash.Combine("original-paid-objects", b.Objects.Select(o => CanonicalStateHash.Combine(
                "paid-object", o.Index, o.PrebuildId, o.SubmittedAtGameTick,
                o.InventoryBefore, o.InventoryAfter, o.BeforeInventoryHash,
                o.AfterInventoryHash)).ToArray()));

    public bool Matches(BlueprintBuildState b, long tick)
    {
        // The newest native control may itself be new-tail evidence (including
        // another disabled timeout window). Bind to the immutable original
        // control anywhere in its bounded history; later windows are evaluated
        // separately by the recovery window proof.
        var originals = (b.PreviousConstructionWindows ?? new()).Concat(
                b.ConstructionControl is null ? Array.Empty<StructuredConstructionControlState>() : [b.ConstructionControl])
            .Where(c => c is not null && c.EvidenceHash() == OriginalControlHash)
            .Take(2).ToArray();
        // Exactly one control in the history may carry the original hash. Take(2) is enough to
        // reject a duplicate.
        if (originals.Length != 1) return false;
        var original = originals[0];
        // Tick order: started and drain start <= source < native pass <= physical idle <= tick. A
        // drain start is required.
        if (!original.DispatchDisabled || original.StopReason is null ||
            original.NativeCreateActionId != OriginalActionId ||
            !Guid.TryParse(OriginalActionId, out _) || !Guid.TryParse(StoppedActionId, out _) ||
            !Guid.TryParse(NativeSessionId, out _) || !OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(SourceFingerprint) ||
            BuildPlanHash != b.PlanHash ||
            PaidSubmissionHash != SubmissionHash(b) ||
            SourceGameTick < original.StartedAtGameTick ||
            original.DrainStartedAtGameTick is null ||
            SourceGameTick < original.DrainStartedAtGameTick ||
            NativeFactoryPassGameTick <= SourceGameTick ||
            PhysicalIdleGameTick < NativeFactoryPassGameTick ||
            PhysicalIdleGameTick > tick || b.Objects.Count == 0 ||
            b.Objects.Any(o => o.State != "pending_construction" && o.State != "completed") ||
            CompletedAtStop is null || CompletedAtStop.Count != CompletedAtStop.Select(o => o.Index).Distinct().Count())
            return false;
        var first = b.Objects[0];
        var count = b.Objects.Count;
        // All objects share one inventory snapshot, and that snapshot must be consumed by exactly
        // the object count. For example, 3 objects with 10 before require 7 after.
        if (!first.InventoryBefore.HasValue || first.InventoryBefore.Value < count ||
            first.InventoryAfter != first.InventoryBefore.Value - count ||
            string.IsNullOrEmpty(first.BeforeInventoryHash) || string.IsNullOrEmpty(first.AfterInventoryHash) ||
            b.Objects.Any(o => o.SubmittedAtGameTick is null || o.SubmittedAtGameTick.Value > SourceGameTick ||
                o.PrebuildId <= 0 || o.InventoryBefore != first.InventoryBefore ||
                o.InventoryAfter != first.InventoryAfter || o.BeforeInventoryHash != first.BeforeInventoryHash ||
                o.AfterInventoryHash != first.AfterInventoryHash))
            return false;
        // A completed-at-stop entry must point to a completed object with the same entity id. A
        // preexisting entity never counts as built by this submission.
        return CompletedAtStop.All(w => w.Index >= 0 && w.Index < count && w.EntityId > 0 &&
            b.Objects[w.Index].State == "completed" && b.Objects[w.Index].EntityId == w.EntityId &&
            !original.PreexistingEntityIds.Contains(w.EntityId));
    }

    /// <summary>
    /// Binds both evidence observations to the exact native stop and permits
    /// later tails only once the original work window has passed its deadline.
    /// The live drain marker may become due during an FF/FT run, or wall
    /// anchoring may be delayed; neither observation is baked into this stop
    /// certificate.
    /// </summary>
    public bool PermitsWindow(BlueprintBuildState b, StructuredConstructionControlState original,
        StructuredConstructionControlState next) => Matches(b, next.StartedAtGameTick) &&
        original.EvidenceHash() == OriginalControlHash && next.StartedAtGameTick >= PhysicalIdleGameTick &&
        next.StartedAtUtc >= original.StartedAtUtc &&
        (next.StartedAtGameTick >= original.WorkDeadlineGameTick || next.StartedAtUtc >= original.WorkDeadlineUtc) &&
        next.NativeCreateActionId == original.NativeCreateActionId &&
        next.OriginalDroneEnabled == original.OriginalDroneEnabled &&
        next.PreexistingEntityIds.SequenceEqual(original.PreexistingEntityIds);

    /// <summary>
    /// Only stops bound to the current control's hash are considered, and the last matching one in
    /// the list wins.
    /// </summary>
    public static SavedPaidConstructionStop? Current(BlueprintBuildState b, long tick) =>
        b.ConstructionControl is null ? null : b.SavedPaidStops.LastOrDefault(s =>
            s.OriginalControlHash == b.ConstructionControl.EvidenceHash() && s.Matches(b, tick));

    /// <summary>
    /// Completed-at-stop entries are hashed in list order, so the same set in a different order
    /// gives a different hash.
    /// </summary>
    public string EvidenceHash() => CanonicalStateHash.Combine(
        "saved-paid-native-stop-v1", OriginalActionId, StoppedActionId, OriginalControlHash,
        BuildPlanHash, PaidSubmissionHash, NativeSessionId, SourceFingerprint, SourceGameTick,
        NativeFactoryPassGameTick, PhysicalIdleGameTick,
        CanonicalStateHash.Combine("completed-at-stop", CompletedAtStop.Select(o => CanonicalStateHash.Combine(
            "object", o.Index, o.EntityId)).ToArray()));
}

public sealed class SavedPaidCompletedObject
{
    public int Index { get; set; }
    public int EntityId { get; set; }
}
