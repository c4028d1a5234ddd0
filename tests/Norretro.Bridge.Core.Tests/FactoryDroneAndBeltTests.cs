/*
 * Exercises the bridge policies for mecha construction drones, research and warper auto-supply,
 * minimal Dyson targets, belt cargo insertion and pickup, and inserter collider and endpoint
 * geometry. The static builders each return a fresh baseline that the matching policy accepts, and
 * each case changes one field so that a single assertion pins the refusal code for that check.
 * Player snapshots and Dyson targets store a hash computed after any edit, so a case that needs a
 * stale hash edits the object after the builder returns. No state is shared between cases, because
 * every builder call creates new objects.
 */
using System;
using System.Collections.Generic;
using Norretro.Bridge.Core.Factory;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Tests;

/// <summary>
/// Groups the F05 to F13 cases, where each Fact is independent and depends only on the static
/// builders.
/// </summary>
public class FactoryDroneAndBeltTests
{
    /// <summary>
    /// Builds a living, grounded, idle player on planet 3 with the drone master switch off, the
    /// build switch on and three drones that are all alive and idle, which is the state drone
    /// enable accepts. The optional edit runs before hashing, so its changes are covered by
    /// StateHash.
    /// </summary>
    private static PlayerStateSnapshot Player(Action<PlayerStateSnapshot>? edit = null)
    {
        var p = new PlayerStateSnapshot
        {
            StateHashVersion = 1, SessionId = "session-1", PlanetId = 3, CapturedAtGameTick = 600,
            Position = new Vector3Snapshot { X = 1, Y = 200, Z = 3 }, MovementState = "Walk", Speed = 0,
            IsAlive = true, IsOnPlanet = true, CoreEnergy = 5e6,
            ConstructionDrones = new ConstructionDroneSnapshot { Enabled = false, ConstructionEnabled = true, Total = 3, Alive = 3, Idle = 3 }
        };
        edit?.Invoke(p);
        // The hash is taken last so that it covers every edit, and any field changed after this
        // point leaves StateHash stale, which the state-changed cases rely on.
        p.StateHash = CanonicalStateHash.PlayerAction(p);
        return p;
    }

    /// <summary>
    /// Builds a configure-building request whose optional parameters hold the values the
    /// exclusive-parameter checks accept: -1 for the indexes and the percent, "none" for both
    /// station logics, and EntityId 0 unless given. Cases set one of these fields, such as the
    /// percent to 0, to provoke the exclusive-parameters refusal, and the hash argument travels as
    /// ExpectedFactoryStateHash.
    /// </summary>
    private static PrepareConfigureBuildingRequest Request(string mode, string? hash, int entityId = 0) => new()
    {
        Mode = mode, EntityId = entityId, EjectorOrbitId = -1, StorageBannedGridCount = -1, StationStorageIndex = -1,
        StationBeltSlotIndex = -1, StationBeltStorageIndex = -1, StationVesselDeliveryMinimumPercent = -1,
        StationLocalLogic = "none", StationRemoteLogic = "none", StateHashVersion = 1, PlanetId = 3,
        ExpectedFactoryStateHash = hash
    };

    /// <summary>
    /// A prepared plan that may commit now with no Planned* flag set, so echo cases fill in exactly
    /// the flag under test.
    /// </summary>
    private static PreparedNormalAction Configured() => new() { Prepared = true, CommitAllowedNow = true, ActionKind = "configure-building", PlanToken = "plan-1" };

    /// <summary>
    /// Warper facts that pass every native check: an owned binding, the current planet, a fresh
    /// hash, alive, grounded and idle, and one filtered chamber grid whose item matches its filter
    /// with a stack size of 20. Only the auto-replenish flag and the chamber and package counts can
    /// be varied.
    /// </summary>
    private static MechaWarperSupplyFacts Facts(bool on = false, int package = 10, int chamber = 5) => new()
    {
        OwnedBindingVerified = true, CurrentPlanetVerified = true, PlayerStateHashFresh = true, IsAlive = true,
        IsGrounded = true, ControllerEnabled = true, IsIdle = true, ChamberIsFiltered = true, ChamberSlotCount = 1,
        ChamberGridCount = 1, ChamberItemId = 1210, ChamberFilterItemId = 1210, ChamberStackSize = 20,
        ChamberCount = chamber, PackageCount = package, AutoReplenishWarper = on
    };

