/*
 * Pins the factory construction policies by driving them with small hand-built states. Helpers
 * build a stack request and matching layer or attachment plans, a working or stopped construction
 * control with ordered game ticks and wall times, a paid build with one completed and two pending
 * objects, and a saved stop certificate bound to that build. Each test mutates one field of a
 * valid fixture and expects a refusal, so every rule is checked in isolation. The tick fixtures
 * keep start 100 < drain 110 < disabled pass 121 < idle 125, and most proofs are read at tick 130.
 */
using System;
using System.IO;
using System.Linq;
using Norretro.Bridge.Core.Factory;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
using S = Norretro.Bridge.Core.Factory.OwnedFactoryReadStatus;
using Sorter = Norretro.Bridge.Core.Factory.SorterBuildFilterPolicy;
using Stacking = Norretro.Bridge.Core.Factory.NativeStackingPolicy;
using Wind = Norretro.Bridge.Core.Factory.WindTurbineDismantlePolicy;

namespace Norretro.Bridge.Core.Tests;

public class FactoryConstructionTests
{
    /// <summary>
    /// Distinct well-formed GUID strings used as action, stopped-action and session ids; F22 shows
    /// a journey id such as "abc" is refused.
    /// </summary>
    private const string G1 = "11111111-1111-1111-1111-111111111111";
    private const string G2 = "22222222-2222-2222-2222-222222222222";
    private const string G3 = "33333333-3333-3333-3333-333333333333";
    /// <summary>
    /// Fixed UTC base instant; every wall-clock deadline, lease and stop time below is an offset in
    /// seconds from it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xUnit Assert.Throws matches the exact exception type, so Bad only accepts
    /// InvalidDataException and BadArg only plain ArgumentException, and both hand back the message
    /// for exact text checks.
    /// </summary>
    private static string Bad(Action a) => Assert.Throws<InvalidDataException>(a).Message;
    private static string BadArg(Action a) => Assert.Throws<ArgumentException>(a).Message;
    /// <summary>
    /// Forwards all arguments positionally to EvaluateCurrentStarRead, with the last one defaulting
    /// to false so most cases pass eleven values.
    /// </summary>
    private static S Read(int a, int b, bool c, bool d, int e, int f, int g, int h, int i, int j, bool k, bool l = false)
        => OwnedFactoryScopePolicy.EvaluateCurrentStarRead(a, b, c, d, e, f, g, h, i, j, k, l);
    /// <summary>
    /// Defaults the current tick to 130, which lies after every idle tick the fixtures record (120
    /// or 125).
    /// </summary>
    private static bool Proven(BlueprintBuildState b, long tick = 130) => PaidFactoryCompletionPolicy.HasCompletedIdleProof(b, tick);
    private static string? Topology(int[] ids, SavedFactoryEdge[] expected, SavedFactoryPort[] observed) => SavedFactoryTopologyPolicy.Validate(ids, expected, observed);
    /// <summary>
    /// Always passes true as the second argument; F20 shows that passing false instead never opens
    /// a window. The defaults put tick 210 and wall time T0+5s past both the tick deadline 200 and
    /// the wall deadline T0+2s of the stopped control.
    /// </summary>
    private static bool Opens(BlueprintBuildState b, bool nativeStop = false, long tick = 210, double seconds = 5)
        => StructuredConstructionWindowPolicy.StartsNewPaidWindow(b, true, nativeStop, tick, T0.AddSeconds(seconds));
    private static int? Tank(int a, int b, int c, int d, int e, int f) => TankFluidObservationPolicy.ObserveCount(a, b, c, d, e, f);
    private static int Target(FactoryEntitySnapshot selected) => StorageConfigurationSelectionPolicy.ResolveTarget(selected);
    private static bool Echo(PrepareConfigureBuildingRequest request, PreparedNormalAction response) => StorageConfigurationSelectionPolicy.ConfirmsEcho(request, response);

    /// <summary>
    /// A valid stack request needs a positive anchor plus a hash carrying the "sha256:" prefix; F14
    /// shows the bare "ab" is refused.
    /// </summary>
    private static PrepareBuildRequest StackRequest() => new()
    {
        BuildingItemId = 2101, StackOnObjectId = 5, ExpectedStackStateHash = "sha256:ab"
    };

    /// <summary>
    /// Layer plan consistent with StackRequest: anchor 5 is the selected object, root 3 is listed
    /// first in ExistingObjectIds, and the count 2 matches that list. Its scalar fields feed
    /// PlanHash in the order traced in F14_PlanHashAndPlacementTool.
    /// </summary>
    private static NativeStackConstructionPlan LayerPlan() => new()
    {
        EvidenceVersion = 1, SelectedObjectId = 5, RootObjectId = 3, AnchorObjectId = 5, BeforeStackStateHash = "sha256:ab",
        BuildingItemId = 2101, ModelIndex = 7, ExistingLayerCount = 2, ExistingObjectIds = [3, 5], MaximumLayers = 8,
        HeightLimitKind = "technology", BuildToolKind = "click", InputFromSlot = 15, InputToSlot = 14, ExistingAttachmentObjectIds = []
    };

    /// <summary>
    /// Turns the layer plan into an attachment plan: another item, slots 13 to 0, the addon tool,
    /// native_reach height and no layer maximum. F14 shows that setting MaximumLayers on it makes
    /// confirmation fail.
    /// </summary>
    private static NativeStackConstructionPlan AttachmentPlan()
    {
        var plan = LayerPlan();
        plan.BuildingItemId = 2107; plan.InputFromSlot = 13; plan.InputToSlot = 0;
        plan.BuildToolKind = "addon"; plan.HeightLimitKind = "native_reach"; plan.MaximumLayers = null;
        return plan;
    }

    private static FactoryEntitySnapshot Entity(int id, int item, int model = 7) => new() { ObjectId = id, ItemId = item, ModelIndex = model };

    /// <summary>
    /// Builds a complete observed stack whose root is the first listed layer and whose layers all
    /// carry item 2101, with no attachments for tests to add to.
    /// </summary>
    private static NativeStackSnapshot StackAfter(int top, params int[] layers) => new()
    {
        Complete = true, State = "observed", EvidenceVersion = 1, RootObjectId = layers[0], TopObjectId = top,
        Layers = layers.Select(id => Entity(id, 2101)).ToList(), Attachments = []
    };

    [Fact]
    public void F14_StackRequestNeedsAnchorWithStackHash()
    {
        // ValidateRequest returns null on success and a message on refusal rather than throwing.
        Assert.Null(Stacking.ValidateRequest(StackRequest()));
        var request = StackRequest();
        request.ExpectedStackStateHash = "ab";
        Assert.Equal("Stack construction requires a positive built anchor and its current stack state hash.", Stacking.ValidateRequest(request));
    }

    [Fact]
    public void F14_RequestChecksRunModelThenAnchorThenPlacement()
    {
        // A request without an anchor skips the stack rules, so ground belt placement passes and
        // ConfirmsPlan accepts even a null response.
        Assert.Null(Stacking.ValidateRequest(new PrepareBuildRequest { BeltPathMode = "ground" }));
        Assert.True(Stacking.ConfirmsPlan(new PrepareBuildRequest(), null));
        Assert.Equal("A stack hash requires an explicit built stack anchor.",
            Stacking.ValidateRequest(new PrepareBuildRequest { ExpectedStackStateHash = "sha256:ab" }));
        // The request lacks an anchor too, yet the model index error wins, so the model check runs
        // before the anchor check.
        Assert.Equal("A preferred native model index must be positive.",
            Stacking.ValidateRequest(new PrepareBuildRequest { PreferredModelIndex = 0, ExpectedStackStateHash = "sha256:ab" }));
        var request = StackRequest();
        request.BeltPathMode = "ground";
        Assert.Equal("A stack anchor cannot be combined with ground, resource, sorter or belt placement arguments.", Stacking.ValidateRequest(request));
    }

