/*
 * Unit tests for the Dyson design preview and structure policies, assembler input, belt path
 * reversal, ejector orbit configuration, station delivery settings and the canonical state hash.
 * Each test builds requests and echoes through the private helpers at the bottom. Neutral sets the
 * mode-specific fields to -1, empty strings or "none", and each helper changes only what its mode
 * needs. The echo helpers compute binding and configuration hashes through the policy under test,
 * so a test that edits a field afterwards must call Rebind or Rehash again if it wants the hash to
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Bridge.Core.Celestial;
using Norretro.Bridge.Core.Factory;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Logistics;

namespace Norretro.Bridge.Core.Tests;

public class CelestialAndFactoryEchoTests
{
    /// <summary>
    /// Refusal codes shared by the preview tests. ValidateRequest returns one of them, or null when
    /// the request is accepted.
    /// </summary>
    private const string PreviewShape = "dyson_design_preview_requires_one_layer_hash_and_1_to_64_steps";
    private const string PreviewStepIds = "dyson_design_preview_requires_unique_negative_step_ids_and_one_layer";
    private const string PreviewReferences = "dyson_design_preview_references_must_select_prior_nodes";

    /// <summary>
    /// Negative ids refer to earlier steps and positive ids to existing nodes.
    /// </summary>
    [Fact]
    public void C01_PreviewResolvesPriorNodeStepsAndRefusesUnboundReferences()
    {
        // Step -2 is a frame from node step -1 to existing node 5, so validation passes and the
        // frame keeps the negative id -1 as its first endpoint.
        var request = Preview(Step(-1, Node(1)), Step(-2, Frame(1, -1, 5)));
        Assert.Null(DysonDesignPreviewPolicy.ValidateRequest(1, request));
        Assert.Equal(-1, request.Steps[1].Structure.NodeAId);
        // Only the positive id is checked against the existing set: 5 is bound when 5 exists and
        // unbound when only 4 does.
        Assert.True(DysonDesignPreviewPolicy.ExistingReferencesBound(request, new[] { 5 }));
        Assert.False(DysonDesignPreviewPolicy.ExistingReferencesBound(request, new[] { 4 }));

        // No step has id -9, so the same request now fails as an unresolved reference.
        request.Steps[1].Structure.NodeAId = -9;
        Assert.Equal(PreviewReferences, DysonDesignPreviewPolicy.ValidateRequest(1, request));
    }

    [Fact]
    public void C01_PreviewBoundsStepsLayerAndPlaceholders()
    {
        // Builds n node steps with ids -1 to -n, all on layer 1.
        DysonDesignPreviewRequest Nodes(int n) => Preview(Enumerable.Range(1, n).Select(i => Step(-i, Node(1))).ToArray());
        // 64 steps pass while 65 or 0 fail. A zero layer argument fails with the same code, as do
        // layer 11 (even when argument and structure agree) and an empty expected design hash.
        Assert.Null(DysonDesignPreviewPolicy.ValidateRequest(1, Nodes(64)));
        Assert.Equal(PreviewShape, DysonDesignPreviewPolicy.ValidateRequest(1, Nodes(65)));
        Assert.Equal(PreviewShape, DysonDesignPreviewPolicy.ValidateRequest(1, Nodes(0)));
        Assert.Equal(PreviewShape, DysonDesignPreviewPolicy.ValidateRequest(0, Nodes(1)));
        Assert.Equal(PreviewShape, DysonDesignPreviewPolicy.ValidateRequest(11, Preview(Step(-1, Node(11)))));
        var noHash = Nodes(1);
        noHash.ExpectedDesignStateHash = "";
        Assert.Equal(PreviewShape, DysonDesignPreviewPolicy.ValidateRequest(1, noHash));

        // Step ids must be negative and unique, and each structure must sit on the request's
        // layer: id 0, a repeated -1 and a node on layer 2 all fail with the step-id code.
        Assert.Equal(PreviewStepIds, DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(0, Node(1)))));
        Assert.Equal(PreviewStepIds, DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(-1, Node(1)), Step(-1, Node(1)))));
        Assert.Equal(PreviewStepIds, DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(-1, Node(2)))));

        // A frame may join two earlier node steps. Joining -1 to -1 instead returns the frame's
        // own distinct-node code, so ValidateRequest passes structure refusals through unchanged.
        Assert.Null(DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(-1, Node(1)), Step(-2, Node(1)), Step(-3, Frame(1, -1, -2)))));
        Assert.Equal("dyson_frame_requires_two_distinct_existing_nodes",
            DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(-1, Node(1)), Step(-2, Frame(1, -1, -1)))));
        // Step -3 refers to step -2, which is a frame and not a node, so the request fails even
        // though -2 comes earlier.
        Assert.Equal(PreviewReferences,
            DysonDesignPreviewPolicy.ValidateRequest(1, Preview(Step(-1, Node(1)), Step(-2, Frame(1, -1, 5)), Step(-3, Frame(1, -2, 5)))));
    }

    /// <summary>
    /// The structure request must carry only its own parameters and the current design hash.
    /// </summary>
    [Fact]
    public void C02_StructureRequestMustBeExclusiveAndCarryTheDesignHash()
    {
        // A frame on layer 1 between nodes 1 and 2, with PlanetId 3 and hash "h", passes.
        Assert.Null(DysonStructurePolicy.ValidateRequest(DysonRequest(Frame(1, 1, 2))));
        // Kinds map to engine method names, and any other kind, such as "ring", maps to an empty
        // string.
        Assert.Equal("DysonSphereLayer.NewDysonFrame", DysonStructurePolicy.NativeOperation("frame"));
        Assert.Equal("DysonSphereLayer.NewDysonShell", DysonStructurePolicy.NativeOperation("shell"));
        Assert.Equal("", DysonStructurePolicy.NativeOperation("ring"));

        var request = DysonRequest(Frame(1, 1, 2));
        // PlanetId 0 alone gives the design-hash refusal. Adding EntityId 7 changes the result to
        // the exclusive-parameters refusal, which is therefore reported ahead of it.
        request.PlanetId = 0;
        Assert.Equal("dyson_structure_current_design_hash_required", DysonStructurePolicy.ValidateRequest(request));
        request.EntityId = 7;
        Assert.Equal("dyson_structure_exclusive_parameters_required", DysonStructurePolicy.ValidateRequest(request));
        var version = DysonRequest(Frame(1, 1, 2));
        // StateHashVersion 2 fails, while the 1 from Neutral passes.
        version.StateHashVersion = 2;
        Assert.Equal("dyson_structure_current_design_hash_required", DysonStructurePolicy.ValidateRequest(version));
    }

    /// <summary>
    /// Each structure kind is checked against its own shape rule.
    /// </summary>
    [Fact]
    public void C02_EachStructureKindHoldsItsOwnShape()
    {
        const string node = "dyson_node_requires_only_finite_layer_local_position";
        const string frame = "dyson_frame_requires_two_distinct_existing_nodes";
        const string shell = "dyson_shell_requires_unique_ordered_boundary_nodes";
        const string layer = "dyson_structure_invalid_layer_or_prototype";
        // The default node at (1, 0, 0) passes. (0.5, 0.5, 0.5), a NaN x and a node that names
        // NodeAId all fail the node rule.
        Assert.Null(DysonStructurePolicy.ValidateStructure(Node(1)));
        Assert.Equal(node, DysonStructurePolicy.ValidateStructure(Node(1, 0.5f, 0.5f, 0.5f)));
        Assert.Equal(node, DysonStructurePolicy.ValidateStructure(Node(1, float.NaN)));
        var linked = Node(1);
        linked.NodeAId = 1;
        Assert.Equal(node, DysonStructurePolicy.ValidateStructure(linked));

        // A frame with Euler set is still accepted, while a frame from node 2 to itself is
        // refused.
        var euler = Frame(1, 1, 2);
        euler.Euler = true;
        Assert.Null(DysonStructurePolicy.ValidateStructure(euler));
        Assert.Equal(frame, DysonStructurePolicy.ValidateStructure(Frame(1, 2, 2)));

        // Shells accept 3 to 32 boundary nodes. Two or 33 nodes, a repeated id and a zero id are
        // refused.
        Assert.Null(DysonStructurePolicy.ValidateStructure(Shell(1, 1, 2, 3)));
        Assert.Null(DysonStructurePolicy.ValidateStructure(Shell(1, Enumerable.Range(1, 32).ToArray())));
        Assert.Equal(shell, DysonStructurePolicy.ValidateStructure(Shell(1, Enumerable.Range(1, 33).ToArray())));
        Assert.Equal(shell, DysonStructurePolicy.ValidateStructure(Shell(1, 1, 2)));
        Assert.Equal(shell, DysonStructurePolicy.ValidateStructure(Shell(1, 1, 2, 2)));
        Assert.Equal(shell, DysonStructurePolicy.ValidateStructure(Shell(1, 1, 2, 0)));

        // A null structure, layer 11 and PrototypeId 256 share the layer-or-prototype code, while
        // an unknown kind gets its own code.
        Assert.Equal(layer, DysonStructurePolicy.ValidateStructure(null));
        Assert.Equal(layer, DysonStructurePolicy.ValidateStructure(Node(11)));
        var prototype = Node(1);
        prototype.PrototypeId = 256;
        Assert.Equal(layer, DysonStructurePolicy.ValidateStructure(prototype));
        var ring = Node(1);
        ring.Kind = "ring";
        Assert.Equal("dyson_structure_kind_must_be_node_frame_or_shell", DysonStructurePolicy.ValidateStructure(ring));
    }

    /// <summary>
    /// Covers how the next object id is chosen, including the cases that yield 0 for no id.
    /// </summary>
    [Fact]
    public void C03_NextObjectIdTakesTheLastRecycledIdElseTheCursor()
    {
        // recycle is {3, 4} and the last argument is how many of its entries count. With 2 the
        // result is 4, with 1 it is 3, and with 0 it falls back to cursor 5.
        var recycle = new[] { 3, 4 };
        Assert.Equal(4, DysonStructurePolicy.NextObjectId(5, 8, 8, recycle, 2));
        Assert.Equal(3, DysonStructurePolicy.NextObjectId(5, 8, 8, recycle, 1));
        Assert.Equal(5, DysonStructurePolicy.NextObjectId(5, 8, 8, recycle, 0));
        // The second and third arguments differ here, 8 against 9, and the result is 0 even though
        // two recycled ids are available.
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(5, 8, 9, recycle, 2));

        // Each of these gives 0: a cursor of 0, a cursor equal to 8, a null list, a count of 3
        // beyond the two-item array, a duplicated recycled id, and a recycled id equal to cursor
        // 5.
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(0, 8, 8, recycle, 0));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(8, 8, 8, recycle, 0));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(5, 8, 8, null, 0));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(5, 8, 8, recycle, 3));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(2, 8, 8, new[] { 1, 1 }, 2));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(5, 8, 8, new[] { 3, 5 }, 2));
        // Cursor 32767 is returned but 32768 is not, and with that same cursor a recycled id 4 is
        // still returned.
        Assert.Equal(32767, DysonStructurePolicy.NextObjectId(32767, 40000, 40000, recycle, 0));
        Assert.Equal(0, DysonStructurePolicy.NextObjectId(32768, 40000, 40000, recycle, 0));
        Assert.Equal(4, DysonStructurePolicy.NextObjectId(32768, 40000, 40000, recycle, 2));
    }

    /// <summary>
    /// Covers what it takes for a prepared Dyson echo to confirm a request.
    /// </summary>
    [Fact]
    public void C04_EchoHashCostAndTokenRules()
    {
        // Changing PlannedObjectId after Rebind leaves the binding hash stale, and confirmation
        // fails.
        var node = DysonRequest(Node(1));
        var stale = DysonEcho(node, 30, 0);
        stale.PlannedDysonStructure.PlannedObjectId = 5;
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", node, stale));
        // An echo carrying the hash of a node at x = 2 does not confirm the request for x = 1.
        var echo = DysonEcho(node, 30, 0);
        echo.ExpectedStateHash = DysonEcho(DysonRequest(Node(1, 2f)), 30, 0).ExpectedStateHash;
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", node, echo));

        // Moving the request's node to x = 2 fails, while a y of -0 against the echo's 0 still
        // confirms.
        var moved = DysonEcho(node, 30, 0);
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", DysonRequest(Node(1, 2f)), moved));
        Assert.True(DysonStructurePolicy.ConfirmsPreparedEcho("s", DysonRequest(Node(1, 1f, -0f)), moved));

        // A latitude of 90 degrees confirms and 90.5 does not. Each case is rebound first, so only
        // the value differs.
        var polar = DysonEcho(node, 30, 0);
        polar.PlannedDysonStructure.UnlockedNodeLatitudeDegrees = 90f;
        Assert.True(DysonStructurePolicy.ConfirmsPreparedEcho("s", node, Rebind(polar)));
        polar.PlannedDysonStructure.UnlockedNodeLatitudeDegrees = 90.5f;
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", node, Rebind(polar)));

        // Point costs must fit the kind. A node needs 30 structure points, not 20. A frame needs
        // 60, not 50. The three-node shell needs 0 structure points and 12 cell points, and 20
        // structure points fail.
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", node, DysonEcho(node, 20, 0)));
        var frame = DysonRequest(Frame(1, 1, 2));
        Assert.True(DysonStructurePolicy.ConfirmsPreparedEcho("s", frame, DysonEcho(frame, 60, 0)));
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", frame, DysonEcho(frame, 50, 0)));
        var shell = DysonRequest(Shell(1, 1, 2, 3));
        Assert.True(DysonStructurePolicy.ConfirmsPreparedEcho("s", shell, DysonEcho(shell, 0, 12)));
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", shell, DysonEcho(shell, 20, 12)));

        // A preview-only echo is unprepared and has no plan token, and adding token "t" breaks
        // confirmation.
        var previewStructure = Node(1);
        previewStructure.PreviewOnly = true;
        var preview = DysonRequest(previewStructure);
        var previewEcho = DysonEcho(preview, 30, 0);
        Assert.True(DysonStructurePolicy.ConfirmsPreparedEcho("s", preview, previewEcho));
        previewEcho.PlanToken = "t";
        Assert.False(DysonStructurePolicy.ConfirmsPreparedEcho("s", preview, previewEcho));
    }

    /// <summary>
    /// Covers the progress hash: its field order, its independence from list order, and its
    /// sensitivity to every point.
    /// </summary>
    [Fact]
    public void C05_ProgressHashIsOrderFreeAndTracksEveryPoint()
    {
        // One layer holding one node, one frame and one shell, used to fix the exact sequence of
        // values hashed under the "dyson-progress-v1" tag.
        var single = new DysonStateSnapshot
        {
            DesignStateHash = "d",
            Layers = new()
            {
                new()
                {
                    LayerId = 1,
                    Nodes = new() { new() { NodeId = 1, StructurePoints = 30, OrderedStructurePoints = 2, OrderedCellPoints = 3 } },
                    Frames = new() { new() { FrameId = 1, StructurePointsA = 10, StructurePointsB = 20 } },
                    Shells = new() { new() { ShellId = 1, CellPoints = 7 } }
                }
            }
        };
        Assert.Equal(CanonicalStateHash.Combine("dyson-progress-v1", "d", 1, "node", 1, 30, 2, 3, "frame", 1, 10, 20, "shell", 1, 7),
            DysonStructurePolicy.ProgressHash(single));

        // Reversing every layer and item list leaves the hash unchanged, while one extra structure
        // point on node 1 of layer 2 changes it.
        var hash = DysonStructurePolicy.ProgressHash(Progress(false, 0));
        Assert.Equal(hash, DysonStructurePolicy.ProgressHash(Progress(true, 0)));
        Assert.NotEqual(hash, DysonStructurePolicy.ProgressHash(Progress(false, 1)));
    }

    /// <summary>
    /// The count must be from 1 to 100 and must fit in the package, and every flag must be true.
    /// </summary>
    [Fact]
    public void F01_AssemblerInsertNeedsCountInPackageAndEveryFlag()
    {
        // Arguments are item 1101, count and package amount. 5 of 10 and 100 of 100 pass. 101 of
        // 200, 0 of 10 and 3 of 2 fail, and so does a single false flag.
        Assert.True(AssemblerInputPolicy.CanInsert(1101, 5, 10, 0, 0, true, true, true, true, true));
        Assert.True(AssemblerInputPolicy.CanInsert(1101, 100, 100, 0, 0, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 101, 200, 0, 0, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 0, 10, 0, 0, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 3, 2, 0, 0, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 5, 10, 0, 0, true, true, true, false, true));
        // In the fourth slot int.MaxValue - 5 passes but int.MaxValue - 4 fails, one past the room
        // for 5 more. In the fifth slot int.MaxValue - 50 passes and int.MaxValue - 49 fails.
        Assert.True(AssemblerInputPolicy.CanInsert(1101, 5, 10, int.MaxValue - 5, int.MaxValue - 50, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 5, 10, 0, int.MaxValue - 49, true, true, true, true, true));
        Assert.False(AssemblerInputPolicy.CanInsert(1101, 5, 10, int.MaxValue - 4, 0, true, true, true, true, true));
    }

    /// <summary>
    /// Only the input slot may change, and only by the transferred count and inc.
    /// </summary>
    [Fact]
    public void F01_BuffersChangeOnlyAtTheInputSlot()
    {
        int[] before = { 5, 0 }, noInc = { 0, 0 }, produced = { 1 };
        // Slot 0 goes from 5 to 8 (+3) and gains inc 6 while everything else stays. A change at
        // slot 1, inc landing in slot 1, a product count of 2, slot index 2 and a null product
        // buffer each fail.
        Assert.True(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 0 }, noInc, new[] { 6, 0 }, produced, new[] { 1 }, 0, 3, 6));
        Assert.False(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 1 }, noInc, new[] { 6, 0 }, produced, new[] { 1 }, 0, 3, 6));
        Assert.False(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 0 }, noInc, new[] { 0, 6 }, produced, new[] { 1 }, 0, 3, 6));
        Assert.False(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 0 }, noInc, new[] { 6, 0 }, produced, new[] { 2 }, 0, 3, 6));
        Assert.False(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 0 }, noInc, new[] { 6, 0 }, produced, new[] { 1 }, 2, 3, 6));
        Assert.False(AssemblerInputPolicy.BuffersConserved(before, new[] { 8, 0 }, noInc, new[] { 6, 0 }, null, new[] { 1 }, 0, 3, 6));
    }

    /// <summary>
    /// The echo and the result must both describe one transfer of 3 of item 1101 into entity 7.
    /// </summary>
    [Fact]
    public void F01_EchoAndResultMustMatchTheOneTransfer()
    {
        // A matching echo is non-null, has count 3 and exactly one budget line, and runs in the
        // player-to-assembler-input direction.
        Assert.True(AssemblerInputPolicy.HasMatchingEcho(7, 1101, 3, AssemblerEcho()));
        Assert.False(AssemblerInputPolicy.HasMatchingEcho(7, 1101, 3, null));
        Assert.False(AssemblerInputPolicy.HasMatchingEcho(7, 1101, 4, AssemblerEcho()));
        var doubled = AssemblerEcho();
        doubled.ItemBudget.Add(doubled.ItemBudget[0]);
        Assert.False(AssemblerInputPolicy.HasMatchingEcho(7, 1101, 3, doubled));
        var direction = AssemblerEcho();
        direction.ItemBudget[0].Direction = "assembler-input-to-player";
        Assert.False(AssemblerInputPolicy.HasMatchingEcho(7, 1101, 3, direction));

        // AssemblerResult moves 3 items (input 5 to 8, package 10 to 7) and 6 inc (package 20 to
        // 14). A readback at tick 101 after completion at 100 fails. A package inc of 13 fails
        // because 20 - 13 is 7, not 6. A package count left at 8 fails because it fell by only 2.
        Assert.True(AssemblerInputPolicy.HasConservedResult(7, 1101, 3, AssemblerResult()));
        Assert.False(AssemblerInputPolicy.HasConservedResult(7, 1101, 3, null));
        var late = AssemblerResult();
        late.AssemblerInputReadback.CapturedAtGameTick = 101;
        Assert.False(AssemblerInputPolicy.HasConservedResult(7, 1101, 3, late));
        var incLost = AssemblerResult();
        incLost.AssemblerInputReadback.PackageIncAfter = 13;
        Assert.False(AssemblerInputPolicy.HasConservedResult(7, 1101, 3, incLost));
        var packageKept = AssemblerResult();
        packageKept.AssemblerInputReadback.PackageCountAfter = 8;
        Assert.False(AssemblerInputPolicy.HasConservedResult(7, 1101, 3, packageKept));
    }

    /// <summary>
    /// The reverse echo must target the selected belt, and its id groups must be disjoint.
    /// </summary>
    [Fact]
    public void F02_ReverseEchoNeedsTheSelectedBeltAndDisjointIds()
    {
        // The request selects belt 10. Each Confirms call edits a fresh BeltEcho, which has belts
        // {10, 11}, piler 20 and no sorters.
        var request = Neutral("reverse-belt-path");
        request.EntityId = 10;
        bool Confirms(Action<BeltPathReversalPlanSnapshot> edit)
        {
            var echo = BeltEcho();
            edit(echo.BeltPathReversal);
            return BeltPathReversalPolicy.ConfirmsEcho(request, echo);
        }
        Assert.True(Confirms(_ => { }));
        Assert.False(BeltPathReversalPolicy.ConfirmsEcho(request, null));
        // Each of these fails: piler 20 added to the belts, a null or repeated sorter list, sorter
        // 11 overlapping a belt, belts {11, 12} that leave out the selected 10, and a piler layer
        // id 21 that differs from piler 20.
        Assert.False(Confirms(p => p.BeltObjectIds.Add(20)));
        Assert.False(Confirms(p => p.SorterObjectIds = null));
        Assert.False(Confirms(p => p.SorterObjectIds = new() { 30, 30 }));
        Assert.False(Confirms(p => p.SorterObjectIds = new() { 11 }));
        Assert.False(Confirms(p => p.BeltObjectIds = new() { 11, 12 }));
        Assert.False(Confirms(p => p.PilerLayerObjectIds = new() { 21 }));
        // Path length may reach 4096 cells. Ten ids from 10 plus 54 from 100 give 64 belts, which
        // pass; 65 fail.
        Assert.True(Confirms(p => p.PathLengthCells = 4096));
        Assert.False(Confirms(p => p.PathLengthCells = 4097));
        Assert.True(Confirms(p => p.BeltObjectIds = Enumerable.Range(10, 10).Concat(Enumerable.Range(100, 54)).ToList()));
        Assert.False(Confirms(p => p.BeltObjectIds = Enumerable.Range(10, 10).Concat(Enumerable.Range(100, 55)).ToList()));
        // An echo targeting object 11 instead of the requested 10 is refused.
        var elsewhere = BeltEcho();
        elsewhere.TargetObjectId = 11;
        Assert.False(BeltPathReversalPolicy.ConfirmsEcho(request, elsewhere));
    }

    /// <summary>
    /// Covers linear member matching, piler mode and the native stage check.
    /// </summary>
    [Fact]
    public void F02_LinearMemberPilerSideAndNativeStage()
    {
        // These cases pass only when the first pair of arguments equals the last pair and the
        // array holds nothing but zeros and those values. A 7 fails, and so does 12 against 13.
        Assert.True(BeltPathReversalPolicy.MatchesLinearMember(0, 12, new[] { 0, 0 }, 0, 12));
        Assert.True(BeltPathReversalPolicy.MatchesLinearMember(11, 13, new[] { 0, 11, 0 }, 11, 13));
        Assert.False(BeltPathReversalPolicy.MatchesLinearMember(11, 13, new[] { 11, 7 }, 11, 13));
        Assert.False(BeltPathReversalPolicy.MatchesLinearMember(0, 12, new[] { 7 }, 0, 12));
        Assert.False(BeltPathReversalPolicy.MatchesLinearMember(11, 12, new[] { 11 }, 11, 13));

        // Exactly one of the two flags must be set, which gives 1 or 2. Both flags, neither flag,
        // or a zero first argument gives 0.
        Assert.Equal(1, BeltPathReversalPolicy.PilerMode(5, 6, true, false));
        Assert.Equal(2, BeltPathReversalPolicy.PilerMode(5, 6, false, true));
        Assert.Equal(0, BeltPathReversalPolicy.PilerMode(0, 6, true, false));
        Assert.Equal(0, BeltPathReversalPolicy.PilerMode(5, 6, true, true));
        Assert.Equal(0, BeltPathReversalPolicy.PilerMode(5, 6, false, false));

        // Passes only when the first flag is set, the second is not, and the count is at least 1.
        Assert.True(BeltPathNativeStagePolicy.CanCheck(true, false, false, 1));
        Assert.False(BeltPathNativeStagePolicy.CanCheck(true, false, false, 0));
        Assert.False(BeltPathNativeStagePolicy.CanCheck(false, false, false, 1));
        Assert.False(BeltPathNativeStagePolicy.CanCheck(true, true, false, 1));
    }

    /// <summary>
    /// Orbit 0 is planned against the ejector's star, and native automatic selection must be off.
    /// </summary>
    [Fact]
    public void F03_FixedOrbitZeroPlansTheStarAndNeedsAutoSelectionOff()
    {
        // With no orbits listed, orbit 0 plans star 2, keeps the entity's configuration hash, and
        // hashes the disabled-targeting tag with star 2.
        var entity = Ejector();
        var request = EjectorRequest(entity, 0);
        Assert.Null(EjectorOrbitConfigurationPolicy.Validate(request, entity, out var plan));
        Assert.Equal(0, plan.OrbitId);
        Assert.Equal(2, plan.StarId);
        Assert.Equal(entity.Ejector.ConfigurationStateHash, plan.ConfigurationStateHash);
        Assert.Equal(CanonicalStateHash.Combine("native-ejector-targeting-disabled-v1", 2), plan.OrbitStateHash);
        Assert.True(EjectorOrbitConfigurationPolicy.ConfirmsPreparedEcho(request, EjectorEcho(plan)));

        // Automatic selection is refused and the out plan is left null. The entity is rehashed
        // first, so the refusal is not a hash mismatch.
        var automatic = Ejector();
        automatic.Ejector.AutomaticOrbitSelection = true;
        Assert.Equal("ejector_fixed_orbit_requires_native_automatic_selection_off",
            EjectorOrbitConfigurationPolicy.Validate(EjectorRequest(Rehash(automatic), 0), automatic, out var refused));
        Assert.Null(refused);
    }

    /// <summary>
    /// Covers which target orbits are accepted and when the ejector's identity counts as changed.
    /// </summary>
    [Fact]
    public void F03_TargetOrbitAndIdentityRules()
    {
        // Validates a request built from the entity itself, so the expected hash always equals the
        // entity's stored hash.
        string? Check(FactoryEntitySnapshot e, int orbitId) => EjectorOrbitConfigurationPolicy.Validate(EjectorRequest(e, orbitId), e, out _);
        const string target = "ejector_target_orbit_missing_disabled_or_changed";
        const string identity = "ejector_identity_or_configuration_changed";

        // Targeting orbit 3 among orbits 2 and 3 copies orbit 3's hash into the plan, and that
        // echo does not confirm a request for orbit 2.
        var orbit = Orbit(3);
        var entity = Ejector(Orbit(2), orbit);
        var request = EjectorRequest(entity, 3);
        Assert.Null(EjectorOrbitConfigurationPolicy.Validate(request, entity, out var plan));
        Assert.Equal(orbit.StateHash, plan.OrbitStateHash);
        Assert.True(EjectorOrbitConfigurationPolicy.ConfirmsPreparedEcho(request, EjectorEcho(plan)));
        Assert.False(EjectorOrbitConfigurationPolicy.ConfirmsPreparedEcho(EjectorRequest(entity, 2), EjectorEcho(plan)));
        Assert.False(EjectorOrbitConfigurationPolicy.ConfirmsPreparedEcho(request, null));

        // Orbit 3 fails the target rule when it is missing, listed twice, disabled, or resized
        // from 4000 to 5000 after its hash was taken.
        Assert.Equal(target, Check(Ejector(Orbit(2)), 3));
        Assert.Equal(target, Check(Ejector(Orbit(3), Orbit(3)), 3));
        Assert.Equal(target, Check(Ejector(Orbit(3, false)), 3));
        var resized = Orbit(3);
        resized.Radius = 5000f;
        Assert.Equal(target, Check(Ejector(resized), 3));
        // Without the swarm, orbit 3 is refused for coverage while orbit 0 still passes.
        var noSwarm = Ejector(Orbit(3));
        noSwarm.Ejector.SwarmAvailable = false;
        Assert.Equal("ejector_native_orbit_coverage_unavailable", Check(noSwarm, 3));
        Assert.Null(Check(noSwarm, 0));

        // -1 is Neutral's unused value, so it is refused as missing configuration parameters.
        var negative = EjectorRequest(entity, -1);
        Assert.Equal("ejector_orbit_requires_exclusive_configuration_parameters", EjectorOrbitConfigurationPolicy.Validate(negative, entity, out _));
        // A different item id, rehashed so both hashes agree, and a moved position with its stored
        // hash left as it was both give the identity refusal.
        var other = Ejector();
        other.ItemId = 2312;
        Assert.Equal(identity, Check(Rehash(other), 0));
        var moved = Ejector();
        moved.Position.X = 4f;
        Assert.Equal(identity, Check(moved, 0));
    }

    /// <summary>
    /// A delivery percent applies only when it changes the setting of an idle interstellar station.
    /// </summary>
    [Fact]
    public void F04_DeliveryPercentAppliesOnlyToAChangedIdleInterstellarStation()
    {
        // Station 7 is interstellar, idle, hashed "h" and set to 50. A request for 30 applies, and
        // the echo must plan that same 30.
        var request = DeliveryRequest(30);
        Assert.True(LogisticsStationDeliveryPolicy.CanApply(request, Station()));
        Assert.True(LogisticsStationDeliveryPolicy.ConfirmsEcho(request, new PreparedNormalAction { PlannedStationVesselDeliveryMinimumPercent = 30 }));
        Assert.False(LogisticsStationDeliveryPolicy.ConfirmsEcho(request, new PreparedNormalAction { PlannedStationVesselDeliveryMinimumPercent = 50 }));
        Assert.False(LogisticsStationDeliveryPolicy.ConfirmsEcho(request, null));

        // A null storage operation, a null station, 0, 101 and the unchanged 50 are refused, while
        // 100 applies.
        var nullOperation = DeliveryRequest(30);
        nullOperation.StorageOperation = null;
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(nullOperation, Station()));
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(request, null));
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(DeliveryRequest(0), Station()));
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(DeliveryRequest(101), Station()));
        Assert.True(LogisticsStationDeliveryPolicy.CanApply(DeliveryRequest(100), Station()));
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(DeliveryRequest(50), Station()));
        // A working vessel, a changed hash, a current setting of 0 and a collector station are
        // each refused.
        var busy = Station();
        busy.WorkingVesselCount = 1;
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(request, busy));
        var changed = Station();
        changed.ConfigurationStateHash = "h2";
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(request, changed));
        var unset = Station();
        unset.VesselDeliverySetting = 0;
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(request, unset));
        var collector = Station();
        collector.IsCollector = true;
        Assert.False(LogisticsStationDeliveryPolicy.CanApply(request, collector));
    }

    /// <summary>
    /// Covers how Combine separates order, tag and null, and the exact fingerprint form.
    /// </summary>
    [Fact]
    public void CanonicalStateHash_CombineKeepsOrderTagAndNullApartInTheFingerprintForm()
    {
        // Combine gives the same result for the same input and depends on argument order and tag.
        // No values and an explicit empty array hash alike, yet null, an empty string, 0, "0" and
        // no value give five distinct hashes.
        var hash = CanonicalStateHash.Combine("t", 1, 2);
        Assert.Equal(hash, CanonicalStateHash.Combine("t", 1, 2));
        Assert.NotEqual(hash, CanonicalStateHash.Combine("t", 2, 1));
        Assert.NotEqual(hash, CanonicalStateHash.Combine("u", 1, 2));
        var empty = CanonicalStateHash.Combine("t");
        Assert.Equal(empty, CanonicalStateHash.Combine("t", Array.Empty<object?>()));
        Assert.Equal(5, new[] { CanonicalStateHash.Combine("t", (object?)null), CanonicalStateHash.Combine("t", ""),
            CanonicalStateHash.Combine("t", 0), CanonicalStateHash.Combine("t", "0"), empty }.Distinct().Count());

        // A fingerprint is "sha256:" followed by 64 lowercase hex digits, 71 characters in all.
        // Upper-case digits, an upper-case or different prefix, one extra character, 70
        // characters, a non-hex last character, null and empty are all refused.
        Assert.True(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(hash));
        Assert.True(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(empty));
        var digest = hash.Substring(7);
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint("sha256:" + digest.ToUpperInvariant()));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint("SHA256:" + digest));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint("sha512:" + digest));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(hash + "0"));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(hash.Substring(0, 70)));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(hash.Substring(0, 70) + "g"));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(null));
        Assert.False(OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(""));
    }

    /// <summary>
    /// -1, empty strings and "none" mark each mode-specific field as unused, and StateHashVersion
    /// is 1, the version the structure tests accept.
    /// </summary>
    private static PrepareConfigureBuildingRequest Neutral(string mode) => new()
    {
        Mode = mode, EjectorOrbitId = -1, StorageOperation = "", StorageBannedGridCount = -1,
        StationStorageIndex = -1, StationBeltSlotIndex = -1, StationBeltStorageIndex = -1,
        StationVesselDeliveryMinimumPercent = -1, StationLocalLogic = "none", StationRemoteLogic = "none",
        ExpectedStationConfigurationStateHash = "", StateHashVersion = 1
    };

    /// <summary>
    /// By default the node sits at local position (1, 0, 0), the shape the structure tests accept.
    /// </summary>
    private static DysonStructureRequest Node(int layer, float x = 1f, float y = 0f) => new()
    {
        Kind = "node", LayerId = layer, LocalPosition = new() { X = x, Y = y }, BoundaryNodeIds = new()
    };

    /// <summary>
    /// Adds a Z component on top of the two-argument form.
    /// </summary>
    private static DysonStructureRequest Node(int layer, float x, float y, float z)
    {
        var node = Node(layer, x, y);
        node.LocalPosition.Z = z;
        return node;
    }

    /// <summary>
    /// Frame on the given layer between node ids a and b, with no boundary nodes.
    /// </summary>
    private static DysonStructureRequest Frame(int layer, int a, int b) => new()
    {
        Kind = "frame", LayerId = layer, NodeAId = a, NodeBId = b, BoundaryNodeIds = new()
    };

    /// <summary>
    /// Shell whose boundary is the given node ids, in order.
    /// </summary>
    private static DysonStructureRequest Shell(int layer, params int[] nodes) => new()
    {
        Kind = "shell", LayerId = layer, BoundaryNodeIds = nodes.ToList()
    };

    private static DysonDesignPreviewStep Step(int id, DysonStructureRequest structure) => new() { LocalId = id, Structure = structure };

    /// <summary>
    /// Preview requests always carry expected design hash "h".
    /// </summary>
    private static DysonDesignPreviewRequest Preview(params DysonDesignPreviewStep[] steps) => new()
    {
        ExpectedDesignStateHash = "h", Steps = steps.ToList()
    };

    /// <summary>
    /// Structure requests use planet 3 and expected hash "h" on top of the neutral fields.
    /// </summary>
    private static PrepareConfigureBuildingRequest DysonRequest(DysonStructureRequest structure)
    {
        var request = Neutral("dyson-structure");
        request.PlanetId = 3;
        request.ExpectedFactoryStateHash = "h";
        request.DysonStructure = structure;
        return request;
    }

    /// <summary>
    /// Builds the echo a prepare step would return. Preview structures get Prepared and
    /// CommitAllowedNow false and no plan token, while others get token "t", planned object 4 and
    /// latitude 10. The binding hash is then filled in.
    /// </summary>
    private static PreparedNormalAction DysonEcho(PrepareConfigureBuildingRequest request, long structurePoints, long cellPoints)
    {
        var structure = request.DysonStructure;
        var preview = structure.PreviewOnly;
        return Rebind(new PreparedNormalAction
        {
            ActionKind = "configure-building", CommitBlockers = new(), Prepared = !preview, CommitAllowedNow = !preview,
            PlanToken = preview ? null : "t",
            PlannedDysonStructure = new()
            {
                EvidenceVersion = 1, SessionId = "s", PlanetId = request.PlanetId, StarId = 1, PlannedObjectId = 4,
                BeforeDesignStateHash = request.ExpectedFactoryStateHash!, NativeChecksComplete = true,
                UnlockedNodeLatitudeDegrees = 10f, NativeOperation = DysonStructurePolicy.NativeOperation(structure.Kind),
                RequiredStructurePoints = structurePoints, RequiredCellPoints = cellPoints, Structure = structure.Copy()
            }
        });
    }

    /// <summary>
    /// Recomputes the binding hash from the plan's current fields and uses it as the expected hash.
    /// Call it again after editing the plan, or the echo is stale.
    /// </summary>
    private static PreparedNormalAction Rebind(PreparedNormalAction prepared)
    {
        var plan = prepared.PlannedDysonStructure;
        plan.BindingHash = DysonStructurePolicy.BindingHash(plan);
        prepared.ExpectedStateHash = plan.BindingHash;
        return prepared;
    }

    /// <summary>
    /// Two layers, each with two nodes, two frames and two shells. reversed flips the order of
    /// every list, and extraPoint adds to node 1 of layer 2.
    /// </summary>
    private static DysonStateSnapshot Progress(bool reversed, int extraPoint)
    {
        // Enumerable.Reverse is called explicitly so it reverses the sequence rather than the
        // array in place.
        IEnumerable<T> Order<T>(params T[] items) => reversed ? Enumerable.Reverse(items) : items;
        DysonLayerSnapshot Layer(int id, int points) => new()
        {
            LayerId = id,
            Nodes = Order(new DysonNodeProgressSnapshot { NodeId = 1, StructurePoints = points },
                new DysonNodeProgressSnapshot { NodeId = 2, StructurePoints = 5 }).ToList(),
            Frames = Order(new DysonFrameProgressSnapshot { FrameId = 1, StructurePointsA = 4 },
                new DysonFrameProgressSnapshot { FrameId = 2, StructurePointsB = 6 }).ToList(),
            Shells = Order(new DysonShellProgressSnapshot { ShellId = 1, CellPoints = 8 },
                new DysonShellProgressSnapshot { ShellId = 2, CellPoints = 9 }).ToList()
        };
        // Both layers start at 30 points, so with extraPoint 0 only list order differs between the
        // two calls.
        return new DysonStateSnapshot { DesignStateHash = "d", Layers = Order(Layer(1, 30), Layer(2, 30 + extraPoint)).ToList() };
    }

    /// <summary>
    /// One transfer of 3 of item 1101 into entity 7, with a single matching budget line.
    /// </summary>
    private static PreparedNormalAction AssemblerEcho() => new()
    {
        Prepared = true, CommitAllowedNow = true, ActionKind = "transfer", DestinationObjectId = 7,
        AssemblerInput = new()
        {
            EvidenceVersion = 1, EntityId = 7, BuildingItemId = 2303, RecipeId = 1, ItemId = 1101, Count = 3,
            NativeOperation = "PlanetFactory.InsertInto"
        },
        ItemBudget = new() { new() { ItemId = 1101, Count = 3, Direction = "player-to-assembler-input" } }
    };

    /// <summary>
    /// Readback for that transfer, consistent in counts, inc and tick, with completion and capture
    /// both at tick 100.
    /// </summary>
    private static ActionResultSnapshot AssemblerResult() => new()
    {
        Terminal = true, Succeeded = true, ActionKind = "transfer", CompletedAtGameTick = 100,
        AssemblerInputReadback = new()
        {
            EvidenceVersion = 1, ExactNativeBindingVerified = true, OtherBuffersPreserved = true,
            OtherPackageStockPreserved = true, ConservationVerified = true, EntityId = 7, ItemId = 1101,
            RequestedCount = 3, RecipeId = 1, CapturedAtGameTick = 100, InputCountBefore = 5, InputCountAfter = 8,
            PackageCountBefore = 10, PackageCountAfter = 7, InputIncAfter = 6, PackageIncBefore = 20, PackageIncAfter = 14
        }
    };

    /// <summary>
    /// Reversal echo targeting belt 10 on path 3, four cells long, with belts {10, 11}, piler 20
    /// and an empty sorter list.
    /// </summary>
    private static PreparedNormalAction BeltEcho() => new()
    {
        Prepared = true, ActionKind = "configure-building", PlanToken = "t", TargetObjectId = 10,
        BeltPathReversal = new()
        {
            EvidenceVersion = 1, PathId = 3, PathLengthCells = 4, PilerObjectId = 20, EmptyIndependentPath = true,
            NativeOperation = "UIBeltWindow.OnReverseButtonClick", SelectedObjectId = 10,
            BeltObjectIds = new() { 10, 11 }, PilerLayerObjectIds = new() { 20 }, SorterObjectIds = new()
        }
    };

    /// <summary>
    /// Ejector 9 on planet 3 around star 2, with the given orbits, and its hash computed once it is
    /// built.
    /// </summary>
    private static FactoryEntitySnapshot Ejector(params SwarmOrbitSnapshot[] orbits) => Rehash(new FactoryEntitySnapshot
    {
        ObjectKind = "entity", ComponentKind = "ejector", ItemId = 2311, ObjectId = 9, PlanetId = 3,
        Position = new() { X = 1f, Y = 2f, Z = 3f }, Rotation = new() { W = 1f },
        Ejector = new()
        {
            NativeBindingVerified = true, EjectorComponentId = 1, SailItemId = 1501, StarId = 2,
            SwarmAvailable = true, OrbitCoverageComplete = true, Orbits = orbits.ToList()
        }
    });

    /// <summary>
    /// Recomputes the configuration hash from the entity's current fields and stores it on the
    /// entity, which is returned.
    /// </summary>
    private static FactoryEntitySnapshot Rehash(FactoryEntitySnapshot entity)
    {
        entity.Ejector.ConfigurationStateHash = EjectorOrbitConfigurationPolicy.ConfigurationHash(entity, entity.Ejector);
        return entity;
    }

    /// <summary>
    /// Orbit of radius 4000 whose hash is taken for star 2, so later edits leave that hash stale.
    /// </summary>
    private static SwarmOrbitSnapshot Orbit(int id, bool enabled = true)
    {
        var orbit = new SwarmOrbitSnapshot { OrbitId = id, Enabled = enabled, Radius = 4000f, Rotation = new() { W = 1f } };
        orbit.StateHash = EjectorOrbitConfigurationPolicy.OrbitHash(2, orbit);
        return orbit;
    }

    /// <summary>
    /// Expects the entity's stored configuration hash, so changes made without Rehash show up as
    /// mismatches.
    /// </summary>
    private static PrepareConfigureBuildingRequest EjectorRequest(FactoryEntitySnapshot entity, int orbitId)
    {
        var request = Neutral("ejector-orbit");
        request.EntityId = entity.ObjectId;
        request.PlanetId = entity.PlanetId;
        request.EjectorOrbitId = orbitId;
        request.ExpectedFactoryStateHash = entity.Ejector.ConfigurationStateHash;
        return request;
    }

    /// <summary>
    /// Prepared, committable echo with token "t" that carries the given plan.
    /// </summary>
    private static PreparedNormalAction EjectorEcho(EjectorOrbitPlanSnapshot plan) => new()
    {
        Prepared = true, CommitAllowedNow = true, PlanToken = "t", ActionKind = "configure-building", PlannedEjectorOrbit = plan
    };

    /// <summary>
    /// Delivery request for station 7 at the given percent, expecting station hash "h".
    /// </summary>
    private static PrepareConfigureBuildingRequest DeliveryRequest(int percent)
    {
        var request = Neutral("logistics-station-delivery");
        request.EntityId = 7;
        request.StationVesselDeliveryMinimumPercent = percent;
        request.ExpectedStationConfigurationStateHash = "h";
        return request;
    }

    /// <summary>
    /// Idle interstellar station 7, hashed "h", with a current delivery setting of 50.
    /// </summary>
    private static LogisticsStationSnapshot Station() => new()
    {
        EntityId = 7, IsInterstellar = true, ConfigurationStateHash = "h", VesselDeliverySetting = 50
    };
}