    /// <summary>
    /// A silo with object id 42 on star 2, with its native binding and all coverage flags proved,
    /// empty node and rocket lists, and exactly one silo on the star, which is the shape the
    /// minimal target accepts.
    /// </summary>
    private static FactoryEntitySnapshot SiloEntity() => new()
    {
        ObjectKind = "entity", ItemId = 2312, ComponentKind = "silo", ObjectId = 42, PlanetId = 3,
        Position = new Vector3Snapshot { X = 10, Y = 190, Z = 30 }, Rotation = new QuaternionSnapshot { W = 1 },
        Silo = new SiloStateSnapshot
        {
            SiloComponentId = 4, StarId = 2, NativeBindingVerified = true, SphereAvailable = true, NodeCoverageComplete = true,
            RocketCoverageComplete = true, StarSiloCoverageComplete = true, StarSiloCount = 1, Nodes = new(), Rockets = new()
        }
    };

    /// <summary>
    /// Builds a target on star 2, layer 1, radius 4000 with every proof flag set, then stores the
    /// hash of entity and target together, so a later edit to either one leaves
    /// ConfigurationStateHash stale.
    /// </summary>
    private static MinimalDysonTargetSnapshot Target(FactoryEntitySnapshot e)
    {
        var t = new MinimalDysonTargetSnapshot
        {
            EvidenceVersion = 1, StarId = 2, LayerId = 1, NodePrototypeId = 0, Radius = 4000, ExactExistingLayerBinding = true,
            CompleteEmptyStructureCoverage = true, NativePrototypeAlreadyLoaded = true, NativeLatitudeAllowsEquator = true
        };
        t.ConfigurationStateHash = MinimalDysonTargetPolicy.Hash(e, t);
        return t;
    }

    /// <summary>
    /// A ten-cell open path 3 holding belts 7 and 8 with no cargo and input path 0. Inputs {0} and
    /// an empty list both pass while {0, 5} is refused, so a lone 0 does not count as a feeding
    /// path.
    /// </summary>
    private static MaterialCargoPathSnapshot Path() => new()
    {
        PathId = 3, PathLengthCells = 10, InputPathIds = new() { 0 }, Items = new(), BeltObjectIds = new() { 7, 8 }
    };

    /// <summary>
    /// An echo that puts one of item 1101 onto belt 7 through CargoTraffic.PutItemOnBelt, with one
    /// player-to-belt-cargo budget row for the same item and count and the empty independent path
    /// proved.
    /// </summary>
    private static PreparedNormalAction Insertion() => new()
    {
        Prepared = true, ActionKind = "transfer", PlanToken = "plan-1",
        BeltCargoInsertion = new BeltCargoInsertionPlanSnapshot
        {
            EvidenceVersion = 1, PathId = 3, PathLengthCells = 10, Count = 1, Inc = 0, EmptyIndependentPath = true,
            NativeOperation = "CargoTraffic.PutItemOnBelt", SelectedObjectId = 7, ItemId = 1101, BeltObjectIds = new() { 7, 8 }
        },
        ItemBudget = new() { new ActionItemBudgetEntry { ItemId = 1101, Count = 1, Direction = "player-to-belt-cargo" } }
    };

    /// <summary>
    /// A pickup echo for belt 7 returning four of 1101 and two of 1102, with an empty inserter list
    /// and one belt-cargo-to-player budget row per returned item carrying that item's count.
    /// </summary>
    private static PreparedNormalAction Pickup() => new()
    {
        Prepared = true, ActionKind = "transfer", PlanToken = "plan-1",
        BeltCargoPickup = new BeltCargoPickupPlanSnapshot
        {
            EvidenceVersion = 1, PathId = 3, SelectedObjectId = 7, NativeOperation = "CargoTraffic.PickupBeltItems",
            BeltObjectIds = new() { 7 }, InserterObjectIds = new(),
            Items = new() { new ProductionReturnItem { ItemId = 1101, Count = 4 }, new ProductionReturnItem { ItemId = 1102, Count = 2 } }
        },
        ItemBudget = new()
        {
            new ActionItemBudgetEntry { ItemId = 1101, Count = 4, Direction = "belt-cargo-to-player" },
            new ActionItemBudgetEntry { ItemId = 1102, Count = 2, Direction = "belt-cargo-to-player" }
        }
    };

    /// <summary>
    /// Narrows doubles to the float fields of Vector3Snapshot, so the trigonometric inputs lose
    /// precision, and the endpoint asserts compare angles within 1e-3.
    /// </summary>
    private static Vector3Snapshot V(double x, double y, double z) => new() { X = (float)x, Y = (float)y, Z = (float)z };