    [Fact]
    public void F14_PreparedPlanMustEchoTheRequestAndBeAValidIdentity()
    {
        var request = StackRequest();
        var response = new PreparedNormalAction { PlannedStackConstruction = LayerPlan() };
        // ConfirmsPlan needs a planned stack construction whose anchor, hash, item and preferred
        // model echo the request; a response without a plan, model 8 against planned 7, or a
        // different hash all fail.
        Assert.True(Stacking.ConfirmsPlan(request, response));
        Assert.False(Stacking.ConfirmsPlan(request, new PreparedNormalAction()));
        request.PreferredModelIndex = 8;
        Assert.False(Stacking.ConfirmsPlan(request, response));
        request = StackRequest();
        request.ExpectedStackStateHash = "sha256:cd";
        Assert.False(Stacking.ConfirmsPlan(request, response));
        request = StackRequest();
        request.BuildingItemId = 2107;
        response.PlannedStackConstruction.BuildingItemId = 2107;
        // Matching item ids are not enough here: item 2107 with a layer-shaped plan is refused,
        // while the attachment-shaped plan for the same item is accepted.
        Assert.False(Stacking.ConfirmsPlan(request, response));
        response.PlannedStackConstruction = AttachmentPlan();
        Assert.True(Stacking.ConfirmsPlan(request, response));
        response.PlannedStackConstruction.MaximumLayers = 8;
        Assert.False(Stacking.ConfirmsPlan(request, response));
        var plan = LayerPlan();
        plan.EvidenceVersion = 2;
        // ValidatePlan throws rather than returning a message, and checks the evidence version and
        // the root-first order of existing members.
        Assert.Equal("Invalid native stack construction identity.", Bad(() => Stacking.ValidatePlan(plan)));
        plan = LayerPlan();
        plan.ExistingObjectIds = [5, 3];
        Assert.Throws<InvalidDataException>(() => Stacking.ValidatePlan(plan));
        plan = LayerPlan();
        plan.ExistingLayerCount = 256;
        plan.ExistingObjectIds = Enumerable.Range(3, 256).ToList();
        plan.AnchorObjectId = 258;
        // Range(3, 256) yields ids 3..258, so 256 existing layers with anchor 258 is refused while
        // 255 layers ending at anchor 257 pass.
        Assert.Throws<InvalidDataException>(() => Stacking.ValidatePlan(plan));
        plan.ExistingLayerCount = 255;
        plan.ExistingObjectIds = Enumerable.Range(3, 255).ToList();
        plan.AnchorObjectId = 257;
        Stacking.ValidatePlan(plan);
    }

    [Fact]
    public void F14_CompletedStackKeepsLayersAndAddsOneLayerOrOneAttachment()
    {
        // Completion must keep the planned members in order and add exactly one layer on top; the
        // out parameter gets the new layer's id, 9 here.
        Assert.True(Stacking.ConfirmsCompletedMembers(LayerPlan(), StackAfter(9, 3, 5, 9), out var created));
        Assert.Equal(9, created);
        // Reordering the old layers, adding no layer, or adding a layer together with an
        // attachment are each refused.
        Assert.False(Stacking.ConfirmsCompletedMembers(LayerPlan(), StackAfter(9, 3, 9, 5), out _));
        Assert.False(Stacking.ConfirmsCompletedMembers(LayerPlan(), StackAfter(5, 3, 5), out _));
        var withAttachment = StackAfter(9, 3, 5, 9);
        withAttachment.Attachments.Add(new NativeStackAttachmentSnapshot { ParentObjectId = 5, Entity = Entity(11, 2107) });
        Assert.False(Stacking.ConfirmsCompletedMembers(LayerPlan(), withAttachment, out _));

        var attached = StackAfter(5, 3, 5);
        attached.Attachments.Add(new NativeStackAttachmentSnapshot { ParentObjectId = 5, Entity = Entity(11, 2107) });
        // For an attachment plan the layers stay unchanged and one attachment on parent 5 appears,
        // so its entity 11 is reported as created.
        Assert.True(Stacking.ConfirmsCompletedMembers(AttachmentPlan(), attached, out created));
        Assert.Equal(11, created);
        attached.Attachments[0].Entity.ModelIndex = 8;
        Assert.False(Stacking.ConfirmsCompletedMembers(AttachmentPlan(), attached, out created));
        // A model index of 8 against planned model 7 refuses the attachment, and created falls
        // back to 0.
        Assert.Equal(0, created);
    }

    [Fact]
    public void F14_PlanHashAndPlacementTool()
    {
        var plan = LayerPlan();
        // Base hash layout: tag, evidence version 1, selected 5, root 3, anchor 5, stack hash,
        // item 2101, model 7, layer count 2, maximum 8, slots 15 and 14, then a nested hash of
        // existing members 3 and 5.
        var baseHash = CanonicalStateHash.Combine("native-stack-construction-v1", 1, 5, 3, 5, "sha256:ab", 2101, 7, 2, 8, 15, 14,
            CanonicalStateHash.Combine("existing-stack-members", 3, 5));
        Assert.Equal(baseHash, Stacking.PlanHash(plan));
        Assert.Null(Stacking.PlanHash(null));
        // A nonempty attachment list wraps the base hash with its own tag and a nested hash of the
        // attachment ids.
        plan.ExistingAttachmentObjectIds = [11];
        Assert.Equal(CanonicalStateHash.Combine("native-stack-attachments-v1", baseHash, CanonicalStateHash.Combine("original-attachments", 11)),
            Stacking.PlanHash(plan));
        plan = LayerPlan();
        plan.BuildToolKind = "addon";
        // The addon tool wraps the base hash again with tool and height kinds, so the
        // click/technology plan above keeps the bare base hash.
        Assert.Equal(CanonicalStateHash.Combine("native-stack-placement-v2", baseHash, "addon", "technology"), Stacking.PlanHash(plan));
        // The tool kind is derived from both inputs together: 1 with assembler gives click, 5 with
        // spraycoater gives addon, and any other pairing gives null.
        Assert.Equal("click", Stacking.PlacementToolKind(1, "assembler"));
        Assert.Equal("addon", Stacking.PlacementToolKind(5, "spraycoater"));
        Assert.Null(Stacking.PlacementToolKind(1, "spraycoater"));
        Assert.Null(Stacking.PlacementToolKind(5, "assembler"));
    }

    [Fact]
    public void F15_ReadNeedsTheLoadedFactoryOfTheRequestedPlanet()
    {
        // Only the tenth argument changes between these two cases, 5 against 6, and that alone
        // turns Allowed into FactoryIdentityMismatch.
        Assert.Equal(S.Allowed, Read(5, 5, true, true, 0, 1, 4, 0, 0, 5, true));
        Assert.Equal(S.FactoryIdentityMismatch, Read(5, 5, true, true, 0, 1, 4, 0, 0, 6, true));
    }

    [Fact]
    public void F15_FirstFailingCheckDecidesAndOnlyTheLocalPlanetMayAct()
    {
        // Each case sets up several bad values, and the status reported is that of the earliest
        // check: planet identity, then current star, then factory loaded.
        Assert.Equal(S.InvalidPlanetIdentity, Read(0, 0, false, false, 9, 0, 0, 1, 1, 6, false));
        Assert.Equal(S.OutsideCurrentStar, Read(5, 5, false, false, 9, 0, 0, 1, 1, 6, false));
        Assert.Equal(S.FactoryNotLoaded, Read(5, 5, true, false, 9, 0, 0, 1, 1, 6, false));
        // With the optional last argument true the same unloaded factory is Allowed instead of
        // FactoryNotLoaded.
        Assert.Equal(S.Allowed, Read(5, 5, true, false, 0, 1, 4, 0, 0, 5, true, true));
        Assert.Equal(S.FactoryIndexUnavailable, Read(5, 5, true, true, 1, 1, 4, 1, 1, 6, false));
        // Fifth argument 1, or sixth 5 against seventh 4, give FactoryIndexUnavailable; with those
        // valid, eighth argument 1 gives FactoryIdentityMismatch.
        Assert.Equal(S.FactoryIndexUnavailable, Read(5, 5, true, true, 0, 5, 4, 0, 0, 5, true));
        Assert.Equal(S.FactoryIdentityMismatch, Read(5, 5, true, true, 0, 1, 4, 1, 0, 5, true));
        // Only a positive, equal pair is a current local action target; zeros and differing values
        // are refused.
        Assert.True(OwnedFactoryScopePolicy.IsCurrentLocalActionTarget(5, 5));
        Assert.False(OwnedFactoryScopePolicy.IsCurrentLocalActionTarget(0, 0));
        Assert.False(OwnedFactoryScopePolicy.IsCurrentLocalActionTarget(5, 6));
    }