    /// <summary>
    /// Mode strings for the three toggles; the research policy refuses a near-miss such as
    /// "enable-research" with its own mode-required code.
    /// </summary>
    private const string Drones = "enable-mecha-construction-drones";
    private const string ResearchOn = "enable-mecha-research-auto-supply";
    private const string Warper = "enable-mecha-warper-auto-supply";

    [Fact]
    public void F05_EnableNeedsBoundIdlePlayerWithMasterOffAndExclusiveParameters()
    {
        var player = Player();
        // The untouched baseline passes, while EntityId 5 is an extra parameter for this mode and
        // is refused.
        Assert.Null(MechaConstructionDronePolicy.ValidateEnable(Request(Drones, player.StateHash), player));
        Assert.Equal("mecha_drone_enable_requires_exclusive_parameters",
            MechaConstructionDronePolicy.ValidateEnable(Request(Drones, player.StateHash, entityId: 5), player));
    }

    [Fact]
    public void F05_PlayerHashMustRecomputeAndEachStateCheckHasItsCode()
    {
        // The request carries the earlier hash, so moving X from 1 to 2 makes the hash recomputed
        // from the moved snapshot differ.
        var earlier = Player();
        var moved = Player(p => p.Position.X = 2);
        Assert.Equal("mecha_drone_player_state_changed", MechaConstructionDronePolicy.ValidateEnable(Request(Drones, earlier.StateHash), moved));
        // The stored StateHash is not trusted on its own: edited keeps its original hash field,
        // but CoreEnergy changed after hashing and the request is still refused.
        var edited = Player();
        edited.CoreEnergy = 1;
        Assert.Equal("mecha_drone_player_state_changed", MechaConstructionDronePolicy.ValidateEnable(Request(Drones, edited.StateHash), edited));

        // Speed 0.1 still counts as idle while 0.11 does not, and NaN fails as well; a working
        // drone breaks idleness with the same code.
        var atLimit = Player(p => p.Speed = 0.1f);
        Assert.Null(MechaConstructionDronePolicy.ValidateEnable(Request(Drones, atLimit.StateHash), atLimit));
        foreach (var idleBreak in new Action<PlayerStateSnapshot>[] { p => p.Speed = float.NaN, p => p.Speed = 0.11f, p => p.ConstructionDrones.Working = 1 })
        {
            var p = Player(idleBreak);
            Assert.Equal("mecha_drone_enable_requires_grounded_idle_player", MechaConstructionDronePolicy.ValidateEnable(Request(Drones, p.StateHash), p));
        }
        // Enable needs the master switch off, the build switch on and at least one alive drone,
        // and breaking any one of the three returns the shared code.
        foreach (var droneBreak in new Action<PlayerStateSnapshot>[] { p => p.ConstructionDrones.Enabled = true, p => p.ConstructionDrones.ConstructionEnabled = false, p => p.ConstructionDrones.Alive = 0 })
        {
            var p = Player(droneBreak);
            Assert.Equal("mecha_drone_enable_requires_disabled_master_and_available_build_drones",
                MechaConstructionDronePolicy.ValidateEnable(Request(Drones, p.StateHash), p));
        }
    }

    [Fact]
    public void F05_EchoMustPlanDronesOn()
    {
        // Only a plan with PlannedMechaConstructionDronesEnabled set to true confirms; a null flag
        // and a missing plan both fail, so an absent echo is not taken as agreement.
        var request = Request(Drones, "h");
        var plan = Configured();
        plan.PlannedMechaConstructionDronesEnabled = true;
        Assert.True(MechaConstructionDronePolicy.ConfirmsPreparedEcho(request, plan));
        plan.PlannedMechaConstructionDronesEnabled = null;
        Assert.False(MechaConstructionDronePolicy.ConfirmsPreparedEcho(request, plan));
        Assert.False(MechaConstructionDronePolicy.ConfirmsPreparedEcho(request, null));
    }

    [Fact]
    public void F06_ReadinessNeedsMasterAndBuildSwitchAndAliveDroneInThatOrder()
    {
        // Readiness wants the master switch on, the reverse of the enable precondition.
        var player = Player(p => p.ConstructionDrones = new ConstructionDroneSnapshot { Enabled = true, ConstructionEnabled = true, Alive = 2 });
        Assert.Null(MechaConstructionDronePolicy.BuildReadiness(player));
        // With all three conditions broken, only the master-switch code comes back, and fixing
        // each condition in turn reveals the next. This pins the order: master switch, then build
        // switch, then alive count.
        player.ConstructionDrones = new ConstructionDroneSnapshot { Enabled = false, ConstructionEnabled = false, Alive = 0 };
        Assert.Equal("construction_drone_master_switch_disabled", MechaConstructionDronePolicy.BuildReadiness(player));
        player.ConstructionDrones.Enabled = true;
        Assert.Equal("construction_drone_building_switch_disabled", MechaConstructionDronePolicy.BuildReadiness(player));
        player.ConstructionDrones.ConstructionEnabled = true;
        Assert.Equal("no_alive_construction_drone", MechaConstructionDronePolicy.BuildReadiness(player));
    }