    /// <summary>
    /// Working-phase control started at tick 100 and T0, with a tick deadline of 200, a wall
    /// deadline of T0+2s, a lease expiring at T0+1s and a 120-tick tail.
    /// </summary>
    private static StructuredConstructionControlState Control(string phase = "working") => new()
    {
        Phase = phase, NativeCostHash = "sha256:c", StartedAtGameTick = 100, StartedAtUtc = T0, WorkDeadlineGameTick = 200,
        WorkDeadlineUtc = T0.AddSeconds(2), ObservationLeaseExpiresAtUtc = T0.AddSeconds(1), TailGameTicks = 120, NativeCreateActionId = G1
    };

    /// <summary>
    /// Stopped control in paused_idle with dispatch disabled, drain from tick 110, disabled pass at
    /// 121 and physical idle at 125; entity 99 is recorded as preexisting.
    /// </summary>
    private static StructuredConstructionControlState Stopped()
    {
        var c = Control("paused_idle");
        c.DispatchDisabled = true; c.StopReason = "r"; c.DrainStartedAtGameTick = 110; c.DrainStartedAtUtc = T0.AddSeconds(0.2);
        c.DisabledNativeFactoryPassGameTick = 121; c.PhysicalIdleVerified = true; c.PhysicalIdleVerifiedAtGameTick = 125;
        c.PreexistingEntityIds = [99];
        return c;
    }

    /// <summary>
    /// Objects take prebuild id index+1, are submitted at tick 115 (before the disabled pass at
    /// 121) and share one 10 to 7 inventory transition.
    /// </summary>
    private static BlueprintBuildObjectState Obj(int index, string state, int entity = 0) => new()
    {
        Index = index, State = state, EntityId = entity, PrebuildId = index + 1, SubmittedAtGameTick = 115,
        InventoryBefore = 10, InventoryAfter = 7, BeforeInventoryHash = "h0", AfterInventoryHash = "h1"
    };

    /// <summary>
    /// Paid build with object 0 completed as entity 50 and objects 1 and 2 pending, and a site
    /// whose object count matches the build's three objects.
    /// </summary>
    private static BlueprintBuildState PaidBuild(string phase = "outcome_unknown") => new()
    {
        ActionId = G1, BuildId = "b1", PlanHash = "sha256:p", Phase = phase, ConstructionControl = Stopped(),
        StructuredConstruction = new StructuredConstructionBinding(),
        Objects = [Obj(0, "completed", 50), Obj(1, "pending_construction"), Obj(2, "pending_construction")],
        Site = new BlueprintSiteSnapshot { Objects = [new(), new(), new()] }
    };

    /// <summary>
    /// Stop certificate bound to the control's EvidenceHash, the plan hash and SubmissionHash of
    /// this exact build. Its ticks 120, 121 and 125 line up with Stopped, and it records object 0
    /// as entity 50.
    /// </summary>
    private static SavedPaidConstructionStop PaidStop(BlueprintBuildState b) => new()
    {
        OriginalActionId = G1, StoppedActionId = G2, OriginalControlHash = b.ConstructionControl.EvidenceHash(), BuildPlanHash = b.PlanHash,
        PaidSubmissionHash = SavedPaidConstructionStop.SubmissionHash(b), NativeSessionId = G3, SourceFingerprint = CanonicalStateHash.Combine("source"),
        SourceGameTick = 120, NativeFactoryPassGameTick = 121, PhysicalIdleGameTick = 125, CompletedAtStop = [new() { Index = 0, EntityId = 50 }]
    };

    /// <summary>
    /// Live completion fixture: both objects completed, the disabled pass at tick 100 comes before
    /// idle at 120, and the site has two objects to match.
    /// </summary>
    private static BlueprintBuildState LiveCompleted()
    {
        var control = Control("completed_idle");
        control.PhysicalIdleVerified = true; control.PhysicalIdleVerifiedAtGameTick = 120; control.DisabledNativeFactoryPassGameTick = 100;
        return new BlueprintBuildState
        {
            ActionId = G1, PlanHash = "sha256:p", Phase = "completed", ConstructionControl = control, StructuredConstruction = new StructuredConstructionBinding(),
            Objects = [Obj(0, "completed", 50), Obj(1, "completed", 51)], Site = new BlueprintSiteSnapshot { Objects = [new(), new()] }
        };
    }

    [Fact]
    public void F16_LiveCompletedIdleProofNeedsPassThenIdleNoLaterThanNow()
    {
        Assert.True(Proven(LiveCompleted(), 130));
        var b = LiveCompleted();
        // Idle verified at 140 lies after the default proof tick 130, so the proof cannot count
        // yet.
        b.ConstructionControl.PhysicalIdleVerifiedAtGameTick = 140;
        Assert.False(Proven(b));
    }

    [Fact]
    public void F16_ProofRulesAndSavedEvidencePaths()
    {
        var b = LiveCompleted();
        b.StructuredConstruction = null;
        // Each change breaks one rule of the live proof: the binding is missing, evidence at 131
        // is newer than now (130), the site count differs, the pass at 121 is after idle at 120,
        // or an object is still pending.
        Assert.False(Proven(b));
        b = LiveCompleted();
        b.LastEvidenceGameTick = 131;
        Assert.False(Proven(b));
        b = LiveCompleted();
        b.Site.Objects.Add(new());
        Assert.False(Proven(b));
        b = LiveCompleted();
        b.ConstructionControl.DisabledNativeFactoryPassGameTick = 121;
        Assert.False(Proven(b));
        b = LiveCompleted();
        b.Objects[1].State = "pending_construction";
        Assert.False(Proven(b));

        b = LiveCompleted();
        b.ConstructionControl.Phase = "paused_idle";
        Assert.False(Proven(b));
        // A paused control needs a saved tail certificate instead; it is bound by the control's
        // evidence hash, so its ticks 120 < 121 < 125 must be strictly ordered and reached by now.
        b.SavedTailCompletion = new SavedFactoryTailCertificate
        {
            OriginalActionId = G1, OriginalControlHash = b.ConstructionControl.EvidenceHash(), BuildPlanHash = "sha256:p",
            SourceFingerprint = "x", SourceGameTick = 120, NativeFactoryPassGameTick = 121, PhysicalIdleGameTick = 125
        };
        Assert.True(Proven(b));
        // At tick 124 the certificate's idle tick 125 is still in the future, so the proof is
        // refused.
        Assert.False(Proven(b, 124));
        b.SavedTailCompletion.NativeFactoryPassGameTick = 120;
        // A pass tick equal to the source tick 120 is refused, so the pass must come strictly
        // after it.
        Assert.False(Proven(b));
        b.SavedTailCompletion.NativeFactoryPassGameTick = 121;
        // StopReason feeds the control's EvidenceHash, so changing it detaches the certificate's
        // OriginalControlHash.
        b.ConstructionControl.StopReason = "changed";
        Assert.False(Proven(b));

        b = PaidBuild();
        b.Objects.ForEach(o => o.State = "completed");
        // For a paid build still in outcome_unknown, completed objects alone prove nothing until a
        // matching paid stop is saved.
        Assert.False(Proven(b));
        b.SavedPaidStops.Add(PaidStop(b));
        Assert.True(Proven(b));
    }

    /// <summary>
    /// Slot -1 in an edge is used where the receipt gives no slot; F17 shows it matching a port on
    /// slot 0.
    /// </summary>
    private static SavedFactoryEdge Edge(int from, int fromSlot, int to, int toSlot) => new() { From = from, FromSlot = fromSlot, To = to, ToSlot = toSlot };
    private static SavedFactoryPort Port(int id, int slot, bool output, int other, int otherSlot) => new() { ObjectId = id, Slot = slot, IsOutput = output, OtherObjectId = other, OtherSlot = otherSlot };

    [Fact]
    public void F17_SavedPortsMustFormExactlyTheReceiptedGraph()
    {
        int[] ids = [1, 2];
        SavedFactoryEdge[] edges = [Edge(1, -1, 2, 0)];
        SavedFactoryPort[] ports = [Port(1, 0, true, 2, 0), Port(2, 0, false, 1, 0)];
        // The edge 1 to 2 is accepted only when both ends are present as ports that point back at
        // each other.
        Assert.Null(Topology(ids, edges, ports));
        Assert.Equal("saved_factory_native_edge_not_reciprocal", Topology(ids, edges, [ports[0]]));
    }

    [Fact]
    public void F17_EachTopologyFaultHasItsCode()
    {
        int[] ids = [1, 2];
        SavedFactoryPort[] ports = [Port(1, 0, true, 2, 0), Port(2, 0, false, 1, 0)];
        // Object ids must be a nonempty list of distinct positive values.
        Assert.Equal("saved_factory_topology_bounds", Topology([], [], []));
        Assert.Equal("saved_factory_topology_bounds", Topology([1, 0], [], []));
        Assert.Equal("saved_factory_topology_bounds", Topology([1, 1], [], []));
        // Slot 16 is out of range, and a second port on slot 0 of object 1 that disagrees about
        // its other end is refused.
        Assert.Equal("saved_factory_native_port_invalid", Topology(ids, [], [Port(1, 16, true, 2, 0)]));
        Assert.Equal("saved_factory_native_port_invalid", Topology(ids, [], [ports[0], Port(1, 0, true, 2, 1)]));
        // A receipt edge from an object to itself is refused before the ports are compared.
        Assert.Equal("saved_factory_receipt_edge_invalid", Topology(ids, [Edge(1, 0, 1, 0)], ports));
        Assert.Equal("saved_factory_native_edge_not_reciprocal", Topology(ids, [], [Port(1, 0, true, 2, 0), Port(2, 0, true, 1, 0)]));
        // Native ports with no matching receipt edge, or an edge naming a different slot, give
        // unreceipted_edge; a receipt edge with no native ports gives receipted_edge_missing.
        Assert.Equal("saved_factory_unreceipted_edge", Topology(ids, [], ports));
        Assert.Equal("saved_factory_unreceipted_edge", Topology(ids, [Edge(1, 1, 2, 0)], ports));
        Assert.Equal("saved_factory_receipted_edge_missing", Topology(ids, [Edge(1, -1, 2, 0), Edge(1, 3, 2, -1)], ports));
    }

    [Fact]
    public void F18_StopCertificateBindsTheOriginalStoppedControl()
    {
        var b = PaidBuild();
        var stop = PaidStop(b);
        // Matches binds every recorded identity, so changing only StoppedActionId is enough to
        // refuse it.
        Assert.True(stop.Matches(b, 130));
        stop.StoppedActionId = "x";
        Assert.False(stop.Matches(b, 130));
    }

    [Fact]
    public void F18_StopNeedsOneSharedInventoryAndValidCompletedEntries()
    {
        var b = PaidBuild();
        var stop = PaidStop(b);
        // At tick 124 the certificate's idle tick 125 has not been reached.
        Assert.False(stop.Matches(b, 124));
        b.Objects.ForEach(o => o.InventoryAfter = 8);
        Assert.False(stop.Matches(b, 130));
        stop.PaidSubmissionHash = SavedPaidConstructionStop.SubmissionHash(b);
        // Changing every object's InventoryAfter is refused even after the submission hash is
        // recomputed to agree.
        Assert.False(stop.Matches(b, 130));

        b = PaidBuild();
        stop = PaidStop(b);
        // An object submitted at tick 121, the disabled pass tick, is refused even with a
        // recomputed hash.
        b.Objects[2].SubmittedAtGameTick = 121;
        stop.PaidSubmissionHash = SavedPaidConstructionStop.SubmissionHash(b);
        Assert.False(stop.Matches(b, 130));

        b = PaidBuild();
        stop = PaidStop(b);
        // CompletedAtStop entries must not repeat and must name the right object index.
        stop.CompletedAtStop.Add(new() { Index = 0, EntityId = 50 });
        Assert.False(stop.Matches(b, 130));
        stop.CompletedAtStop = [new() { Index = 1, EntityId = 50 }];
        Assert.False(stop.Matches(b, 130));
        // Entity 99 is listed among the control's preexisting entities, so it cannot count as
        // completed by this build.
        b.Objects[0].EntityId = 99;
        stop.CompletedAtStop = [new() { Index = 0, EntityId = 99 }];
        Assert.False(stop.Matches(b, 130));

        b = PaidBuild();
        stop = PaidStop(b);
        // The stopped control may not also appear among the previous windows.
        b.PreviousConstructionWindows.Add(b.ConstructionControl);
        Assert.False(stop.Matches(b, 130));
        b = PaidBuild();
        stop = PaidStop(b);
        // Recomputing the control hash does not rescue a control whose drain start tick is
        // missing.
        b.ConstructionControl.DrainStartedAtGameTick = null;
        stop.OriginalControlHash = b.ConstructionControl.EvidenceHash();
        Assert.False(stop.Matches(b, 130));
    }

    [Fact]
    public void F18_CurrentStopAndLaterWindow()
    {
        var b = PaidBuild();
        var first = PaidStop(b);
        var last = PaidStop(b);
        b.SavedPaidStops.AddRange([first, last]);
        // With several matching stops, Current returns the last one saved.
        Assert.Same(last, SavedPaidConstructionStop.Current(b, 130));

        var original = b.ConstructionControl;
        var next = Control();
        next.StartedAtGameTick = 200; next.StartedAtUtc = T0.AddSeconds(1); next.PreexistingEntityIds = [99];
        b.PreviousConstructionWindows.Add(original);
        b.ConstructionControl = next;
        // Once a later window replaces the stopped control, Current finds no stop, yet the first
        // certificate still matches because the original sits in PreviousConstructionWindows.
        Assert.Null(SavedPaidConstructionStop.Current(b, 210));
        Assert.True(first.Matches(b, 210));
        // PermitsWindow accepts the next window starting at tick 200, the original's tick
        // deadline; starting at 199 or with a different drone setting is refused.
        Assert.True(first.PermitsWindow(b, original, next));
        next.StartedAtGameTick = 199;
        Assert.False(first.PermitsWindow(b, original, next));
        next.StartedAtGameTick = 200;
        next.OriginalDroneEnabled = true;
        Assert.False(first.PermitsWindow(b, original, next));

        b.ConstructionControl = null;
        // With no current control, Current returns null instead of throwing.
        Assert.Null(SavedPaidConstructionStop.Current(b, 130));
    }

    [Fact]
    public void F19_SorterFilterOnlyOnNativeInsertersWithAnUnlockedItem()
    {
        // The first argument picks the building: 2011 may take filter 1101 while 2001 may not.
        Assert.Null(Sorter.Validate(2011, true, 1101, true, true));
        Assert.Equal("INVALID_REQUEST", Sorter.Validate(2001, true, 1101, true, true));
    }

    [Fact]
    public void F19_FilterRangeUnlockAndReadbackIcon()
    {
        // With the filter flag off, filter 0 and both later flags false are accepted.
        Assert.Null(Sorter.Validate(2001, false, 0, false, false));
        // Filter ids are accepted from 0 to 32767; 32768 and -1 are refused.
        Assert.Null(Sorter.Validate(2012, true, 32767, true, true));
        Assert.Equal("INVALID_REQUEST", Sorter.Validate(2011, true, 32768, true, true));
        Assert.Equal("INVALID_REQUEST", Sorter.Validate(2011, true, -1, true, true));
        Assert.Equal("INVALID_REQUEST", Sorter.Validate(2011, false, 1101, true, true));
        // False in the fourth argument is an invalid request, while false in the fifth alone gives
        // TECHNOLOGY_LOCKED.
        Assert.Equal("INVALID_REQUEST", Sorter.Validate(2011, true, 1101, false, true));
        Assert.Equal("TECHNOLOGY_LOCKED", Sorter.Validate(2011, true, 1101, true, false));
        // Readback needs all three item values equal and the last value set to 1 exactly when a
        // nonzero item is read back.
        Assert.True(Sorter.MatchesReadback(1101, 1101, 1101, 1));
        Assert.True(Sorter.MatchesReadback(0, 0, 0, 0));
        Assert.False(Sorter.MatchesReadback(1101, 1101, 1101, 0));
        Assert.False(Sorter.MatchesReadback(0, 0, 0, 1));
        Assert.False(Sorter.MatchesReadback(1101, 1102, 1101, 1));
    }