    [Fact]
    public void F06_IdleProofNeedsEveryDroneIdleAndNoPendingTarget()
    {
        // Four drones that are all alive and idle, with the master off and no pending targets,
        // which is the snapshot the proof accepts.
        ConstructionDroneSnapshot Quiet() => new() { Enabled = false, ConstructionEnabled = true, Total = 4, Alive = 4, Idle = 4 };
        Assert.True(MechaConstructionDronePolicy.RemoteEmptyTargetsProved(Quiet()));
        // A default snapshot with zero counts is refused, so an empty fleet is not taken as proof
        // of no targets.
        Assert.False(MechaConstructionDronePolicy.RemoteEmptyTargetsProved(new ConstructionDroneSnapshot { ConstructionEnabled = true }));
        // Idle must equal the total, pending repair targets must be zero and the master must be
        // off; breaking any one of these fails the proof.
        var busy = Quiet(); busy.Idle = 3;
        var pending = Quiet(); pending.PendingRepairTargets = 1;
        var on = Quiet(); on.Enabled = true;
        Assert.False(MechaConstructionDronePolicy.RemoteEmptyTargetsProved(busy));
        Assert.False(MechaConstructionDronePolicy.RemoteEmptyTargetsProved(pending));
        Assert.False(MechaConstructionDronePolicy.RemoteEmptyTargetsProved(on));
    }

    [Fact]
    public void F07_ResearchSupplyToggleNeedsItsModeAndAnActualChange()
    {
        var player = Player();
        Assert.Null(MechaResearchSupplyPolicy.Validate(Request(ResearchOn, player.StateHash), player));
        Assert.Equal("mecha_research_supply_mode_required", MechaResearchSupplyPolicy.Validate(Request("enable-research", player.StateHash), player));
    }

    [Fact]
    public void F07_ParametersBufferHashAndNoOpAreRefused()
    {
        // A percent of 0 and a station local logic other than "none" each count as an extra
        // parameter.
        var player = Player();
        var percent = Request(ResearchOn, player.StateHash);
        percent.StationVesselDeliveryMinimumPercent = 0;
        var copied = Request(ResearchOn, player.StateHash);
        copied.StationLocalLogic = "supply";
        Assert.Equal("mecha_research_supply_requires_exclusive_parameters", MechaResearchSupplyPolicy.Validate(percent, player));
        Assert.Equal("mecha_research_supply_requires_exclusive_parameters", MechaResearchSupplyPolicy.Validate(copied, player));

        // AutoManageResearchItems changes after hashing, so the stored hash no longer matches the
        // snapshot.
        var stale = Player();
        stale.AutoManageResearchItems = true;
        Assert.Equal("mecha_research_supply_player_state_changed", MechaResearchSupplyPolicy.Validate(Request(ResearchOn, stale.StateHash), stale));

        // The buffer entry is added inside the edit, so the hash stays valid and the non-empty
        // point buffer is what triggers this refusal.
        var buffered = Player(p => p.MechaResearchItemBuffer.Add(6001));
        Assert.Equal("mecha_research_supply_requires_empty_point_buffer", MechaResearchSupplyPolicy.Validate(Request(ResearchOn, buffered.StateHash), buffered));

        // With auto-manage already on, enabling is a no-op and is refused, while the disable mode
        // is a real change and passes.
        var on = Player(p => p.AutoManageResearchItems = true);
        Assert.Equal("mecha_research_supply_requires_actual_setting_change", MechaResearchSupplyPolicy.Validate(Request(ResearchOn, on.StateHash), on));
        Assert.Null(MechaResearchSupplyPolicy.Validate(Request("disable-mecha-research-auto-supply", on.StateHash), on));
    }