    [Fact]
    public void F20_WindowRulesAndReservedAnchor()
    {
        // At T0+1s the stopped control's wall deadline T0+2s has not passed even though tick 150
        // is used, so no new paid window opens; at T0+5s it does.
        Assert.False(Opens(PaidBuild("paused"), false, 150, 1));
        Assert.True(Opens(PaidBuild("paused"), false, 150));
        Assert.False(StructuredConstructionWindowPolicy.StartsNewPaidWindow(PaidBuild("paused"), false, false, 210, T0.AddSeconds(5)));
        var b = PaidBuild("paused");
        // A lost binding or a missing control blocks any new window.
        b.ConstructionControl.BindingLost = true;
        Assert.False(Opens(b));
        b = PaidBuild("paused");
        b.ConstructionControl = null;
        Assert.False(Opens(b));
        b = PaidBuild("paused");
        // Sixteen previous windows block a new one; removing one leaves fifteen and a window
        // opens.
        b.PreviousConstructionWindows.AddRange(Enumerable.Range(0, 16).Select(_ => Control()));
        Assert.False(Opens(b));
        b.PreviousConstructionWindows.RemoveAt(0);
        Assert.True(Opens(b));
        b = PaidBuild("paused");
        // A window needs pending work left and no failed object.
        b.Objects.ForEach(o => o.State = "completed");
        Assert.False(Opens(b));
        b = PaidBuild("paused");
        b.Objects[0].State = "failed";
        Assert.False(Opens(b));

        b = PaidBuild();
        // In outcome_unknown a window opens only when the native stop flag is true and a saved
        // paid stop matches the build; either one alone fails.
        Assert.False(Opens(b, true));
        b.SavedPaidStops.Add(PaidStop(b));
        Assert.False(Opens(b));
        Assert.True(Opens(b, true));

        b.ConstructionControl.Anchor = new Vector3Snapshot { X = 4, Y = 5, Z = 6 };
        var current = new Vector3Snapshot { X = 1, Y = 2, Z = 3 };
        // Passing true reserves the current position, false keeps the stored anchor; in both cases
        // a new instance is returned, so later changes cannot reach the caller's vector or the
        // control's stored anchor.
        var fresh = StructuredConstructionWindowPolicy.ReserveAnchor(b, current, true);
        Assert.NotSame(current, fresh);
        Assert.Equal((1f, 2f, 3f), (fresh.X, fresh.Y, fresh.Z));
        var kept = StructuredConstructionWindowPolicy.ReserveAnchor(b, current, false);
        Assert.NotSame(b.ConstructionControl.Anchor, kept);
        Assert.Equal((4f, 5f, 6f), (kept.X, kept.Y, kept.Z));
    }

    [Fact]
    public void F21_WorkWindowBoundsAndCadence()
    {
        var c = Control();
        // Remaining ticks are the smaller of the ticks left to deadline 200 and the wall time left
        // converted to ticks. At tick 110 with 1s left the cap is 60, not 90.
        Assert.Equal(1, c.RemainingWorkGameTicks(199, T0.AddSeconds(1)));
        Assert.Equal(60, c.RemainingWorkGameTicks(110, T0.AddSeconds(1)));
        // Reaching the deadline tick, a tick before start, a wall time before start or a default
        // timestamp gives null. At T0+1.99s only 0.01s is left, less than one tick, which also
        // gives null.
        Assert.Null(c.RemainingWorkGameTicks(200, T0.AddSeconds(1)));
        Assert.Null(c.RemainingWorkGameTicks(99, T0.AddSeconds(1)));
        Assert.Null(c.RemainingWorkGameTicks(150, T0.AddSeconds(-1)));
        Assert.Null(c.RemainingWorkGameTicks(150, T0.AddSeconds(1.99)));
        Assert.Null(c.RemainingWorkGameTicks(150, default));
        c.NativeFixedDeltaTimeSeconds = 0.02;
        // With fixed delta 0.02, 0.5s left allows 25 ticks.
        Assert.Equal(25, c.RemainingWorkGameTicks(150, T0.AddSeconds(1.5)));
        c.NativeFixedDeltaTimeSeconds = 0.001;
        // With delta 0.001 the result is 30, not 500, so each tick is counted as at least 1/60s.
        Assert.Equal(30, c.RemainingWorkGameTicks(150, T0.AddSeconds(1.5)));
        // Drain time is 2.0s by default and 4.0s at delta 0.02; delta 0.5 gives NaN.
        Assert.Equal(2.0, Control().DrainWallSeconds());
        c.NativeFixedDeltaTimeSeconds = 0.02;
        Assert.Equal(4.0, c.DrainWallSeconds());
        c.NativeFixedDeltaTimeSeconds = 0.5;
        Assert.True(double.IsNaN(c.DrainWallSeconds()));
    }

    [Fact]
    public void F21_StopDrainPassIdleAndDroneRestore()
    {
        var t1 = T0.AddSeconds(1);
        var c = Control();
        c.OriginalDroneEnabled = true;
        // Nothing is unknown before a stop has been requested.
        Assert.False(c.StopOutcomeUnknown(150, t1));
        Assert.True(c.RequestStop("construction_complete_draining", 150, t1, false));
        // The first stop wins: the second request returns false and leaves reason and phase
        // unchanged, but its true argument still sets BindingLost.
        Assert.False(c.RequestStop("other", 151, t1, true));
        Assert.Equal(("construction_complete_draining", "stop_draining", true), (c.StopReason, c.Phase, c.BindingLost));
        c.BindingLost = false;
        // From the stop at tick 150 and T0+1s, the outcome becomes unknown at tick 270 (150 plus
        // the 120-tick tail) or at 2s of wall time, whichever comes first; a null tick is unknown
        // at once.
        Assert.False(c.StopOutcomeUnknown(269, t1.AddSeconds(1)));
        Assert.True(c.StopOutcomeUnknown(270, t1.AddSeconds(1)));
        Assert.True(c.StopOutcomeUnknown(269, t1.AddSeconds(2)));
        Assert.True(c.StopOutcomeUnknown(null, t1));

        // A disabled pass is recorded only after dispatch is disabled and at or after drain start
        // 150. Only the first is kept, so 151 afterwards returns false.
        Assert.False(c.RecordDisabledNativeFactoryPass(151));
        c.DispatchDisabled = true;
        Assert.False(c.RecordDisabledNativeFactoryPass(149));
        Assert.False(c.NativeDrainBarrierPassed(151, true));
        Assert.True(c.RecordDisabledNativeFactoryPass(150));
        Assert.False(c.RecordDisabledNativeFactoryPass(151));
        Assert.Equal(150, c.DisabledNativeFactoryPassGameTick);
        // The drain barrier needs a tick after the recorded pass at 150 and its flag argument
        // true.
        Assert.False(c.NativeDrainBarrierPassed(150, true));
        Assert.False(c.NativeDrainBarrierPassed(151, false));
        // Physical idle needs both flags; a later call still returns true but keeps the first idle
        // tick 151.
        Assert.False(c.TryMarkPhysicalIdle(151, true, false));
        Assert.True(c.TryMarkPhysicalIdle(151, true, true));
        Assert.True(c.TryMarkPhysicalIdle(160, true, true));
        Assert.Equal(151, c.PhysicalIdleVerifiedAtGameTick);

        // Restoring the drone setting is refused while draining and allowed in completed_idle
        // unless the last argument is true.
        Assert.False(c.MayRestoreOriginalDroneSetting(true, true, true, false));
        c.Phase = "completed_idle";
        Assert.True(c.MayRestoreOriginalDroneSetting(true, true, true, false));
        Assert.False(c.MayRestoreOriginalDroneSetting(true, true, true, true));
        c.Validate(100);
        c.DispatchDisabled = false;
        c.Validate(100);
        c.OriginalDroneEnabled = false;
        // Clearing OriginalDroneEnabled makes the otherwise valid record fail Validate.
        Assert.Throws<InvalidDataException>(() => c.Validate(100));

        var lost = Control();
        // A stop needs a nonempty reason and a tick no earlier than start 100, and throws
        // InvalidOperationException otherwise. A default wall time is accepted but marks the
        // control interrupted and binding-lost without drain start, so its outcome is unknown
        // immediately.
        Assert.Equal("A stop needs its original finite clock facts.", Assert.Throws<InvalidOperationException>(() => lost.RequestStop("", 150, t1, false)).Message);
        Assert.Throws<InvalidOperationException>(() => lost.RequestStop("r", 99, t1, false));
        Assert.True(lost.RequestStop("r", 150, default, false));
        Assert.Equal(("interrupted", true, null), (lost.Phase, lost.BindingLost, lost.DrainStartedAtGameTick));
        Assert.True(lost.StopOutcomeUnknown(150, t1));
    }

    [Fact]
    public void F21_RecordValidityLeaseAndReadmission()
    {
        var c = Control();
        c.Validate(100);
        // Validate(101) throws while Validate(100), the control's start tick, passes.
        Assert.Throws<InvalidDataException>(() => c.Validate(101));
        c.Phase = "running";
        Assert.Equal("Invalid finite structured construction control record.", Bad(() => c.Validate(100)));
        c = Control();
        c.WorkDeadlineUtc = T0.AddSeconds(61);
        // A 61s wall deadline is refused at the default tick length but accepted at delta 0.02.
        Assert.Throws<InvalidDataException>(() => c.Validate(100));
        c.NativeFixedDeltaTimeSeconds = 0.02;
        c.Validate(100);

        c = Control();
        c.WorkDeadlineUtc = T0.AddSeconds(40);
        // Renewal extends the lease 30s, to T0+31s, but never past the wall deadline T0+40s, and
        // fails once the deadline is reached.
        Assert.True(c.RenewObservationLease(T0.AddSeconds(1)));
        Assert.Equal(T0.AddSeconds(31), c.ObservationLeaseExpiresAtUtc);
        Assert.True(c.RenewObservationLease(T0.AddSeconds(30)));
        Assert.Equal(T0.AddSeconds(40), c.ObservationLeaseExpiresAtUtc);
        Assert.False(c.RenewObservationLease(T0.AddSeconds(40)));
        c.RequestStop("r", 150, T0.AddSeconds(10), false);
        Assert.False(c.RenewObservationLease(T0.AddSeconds(11)));
        c.NativeFixedDeltaTimeSeconds = 0.02;
        // After the stop at T0+10s with delta 0.02, renewal at T0+11s ends the lease at T0+14s,
        // that is 10s plus the 4.0s drain time.
        Assert.True(c.RenewObservationLease(T0.AddSeconds(11)));
        Assert.Equal(T0.AddSeconds(14), c.ObservationLeaseExpiresAtUtc);

        var original = Stopped();
        // Readmission needs idle tick 125 reached and either the tick deadline 200 or the wall
        // deadline T0+2s passed; T0+1.9s at tick 199 meets neither.
        Assert.True(original.CanReadmitPaidPending(200, T0.AddSeconds(1)));
        Assert.True(original.CanReadmitPaidPending(150, T0.AddSeconds(2)));
        Assert.False(original.CanReadmitPaidPending(199, T0.AddSeconds(1.9)));
        Assert.False(original.CanReadmitPaidPending(124, T0.AddSeconds(3)));
        var next = Control();
        next.StartedAtGameTick = 200; next.StartedAtUtc = T0.AddSeconds(1); next.PreexistingEntityIds = [99];
        // A new window must start at or after the original's deadlines and carry over its
        // preexisting entity ids; an empty list is refused.
        Assert.True(next.IsNewWindowFor(original));
        next.PreexistingEntityIds = [];
        Assert.False(next.IsNewWindowFor(original));
        var same = Control();
        Assert.True(same.RetainsOriginalWindowAndSubmission(Control()));
        same.NativeCreateActionId = G2;
        // Keeping the original window requires the same native create action id.
        Assert.False(same.RetainsOriginalWindowAndSubmission(Control()));
    }

    /// <summary>
    /// Builds a site that passed the native check, with count identical objects, an optional model
    /// index and no parameters.
    /// </summary>
    private static BlueprintSiteSnapshot Site(int item, int count, int? model = null) => new()
    {
        NativeCheckPerformed = true, NativeCheckPassed = true,
        Objects = Enumerable.Range(0, count).Select(_ => new BlueprintSiteObjectSnapshot { ItemId = item, NativeModelIndex = model, Parameters = [] }).ToList()
    };

    private static StructuredConstructionBinding Binding(string kind, int steps) => new()
    {
        Kind = kind, JourneyId = G1, NativePlanHash = "sha256:x",
        Steps = Enumerable.Range(0, steps).Select(_ => new StructuredConstructionConnection()).ToList()
    };

    private static StructuredConstructionBinding StackBinding() => new()
    {
        Kind = "core", JourneyId = G1, NativePlanHash = "sha256:x", SourceObjectId = 5, StackConstruction = LayerPlan(),
        Steps = [new() { InputObjectId = 5, InputFromSlot = 15, InputToSlot = 14, NativeModelIndex = 7 }],
        Endpoints = [new() { ObjectId = 5, ItemId = 2101 }]
    };

    [Fact]
    public void F22_BindingMustMatchItsApprovedSite()
    {
        Binding("belt", 2).Validate(Site(2001, 2));
        var binding = Binding("belt", 2);
        binding.JourneyId = "abc";
        Assert.Equal("Invalid native structured construction provenance.", Bad(() => binding.Validate(Site(2001, 2))));
    }

    [Fact]
    public void F22_ItemLimitsKindsEndpointsModelAndStack()
    {
        const string provenance = "Invalid native structured construction provenance.";
        Binding("belt", 12).Validate(Site(2001, 12));
        // Belt bindings allow up to 12 steps and core up to 8; a core binding on a 2001 site, or a
        // step count unequal to the site object count, is refused.
        Assert.Equal(provenance, Bad(() => Binding("belt", 13).Validate(Site(2001, 13))));
        Binding("core", 8).Validate(Site(2104, 8));
        Assert.Equal(provenance, Bad(() => Binding("core", 9).Validate(Site(2104, 9))));
        Assert.Equal(provenance, Bad(() => Binding("core", 2).Validate(Site(2001, 2))));
        Assert.Equal(provenance, Bad(() => Binding("belt", 1).Validate(Site(2001, 2))));
        var resource = Binding("resource", 1);
        resource.ResourceNodeId = 4; resource.ResourceStateHash = "r";
        var miner = Site(2301, 1);
        // A resource binding also needs the miner's parameters to carry its resource node id 4.
        Assert.Equal(provenance, Bad(() => resource.Validate(miner)));
        miner.Objects[0].Parameters.Add(4);
        resource.Validate(miner);
        var sourced = Binding("belt", 2);
        sourced.SourceObjectId = 7;
        // A source object id needs an endpoint with the same object id and a nonzero item.
        Assert.Equal(provenance, Bad(() => sourced.Validate(Site(2001, 2))));
        sourced.Endpoints.Add(new() { ObjectId = 7 });
        Assert.Equal("Invalid native structured endpoint identity.", Bad(() => sourced.Validate(Site(2001, 2))));
        sourced.Endpoints[0].ItemId = 2001;
        sourced.Validate(Site(2001, 2));
        var modelled = Binding("belt", 2);
        modelled.Steps[1].NativeModelIndex = 3;
        // Model indexes are compared per step with the site, so one step at 3 against an
        // unmodelled site fails, and all steps at 3 match a site at model 3.
        Assert.Equal("Structured native model binding differs from its approved site.", Bad(() => modelled.Validate(Site(2001, 2))));
        modelled.Steps[0].NativeModelIndex = 3;
        modelled.Validate(Site(2001, 2, 3));

        StackBinding().Validate(Site(2101, 1, 7));
        var stack = StackBinding();
        stack.Steps[0].InputToSlot = 13;
        // Stack step slots must echo the plan's 15 to 14, and the plan's own identity rules are
        // checked as well.
        Assert.Equal("Invalid native stack construction binding.", Bad(() => stack.Validate(Site(2101, 1, 7))));
        stack = StackBinding();
        stack.StackConstruction.EvidenceVersion = 2;
        Assert.Equal("Invalid native stack construction identity.", Bad(() => stack.Validate(Site(2101, 1, 7))));
    }