    [Fact]
    public void F07_EchoMustCarryTheDesiredFlag()
    {
        // A fresh plan has PlannedMechaResearchAutoSupplyEnabled unset, which confirms neither
        // mode, so the later true results come only from the planned value.
        var plan = Configured();
        Assert.False(MechaResearchSupplyPolicy.ConfirmsEcho(Request(ResearchOn, "h"), plan));
        Assert.False(MechaResearchSupplyPolicy.ConfirmsEcho(Request("disable-mecha-research-auto-supply", "h"), plan));
        plan.PlannedMechaResearchAutoSupplyEnabled = false;
        Assert.True(MechaResearchSupplyPolicy.ConfirmsEcho(Request("disable-mecha-research-auto-supply", "h"), plan));
        plan.PlannedMechaResearchAutoSupplyEnabled = true;
        Assert.True(MechaResearchSupplyPolicy.ConfirmsEcho(Request(ResearchOn, "h"), plan));
    }

    [Fact]
    public void F08_WarperSupplyEnablesOnlyWhenOffWithValidChamber()
    {
        var player = Player();
        Assert.Null(MechaWarperAutoSupplyPolicy.Validate(Request(Warper, player.StateHash), player, Facts()));
        // The facts are otherwise valid, so the only refusal here is that replenish is already on.
        Assert.Equal("warper_auto_supply_already_enabled", MechaWarperAutoSupplyPolicy.Validate(Request(Warper, player.StateHash), player, Facts(on: true)));
    }

    [Fact]
    public void F08_ChecksRunInOrderAndChamberIsBoundedToOneStack()
    {
        var player = Player();
        var request = Request(Warper, player.StateHash);
        // A chamber count of 20, exactly one stack of ChamberStackSize, passes while 21 fails.
        // With the flag on and 21 in the chamber the binding code still wins, so that check runs
        // before the already-enabled check. A running native guide fails the same binding check.
        Assert.Null(MechaWarperAutoSupplyPolicy.Validate(request, player, Facts(chamber: 20)));
        Assert.Equal("warper_auto_supply_native_grounded_idle_binding_required", MechaWarperAutoSupplyPolicy.Validate(request, player, Facts(chamber: 21)));
        Assert.Equal("warper_auto_supply_native_grounded_idle_binding_required", MechaWarperAutoSupplyPolicy.Validate(request, player, Facts(on: true, chamber: 21)));
        var guided = Facts(); guided.NativeGuideRunning = true;
        Assert.Equal("warper_auto_supply_native_grounded_idle_binding_required", MechaWarperAutoSupplyPolicy.Validate(request, player, guided));

        // The request keeps the baseline hash, so moving Z from 3 to 4 is reported as a player
        // change even though the facts are valid.
        var moved = Player(p => p.Position.Z = 4);
        Assert.Equal("warper_auto_supply_player_changed", MechaWarperAutoSupplyPolicy.Validate(request, moved, Facts()));

        var percent = Request(Warper, player.StateHash);
        percent.StationVesselDeliveryMinimumPercent = 0;
        // Even with the flag already on, extra parameters are reported first, which places the
        // exclusive-parameter check ahead of the already-enabled check.
        Assert.Equal("warper_auto_supply_requires_exclusive_parameters", MechaWarperAutoSupplyPolicy.Validate(percent, player, Facts(on: true)));
        Assert.Equal("warper_auto_supply_requires_exclusive_parameters", MechaWarperAutoSupplyPolicy.Validate(Request(Warper, player.StateHash, entityId: 1), player, Facts()));
    }

    [Fact]
    public void F08_ReadbackAllowsOnlyTheFlagToFlipAndEchoMustPlanOn()
    {
        // Readback passes only when the flag goes from off to on, the package and chamber counts
        // stay the same and the last argument is true. A change of 10 to 9 packages or 5 to 6 in
        // the chamber fails, as does a before state that is already on.
        Assert.True(MechaWarperAutoSupplyPolicy.VerifyReadback(Facts(), Facts(on: true), true));
        Assert.False(MechaWarperAutoSupplyPolicy.VerifyReadback(Facts(), Facts(on: true, package: 9), true));
        Assert.False(MechaWarperAutoSupplyPolicy.VerifyReadback(Facts(), Facts(on: true, chamber: 6), true));
        Assert.False(MechaWarperAutoSupplyPolicy.VerifyReadback(Facts(on: true), Facts(on: true), true));
        Assert.False(MechaWarperAutoSupplyPolicy.VerifyReadback(Facts(), Facts(on: true), false));

        var plan = Configured();
        // The echo must plan the flag on for the enable mode, and a planned false does not
        // confirm.
        plan.PlannedMechaWarperAutoSupplyEnabled = true;
        Assert.True(MechaWarperAutoSupplyPolicy.ConfirmsEcho(Request(Warper, "h"), plan));
        plan.PlannedMechaWarperAutoSupplyEnabled = false;
        Assert.False(MechaWarperAutoSupplyPolicy.ConfirmsEcho(Request(Warper, "h"), plan));
    }