    [Fact]
    public void F22_ProvenanceHashes()
    {
        // ImmutableHash is deterministic across equal instances and changes with any step field
        // such as Yaw.
        var hash = StackBinding().ImmutableHash();
        Assert.Equal(hash, StackBinding().ImmutableHash());
        var changed = StackBinding();
        changed.StackConstruction = null;
        var withoutStack = changed.ImmutableHash();
        Assert.NotEqual(hash, withoutStack);
        // A stack plan wraps the hash of the binding without it together with the plan hash, so
        // removing the plan yields the inner value.
        Assert.Equal(CanonicalStateHash.Combine("structured-native-stack-v1", withoutStack, Stacking.PlanHash(LayerPlan())), hash);
        changed.Steps[0].Yaw = 90;
        Assert.NotEqual(withoutStack, changed.ImmutableHash());
        var step = new StructuredConstructionConnection();
        var unmodelled = step.Hash();
        step.NativeModelIndex = 7;
        // A step's model index wraps its unmodelled hash the same way.
        Assert.Equal(CanonicalStateHash.Combine("structured-native-model-v1", unmodelled, 7), step.Hash());
        changed.Steps.Add(null);
        // A null step makes hashing throw rather than being skipped.
        Assert.Equal("Invalid structured provenance collections.", Bad(() => changed.ImmutableHash()));

        FactoryConnectionSnapshot Link(int slot) => new() { Slot = slot, OtherObjectId = 8, OtherSlot = slot };
        var endpoint = new StructuredConstructionEndpoint { ObjectId = 5, ItemId = 2101, ExistingConnections = [Link(1), Link(0)] };
        var reordered = new StructuredConstructionEndpoint { ObjectId = 5, ItemId = 2101, ExistingConnections = [Link(0), Link(1)] };
        // Endpoint hashes ignore connection order but throw on a duplicate connection.
        Assert.Equal(endpoint.Hash(), reordered.Hash());
        reordered.ExistingConnections.Add(Link(1));
        Assert.Throws<InvalidDataException>(() => reordered.Hash());
        endpoint.ObjectId = 0;
        Assert.Equal("Invalid native structured endpoint identity.", Bad(() => endpoint.Validate()));
    }

    private static StructuredEmptyBeltSource BeltSource() => new()
    {
        ObjectId = 7, BindingHash = CanonicalStateHash.Combine("binding"), CargoHash = CanonicalStateHash.Combine("cargo"),
        CompletionTopologyHash = CanonicalStateHash.Combine("topology")
    };

    private static StructuredConstructionBinding BeltExtension()
    {
        var binding = Binding("belt", 2);
        binding.SourceObjectId = 7;
        binding.Endpoints = [new() { ObjectId = 7, ItemId = 2001, ExistingConnections = [new() { Slot = 1, OtherObjectId = 6, OtherSlot = 0 }] }];
        binding.Steps = [
            new() { InputStepIndex = -1, InputObjectId = 7, InputToSlot = 1, OutputStepIndex = 1, OutputToSlot = 1 },
            new() { InputStepIndex = 0, InputToSlot = 1, OutputStepIndex = -1, OutputToSlot = -1 }];
        binding.EmptyBeltSource = BeltSource();
        return binding;
    }

    [Fact]
    public void F23_StoredEmptyTailMatchesOnlyAnEmptySameObservation()
    {
        var s = BeltSource();
        // A stored empty tail matches only the same object, the same three hashes and zero current
        // cargo stacks.
        Assert.True(s.MatchesCurrent(7, s.BindingHash, s.CargoHash, s.CompletionTopologyHash, 0));
        Assert.False(s.MatchesCurrent(7, s.BindingHash, s.CargoHash, s.CompletionTopologyHash, 1));
    }

    [Fact]
    public void F23_StoredEvidenceAndTheNewBeltChain()
    {
        var s = BeltSource();
        Assert.False(s.MatchesCurrent(8, s.BindingHash, s.CargoHash, s.CompletionTopologyHash, 0));
        Assert.False(s.MatchesCurrent(7, s.BindingHash, CanonicalStateHash.Combine("cargo2"), s.CompletionTopologyHash, 0));
        s.CargoStackCount = 2;
        // Stored evidence with a nonzero cargo count throws instead of returning false.
        Assert.Equal("Invalid empty belt source evidence.", Bad(() => s.MatchesCurrent(7, s.BindingHash, s.CargoHash, s.CompletionTopologyHash, 2)));
        s = BeltSource();
        s.ObjectId = 0;
        // A source with object id 0 cannot be hashed.
        Assert.Throws<InvalidDataException>(() => s.Hash());

        // Extension fixture: existing object 7 feeds step 0 on slot 1, step 0 outputs to step 1,
        // and step 1 leaves an open end; the endpoint's existing connection on slot 1 is its one
        // open tail.
        BeltExtension().Validate(Site(2001, 2));
        var binding = BeltExtension();
        binding.Steps[1].InputStepIndex = -1;
        // Cutting the chain from step 0 to step 1 is refused.
        Assert.Equal("Empty source extension requires the exact directed NEW belt chain.", Bad(() => binding.Validate(Site(2001, 2))));
        binding = BeltExtension();
        binding.Endpoints[0].ExistingConnections[0].Slot = 0;
        Assert.Equal("Empty source extension requires one exact existing open belt tail and only new output objects.",
            Bad(() => binding.Validate(Site(2001, 2))));
        var unverified = Site(2001, 2);
        unverified.NativeCheckPassed = false;
        // An extension is refused on a site whose native check did not pass.
        Assert.Throws<InvalidDataException>(() => BeltExtension().Validate(unverified));
        var hash = BeltExtension().ImmutableHash();
        binding = BeltExtension();
        binding.EmptyBeltSource = null;
        // The empty-belt source wraps the hash of the binding without it, like the stack plan
        // does.
        Assert.Equal(CanonicalStateHash.Combine("structured-empty-belt-source-v1", binding.ImmutableHash(), BeltSource().Hash()), hash);
    }

    [Fact]
    public void F24_TankCountOnlyForTheExpectedTank()
    {
        // The last argument is returned only when the first and fourth agree and are positive, the
        // second and third agree, and neither of the last two is negative.
        Assert.Equal(50, Tank(10, 2, 2, 10, 1000, 50));
        Assert.Null(Tank(10, 2, 3, 10, 1000, 50));
    }

    [Fact]
    public void F24_EmptyTankAndInvalidValues()
    {
        // Zero as fifth argument allows only a zero count; 0 with 5 is refused.
        Assert.Equal(0, Tank(10, 2, 2, 10, 0, 0));
        Assert.Equal(0, Tank(10, 2, 2, 10, 1000, 0));
        Assert.Null(Tank(10, 2, 2, 10, 0, 5));
        Assert.Null(Tank(10, 2, 2, 11, 1000, 5));
        Assert.Null(Tank(0, 2, 2, 0, 1000, 5));
        Assert.Null(Tank(10, 2, 2, 10, 1000, -1));
        Assert.Null(Tank(10, 2, 2, 10, -1, 0));
    }

    /// <summary>
    /// Entity ids are node id plus 10, so they never collide with node ids in these fixtures.
    /// </summary>
    private static WindPowerNode Node(int id, int network, int generator, int[] links, params int[] consumers) => new()
    {
        NodeId = id, EntityId = 10 + id, NetworkId = network, GeneratorId = generator, ConnectedNodeIds = links.ToList(), ConsumerIds = consumers.ToList()
    };

    /// <summary>
    /// A chain 1-2-3 in one network: node 1 holds generator 21 and consumers 5 and 9, node 2 also
    /// covers 9, and consumer 7 is already unpowered.
    /// </summary>
    private static WindPowerState WindState() => new()
    {
        Nodes = [Node(1, 1, 21, [2], 5, 9), Node(2, 1, 0, [1, 3], 9), Node(3, 1, 0, [2])], UnpoweredConsumerIds = [7]
    };

    [Fact]
    public void F25_RemovingTheGeneratorNodeDisconnectsOnlyItsOwnConsumers()
    {
        // Removing node 1 drops it from node 2's links and leaves one component [2, 3]. Consumer 9
        // stays covered by node 2, so only 5 is disconnected, and the unpowered list becomes [5,
        // 7].
        var p = Wind.Project(WindState(), 1);
        Assert.Equal(21, p.Target.GeneratorId);
        Assert.Equal([2, 3], p.Nodes.Select(n => n.NodeId));
        Assert.Equal([3], p.Nodes[0].ConnectedNodeIds);
        Assert.Equal([2, 3], Assert.Single(p.Components).NodeIds);
        Assert.Equal([9], p.Components[0].ConsumerIds);
        Assert.Equal([5], p.DisconnectedConsumerIds);
        Assert.Equal([5, 7], p.UnpoweredConsumerIds);
        Assert.Equal("The wind power node is absent from the complete topology.", BadArg(() => Wind.Project(WindState(), 99)));
    }

    [Fact]
    public void F25_TargetTopologyAndObservedResult()
    {
        var target = new FactoryEntitySnapshot
        {
            ObjectKind = "entity", ObjectId = 4, ItemId = 2203, ComponentKind = "power-generator", Connections = [],
            Buffers = [new() { Role = "power-generation-current-tick", CountUnit = "joules_per_tick" }]
        };
        // A supported target is a generator entity with no connections and at most one buffer; a
        // joules_per_tick buffer may not set UnitsPerItem, while an items buffer may.
        Assert.True(Wind.SupportsSnapshot(target));
        Assert.False(Wind.SupportsSnapshot(null));
        target.Buffers[0].UnitsPerItem = 1;
        Assert.False(Wind.SupportsSnapshot(target));
        target.Buffers[0].CountUnit = "items";
        Assert.True(Wind.SupportsSnapshot(target));
        target.Buffers.Add(target.Buffers[0]);
        Assert.False(Wind.SupportsSnapshot(target));
        target.Buffers = [];
        target.Connections.Add(new());
        Assert.False(Wind.SupportsSnapshot(target));

        // Projecting from node 2, which has no generator, is refused.
        Assert.Equal("The wind target requires exactly one generator.", BadArg(() => Wind.Project(WindState(), 2)));
        var state = WindState();
        state.Nodes[1].ConnectedNodeIds.Remove(1);
        // Validate refuses a one-way link, two unlinked nodes in one network, and a consumer
        // shared across networks.
        Assert.Equal("A power connection is dangling, cross-network or nonreciprocal.", BadArg(() => Wind.Validate(state)));
        state = new WindPowerState { Nodes = [Node(1, 1, 21, []), Node(2, 1, 0, [])] };
        Assert.Equal("A native power network contains disconnected node components.", BadArg(() => Wind.Validate(state)));
        state = new WindPowerState { Nodes = [Node(1, 1, 21, [], 5), Node(2, 2, 0, [], 5)] };
        Assert.Equal("A consumer belongs to multiple native power networks.", BadArg(() => Wind.Validate(state)));
        state = WindState();
        // Node 3 is not adjacent to node 1, so its coverage of consumer 5 makes the unlink
        // refused.
        state.Nodes[2].ConsumerIds.Add(5);
        Assert.Equal("Native wind unlink would leave consumer coverage outside its neighboring power nodes.",
            BadArg(() => Wind.Project(state, 1)));

        var expected = Wind.Project(WindState(), 1);
        var actual = new WindPowerState { Nodes = [Node(3, 1, 0, [2]), Node(2, 1, 0, [3], 9)], UnpoweredConsumerIds = [7, 5] };
        // Matching ignores node and unpowered-list order, but a consumer left off the unpowered
        // list is refused.
        Assert.True(Wind.Matches(expected, actual));
        actual.UnpoweredConsumerIds = [7];
        Assert.False(Wind.Matches(expected, actual));

        var line = new WindPowerState { Nodes = [Node(1, 1, 0, [2], 5), Node(2, 1, 21, [1, 3]), Node(3, 1, 0, [2], 6)] };
        // Removing the middle node splits the network in two while consumers 5 and 6 stay covered
        // by their own nodes.
        var split = Wind.Project(line, 2);
        Assert.Equal(2, split.Components.Count);
        Assert.Empty(split.DisconnectedConsumerIds);
        var renumbered = new WindPowerState { Nodes = [Node(1, 1, 0, [], 5), Node(3, 4, 0, [], 6)] };
        // Network ids only need to group nodes as the projection does, yet the fingerprint still
        // tells one shared network from two.
        Assert.True(Wind.Matches(split, renumbered));
        var sameNetworks = new WindPowerState { Nodes = [Node(1, 1, 0, [], 5), Node(3, 1, 0, [], 6)] };
        Assert.NotEqual(Wind.Fingerprint(sameNetworks), Wind.Fingerprint(renumbered));
    }

    /// <summary>
    /// Stack of layers 5 and 6 with 6 on top and attachment 11 on layer 6, and the given id
    /// recorded as selected.
    /// </summary>
    private static FactoryEntitySnapshot Selected(int id, int item)
    {
        var selected = Entity(id, item);
        selected.Stack = StackAfter(6, 5, 6);
        selected.Stack.SelectedObjectId = id;
        selected.Stack.Attachments.Add(new NativeStackAttachmentSnapshot { ParentObjectId = 6, Entity = Entity(11, 2107) });
        return selected;
    }

    private static (PrepareConfigureBuildingRequest, PreparedNormalAction) StorageEcho() => (
        new PrepareConfigureBuildingRequest { EntityId = 5, StorageOperation = "set-bans" },
        new PreparedNormalAction
        {
            Prepared = true, ActionKind = "configure-building", PlanToken = "t", PlannedStorageOperation = "set-bans", PlannedStorageConfiguration = new object(), TargetObjectId = 5,
            NativeStorageConfiguration = new() { EvidenceVersion = 1, StorageItemId = 2101, PreservesOtherLayers = true, SelectedObjectId = 5, TargetObjectId = 5, RootObjectId = 5, LayerObjectIds = [5, 6], AttachmentObjectIds = [11] }
        });

    [Fact]
    public void F26_SelectedStorageLayerIsItsOwnTarget()
    {
        // A selected storage layer is its own target, but only in a stack observed as complete.
        Assert.Equal(5, Target(Selected(5, 2101)));
        var selected = Selected(5, 2101);
        selected.Stack.State = "partial";
        Assert.Equal(0, Target(selected));
    }

    [Fact]
    public void F26_AttachmentParentEchoAndStorageState()
    {
        // Selecting attachment 11 targets its parent layer 6; a different item, an id not in the
        // stack, a wrong top, a mismatched selected id, a non-storage parent or a missing stack
        // all give 0.
        Assert.Equal(6, Target(Selected(11, 2107)));
        Assert.Equal(0, Target(Selected(5, 2102)));
        Assert.Equal(0, Target(Selected(5, 2001)));
        Assert.Equal(0, Target(Selected(12, 2107)));
        var selected = Selected(5, 2101);
        selected.Stack.TopObjectId = 5;
        Assert.Equal(0, Target(selected));
        selected = Selected(5, 2101);
        selected.Stack.SelectedObjectId = 6;
        Assert.Equal(0, Target(selected));
        selected = Selected(11, 2107);
        selected.Stack.Layers[1].ItemId = 2001;
        Assert.Equal(0, Target(selected));
        selected.Stack = null;
        Assert.Equal(0, Target(selected));

        var (request, response) = StorageEcho();
        // The echo needs the same operation and entity, and a native configuration whose root,
        // target and member lists describe that stack.
        Assert.True(Echo(request, response));
        Assert.False(Echo(request, null));
        request.StorageOperation = "sort";
        Assert.False(Echo(request, response));
        (request, response) = StorageEcho();
        // Selecting the attachment is echoed only when its id is in AttachmentObjectIds; an empty
        // list, or a layer id in its place, is refused.
        request.EntityId = 11;
        response.NativeStorageConfiguration.SelectedObjectId = 11;
        Assert.True(Echo(request, response));
        response.NativeStorageConfiguration.AttachmentObjectIds = [];
        Assert.False(Echo(request, response));
        (request, response) = StorageEcho();
        response.NativeStorageConfiguration.AttachmentObjectIds = [6];
        Assert.False(Echo(request, response));
        (request, response) = StorageEcho();
        response.NativeStorageConfiguration.RootObjectId = 6;
        Assert.False(Echo(request, response));
        (request, response) = StorageEcho();
        response.TargetObjectId = 7; response.NativeStorageConfiguration.TargetObjectId = 7;
        Assert.False(Echo(request, response));

        // A storage state keeps up to 100 grids; 101 or a null grid throws ArgumentException.
        var grid = new StorageUiGrid(1101, 1, 0, 0, 100);
        Assert.Equal(100, new StorageUiState("m", 0, Enumerable.Repeat(grid, 100)).Grids.Count);
        Assert.Equal("storage_state_unsupported", BadArg(() => new StorageUiState("m", 0, Enumerable.Repeat(grid, 101))));
        Assert.Throws<ArgumentException>(() => new StorageUiState("m", 0, [grid, null]));
    }
}