    [Fact]
    public void F09_TargetsTheOnlyEmptySiloWithARecomputedHash()
    {
        var silo = SiloEntity();
        var target = Target(silo);
        // Entity 42 in the request matches the silo's ObjectId, and setting FilterItemId makes the
        // parameters non-exclusive.
        Assert.Null(MinimalDysonTargetPolicy.Validate(Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 42), silo, target));
        var filtered = Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 42);
        filtered.FilterItemId = 5;
        Assert.Equal("minimal_target_exclusive_parameters_required", MinimalDysonTargetPolicy.Validate(filtered, silo, target));
    }

    [Fact]
    public void F09_SiloMustBeEmptyAndHashFollowsPoseAndTarget()
    {
        var target = Target(SiloEntity());
        var request = Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 42);
        // A rocket on the silo, a null node list or a second silo on the star each break the
        // exactly-one-empty-silo rule. A request naming entity 43 fails the same way because it
        // does not match the silo.
        var rocket = SiloEntity(); rocket.Silo.RocketCount = 1;
        var noNodes = SiloEntity(); noNodes.Silo.Nodes = null;
        var second = SiloEntity(); second.Silo.StarSiloCount = 2;
        foreach (var e in new[] { rocket, noNodes, second })
            Assert.Equal("minimal_target_exact_empty_silo_and_star_required", MinimalDysonTargetPolicy.Validate(request, e, target));
        Assert.Equal("minimal_target_exact_empty_silo_and_star_required", MinimalDysonTargetPolicy.Validate(Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 43), SiloEntity(), target));

        // Rotation feeds the hash, so turning the silo invalidates the hash the request carries.
        var turned = SiloEntity(); turned.Rotation.Y = 0.5f;
        Assert.Equal("minimal_target_existing_native_layer_or_hash_unproved", MinimalDysonTargetPolicy.Validate(request, turned, target));
        // A radius of 4100 without rehashing fails on the hash, and rehashing still fails because
        // the request carries the hash of the 4000 target.
        var wider = Target(SiloEntity()); wider.Radius = 4100;
        Assert.Equal("minimal_target_existing_native_layer_or_hash_unproved", MinimalDysonTargetPolicy.Validate(request, SiloEntity(), wider));
        var rehashed = Target(SiloEntity()); rehashed.Radius = 4100; rehashed.ConfigurationStateHash = MinimalDysonTargetPolicy.Hash(SiloEntity(), rehashed);
        Assert.Equal("minimal_target_existing_native_layer_or_hash_unproved", MinimalDysonTargetPolicy.Validate(request, SiloEntity(), rehashed));
        // Star 5 fails even with a request carrying its own fresh hash, since the silo reports
        // star 2; a null target fails with the same code.
        var otherStar = Target(SiloEntity()); otherStar.StarId = 5; otherStar.ConfigurationStateHash = MinimalDysonTargetPolicy.Hash(SiloEntity(), otherStar);
        Assert.Equal("minimal_target_existing_native_layer_or_hash_unproved",
            MinimalDysonTargetPolicy.Validate(Request(MinimalDysonTargetPolicy.Mode, otherStar.ConfigurationStateHash, 42), SiloEntity(), otherStar));
        Assert.Equal("minimal_target_existing_native_layer_or_hash_unproved", MinimalDysonTargetPolicy.Validate(request, SiloEntity(), null));
    }

    [Fact]
    public void F09_EchoComparesTheEchoedTargetHashWithTheRequest()
    {
        // Equal hashes are not enough: after Radius becomes NaN the stored hash still equals the
        // request's, yet confirmation fails.
        var target = Target(SiloEntity());
        var plan = Configured();
        plan.PlannedMinimalDysonTarget = target;
        Assert.True(MinimalDysonTargetPolicy.ConfirmsPreparedEcho(Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 42), plan));
        Assert.False(MinimalDysonTargetPolicy.ConfirmsPreparedEcho(Request(MinimalDysonTargetPolicy.Mode, "sha256:other", 42), plan));
        target.Radius = float.NaN;
        Assert.False(MinimalDysonTargetPolicy.ConfirmsPreparedEcho(Request(MinimalDysonTargetPolicy.Mode, target.ConfigurationStateHash, 42), plan));
    }

    [Fact]
    public void F10_InsertionEchoPutsExactlyOneItemOnTheSelectedBelt()
    {
        // The arguments are the selected belt, the item and the count, and only count 1 matches
        // the one-item echo.
        Assert.True(NativeBeltInsertionPolicy.HasMatchingEcho(7, 1101, 1, Insertion()));
        Assert.False(NativeBeltInsertionPolicy.HasMatchingEcho(7, 1101, 2, Insertion()));
    }

    [Fact]
    public void F10_EchoAndBudgetMustMatchSelectionAndItem()
    {
        // Another belt or another item fails. A budget row going the other way or for another
        // item, a repeated belt id, or a null EmptyIndependentPath each break the match.
        Assert.False(NativeBeltInsertionPolicy.HasMatchingEcho(8, 1101, 1, Insertion()));
        Assert.False(NativeBeltInsertionPolicy.HasMatchingEcho(7, 1102, 1, Insertion()));
        var reversed = Insertion(); reversed.ItemBudget[0].Direction = "belt-cargo-to-player";
        var otherBudget = Insertion(); otherBudget.ItemBudget[0].ItemId = 1102;
        var repeated = Insertion(); repeated.BeltCargoInsertion.BeltObjectIds = new() { 7, 7 };
        var notProved = Insertion(); notProved.BeltCargoInsertion.EmptyIndependentPath = null;
        foreach (var echo in new[] { reversed, otherBudget, repeated, notProved })
            Assert.False(NativeBeltInsertionPolicy.HasMatchingEcho(7, 1101, 1, echo));
    }

    [Fact]
    public void F10_PathMustBeEmptyIndependentAndHoldTheSelectedBelt()
    {
        // A path passes only when it contains the selected belt. It fails when null, fed by
        // another input, holding cargo, closed into a loop, or 4097 cells long.
        Assert.True(NativeBeltInsertionPolicy.IsEmptyIndependentPath(7, Path()));
        var noInputs = Path(); noInputs.InputPathIds = new();
        Assert.True(NativeBeltInsertionPolicy.IsEmptyIndependentPath(7, noInputs));
        Assert.False(NativeBeltInsertionPolicy.IsEmptyIndependentPath(7, null));
        var fed = Path(); fed.InputPathIds = new() { 0, 5 };
        var cargo = Path(); cargo.CargoStackCount = 1;
        var loop = Path(); loop.PathClosed = true;
        var elsewhere = Path(); elsewhere.BeltObjectIds = new() { 8 };
        var tooLong = Path(); tooLong.PathLengthCells = 4097;
        foreach (var path in new[] { fed, cargo, loop, elsewhere, tooLong })
            Assert.False(NativeBeltInsertionPolicy.IsEmptyIndependentPath(7, path));
    }

    [Fact]
    public void F11_PickupEchoTakesThePlannedItemsWithOneBudgetRowEach()
    {
        // With this echo, the match holds only when the second and third arguments are both 0;
        // 1101 in the second or 1 in the third is refused.
        Assert.True(NativeBeltPickupPolicy.HasMatchingEcho(7, 0, 0, Pickup()));
        Assert.False(NativeBeltPickupPolicy.HasMatchingEcho(7, 1101, 0, Pickup()));
    }

    [Fact]
    public void F11_BudgetRowsInsertersAndItemsAreCheckedExactly()
    {
        Assert.False(NativeBeltPickupPolicy.HasMatchingEcho(7, 0, 1, Pickup()));
        Assert.False(NativeBeltPickupPolicy.HasMatchingEcho(8, 0, 0, Pickup()));
        // Each of these fails: an extra budget row, a duplicated row replacing 1102, a null
        // inserter list, two returned items sharing one id, or a nonzero Inc on a returned item.
        var extra = Pickup(); extra.ItemBudget.Add(new ActionItemBudgetEntry { ItemId = 1103, Count = 1, Direction = "belt-cargo-to-player" });
        var twice = Pickup(); twice.ItemBudget[1] = new ActionItemBudgetEntry { ItemId = 1101, Count = 4, Direction = "belt-cargo-to-player" };
        var noInserters = Pickup(); noInserters.BeltCargoPickup.InserterObjectIds = null;
        var sameItem = Pickup(); sameItem.BeltCargoPickup.Items[1].ItemId = 1101; sameItem.ItemBudget[1].ItemId = 1101;
        var withInc = Pickup(); withInc.BeltCargoPickup.Items[0].Inc = 1;
        foreach (var echo in new[] { extra, twice, noInserters, sameItem, withInc })
            Assert.False(NativeBeltPickupPolicy.HasMatchingEcho(7, 0, 0, echo));
        // Listed inserters are allowed, so only a null inserter list is refused.
        var fed = Pickup(); fed.BeltCargoPickup.InserterObjectIds = new() { 11, 12 };
        Assert.True(NativeBeltPickupPolicy.HasMatchingEcho(7, 0, 0, fed));
    }

    [Fact]
    public void F12_ColliderAddsBeltPickOffsetsAndRefusesOutOfRangeSizes()
    {
        // With span 2 and prefab 0.5, both flags give a centered collider with half-length 1.7.
        // The first flag alone shifts the center to -0.35 with half-length 1.35, and with neither
        // flag, spans 0 and 64 give half-lengths of 0.1 and 32.5.
        var both = NativeInserterColliderGeometry.Calculate(2, 0.5f, true, true);
        Assert.Equal(0f, both.Center);
        Assert.Equal(1.7, both.HalfLength, 1e-6);
        var input = NativeInserterColliderGeometry.Calculate(2, 0.5f, true, false);
        Assert.Equal(-0.35, input.Center, 1e-6);
        Assert.Equal(1.35, input.HalfLength, 1e-6);
        Assert.Equal((0f, 0.1f), NativeInserterColliderGeometry.Calculate(0, 0, false, false));
        Assert.Equal((0f, 32.5f), NativeInserterColliderGeometry.Calculate(64, 1, false, false));
        // Span -1, NaN or 65 and prefab -0.1 or 17 all throw, and every one is reported under
        // ParamName "span", even the prefab cases.
        foreach (var (span, prefab) in new[] { (-1f, 0.5f), (float.NaN, 0.5f), (65f, 0.5f), (2f, 17f), (2f, -0.1f) })
            Assert.Equal("span", Assert.Throws<ArgumentOutOfRangeException>(() => NativeInserterColliderGeometry.Calculate(span, prefab, true, true)).ParamName);
    }

    [Fact]
    public void F13_StraightPairAcceptsOpposedEndpointsAndRefusesInvalidVectors()
    {
        // Two endpoints along +X with a third along -X form a straight pair, while a null third
        // vector is refused.
        Assert.True(NativeInserterEndpointGeometry.AcceptsStraightPair(V(1, 0, 0), V(1, 0, 0), V(-1, 0, 0), true));
        Assert.False(NativeInserterEndpointGeometry.AcceptsStraightPair(V(1, 0, 0), V(1, 0, 0), null, true));
    }

    [Fact]
    public void F13_DeviationIsTheWorstAngleAndTheLimitDependsOnBelts()
    {
        // The first vector is a unit vector tilted 12 degrees from +X. Its 12-degree deviation is
        // refused when the last argument is true but accepted when it is false.
        var tilted = V(Math.Cos(12 * Math.PI / 180), Math.Sin(12 * Math.PI / 180), 0);
        Assert.True(NativeInserterEndpointGeometry.TryGetStraightPairDeviation(tilted, V(1, 0, 0), V(-1, 0, 0), out var deviation));
        Assert.Equal(12, deviation, 1e-3);
        Assert.False(NativeInserterEndpointGeometry.AcceptsStraightPair(tilted, V(1, 0, 0), V(-1, 0, 0), true));
        Assert.True(NativeInserterEndpointGeometry.AcceptsStraightPair(tilted, V(1, 0, 0), V(-1, 0, 0), false));
        // Tilting the opposite endpoint instead gives the same 12 degrees, so the deviation is the
        // worst angle over the endpoints.
        Assert.True(NativeInserterEndpointGeometry.TryGetStraightPairDeviation(V(1, 0, 0), V(1, 0, 0), V(-tilted.X, -tilted.Y, 0), out deviation));
        Assert.Equal(12, deviation, 1e-3);
        // A length of 10000 is accepted and gives zero deviation. A zero vector, a length of
        // 10001, NaN or infinity are refused, and deviation is set to 0 on failure.
        Assert.True(NativeInserterEndpointGeometry.TryGetStraightPairDeviation(V(10000, 0, 0), V(1, 0, 0), V(-1, 0, 0), out deviation));
        Assert.Equal(0, deviation, 1e-9);
        foreach (var bad in new[] { V(0, 0, 0), V(10001, 0, 0), V(float.NaN, 1, 0), V(float.PositiveInfinity, 0, 0) })
        {
            Assert.False(NativeInserterEndpointGeometry.TryGetStraightPairDeviation(V(1, 0, 0), bad, V(-1, 0, 0), out deviation));
            Assert.Equal(0, deviation);
        }
    }
}
