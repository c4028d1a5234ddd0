/*
 * Gates work on a paused saved world by comparing live state with exact captured facts. The permit
 * and the pose guard each recompute their check on every call against values fixed at
 * construction. The production reset policy turns raw device buffers into a bounded, item-sorted
 * return plan, and then checks that plan again when it comes back inside a prepared action. The
 * main-menu return and the saved-world open guard are one-way step sequences: each records the
 * first failing predicate and refuses further progress. The coverage selection picks one candidate
 * by a fixed tie-break order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Players;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety {
/// <summary>
/// The constructor refuses partial identity: the session id and reason must be non-empty, the
/// action id must parse as a GUID, the tick must be non-negative, and a resident planet must be
/// absent or positive.
/// </summary>
public sealed class PausedSavedSpacePermit {
    public string SessionId { get; }
    public string OpenActionId { get; }
    public string QuarantineReason { get; }
    public long SavedTick { get; }
    public int? ResidentPlanetId { get; }
    public PausedSavedSpacePermit(string sessionId,string openActionId,string reason,long tick,int? residentPlanetId=null){
        if(String.IsNullOrEmpty(sessionId)||!Guid.TryParse(openActionId,out _)||String.IsNullOrEmpty(reason)||tick<0)
            throw new ArgumentException("Exact paused saved-world identity is required.");
        if(residentPlanetId.HasValue&&residentPlanetId.Value<=0) throw new ArgumentException("A resident planet must be positive or inapplicable.");
        SessionId=sessionId;OpenActionId=openActionId;QuarantineReason=reason;SavedTick=tick;ResidentPlanetId=residentPlanetId;
    }
    /// <summary>
    /// The session must sit at exactly the saved tick and planet, with the quarantine as its single
    /// blocker, carrying this permit's action id and reason text; any extra blocker defeats the
    /// match.
    /// </summary>
    public bool Matches(SessionState s){
        return s.GameLoaded&&s.OwnedByNorretro&&s.SessionId==SessionId
            &&s.LocalPlanetId==ResidentPlanetId
            &&s.GameTick==SavedTick
            &&s.WriteHealth=="quarantined"&&s.WriteQuarantineActionId==OpenActionId
            &&s.WriteBlockers.Count==1&&s.WriteBlockers[0].Code=="WRITE_SUBSYSTEM_QUARANTINED"
            &&s.WriteBlockers[0].Message==QuarantineReason;
    }
    /// <summary>
    /// A matching permit accounts for the lone quarantine blocker, so nothing remains. Otherwise
    /// every blocker is passed back unchanged, the quarantine one included.
    /// </summary>
    public IReadOnlyList<WriteBlocker> RemainingBlockers(SessionState s){
        return Matches(s)?Array.Empty<WriteBlocker>():s.WriteBlockers;
    }
}
public sealed class PausedSavedSpacePoseGuard {
    /// <summary>
    /// The three objects are compared by reference, so only the very same instances match. Once
    /// set, _invalidated is never cleared.
    /// </summary>
    private readonly object _world, _player, _controller; private readonly long _tick; private bool _invalidated;
    public string Fingerprint { get; }
    private PausedSavedSpacePoseGuard(object world,object player,object controller,long tick,string fingerprint){
        _world=world;_player=player;_controller=controller;_tick=tick;Fingerprint=fingerprint;
    }
    /// <summary>
    /// Returns null rather than throwing when an object is missing, the current tick differs from
    /// the saved tick, or the pose fails Valid, so callers must null-check.
    /// </summary>
    public static PausedSavedSpacePoseGuard Capture(object world,object player,object controller,long savedTick,
        long currentTick,string movement,NativeSpaceTransitSnapshot pose){
        if(world==null||player==null||controller==null||savedTick<0||savedTick!=currentTick||!Valid(movement,pose))return null;
        return new PausedSavedSpacePoseGuard(world,player,controller,savedTick,Hash(pose));
    }
    /// <summary>
    /// Recomputes the fingerprint from the live pose and compares it with the captured one, besides
    /// requiring identical references, the same tick and a still-valid pose.
    /// </summary>
    public bool Matches(object world,object player,object controller,long tick,string movement,NativeSpaceTransitSnapshot pose){
        return !_invalidated&&world==_world&&player==_player&&controller==_controller&&tick==_tick&&Valid(movement,pose)&&Fingerprint==Hash(pose);
    }
    public void Invalidate(){_invalidated=true;}
    /// <summary>
    /// Accepts only a paused, non-warping Sail pose with finite coordinates, finite velocity and a
    /// non-negative speed. The speed must then agree with the velocity magnitude.
    /// </summary>
    private static bool Valid(string movement,NativeSpaceTransitSnapshot p){
        if(p==null||movement!="Sail"||!p.NativePaused||p.Warping||p.WarpCommand||p.WarpState!=0f
            ||new[]{p.UniverseX,p.UniverseY,p.UniverseZ,p.VelocityX,p.VelocityY,p.VelocityZ,p.Speed}.Any(
                v=>Double.IsNaN(v)||Double.IsInfinity(v))||p.Speed<0)return false;
        var mag=Math.Sqrt(p.VelocityX*p.VelocityX+p.VelocityY*p.VelocityY+p.VelocityZ*p.VelocityZ);
        // Squaring very large finite components can still overflow the magnitude to infinity,
        // hence the extra check. Example: velocity (3,4,0) gives 5, and the tolerance is max(1e-8,
        // 5e-10) = 1e-8.
        return !Double.IsInfinity(mag)&&Math.Abs(mag-p.Speed)<=Math.Max(1e-8,mag*1e-10);
    }
    /// <summary>
    /// The label string is part of the hashed input, alongside star, position, velocity, speed and
    /// every warp flag.
    /// </summary>
    private static string Hash(NativeSpaceTransitSnapshot p){return CanonicalStateHash.Combine("paused-saved-sail-pose-v1",
        p.StarId,p.UniverseX,p.UniverseY,p.UniverseZ,p.VelocityX,p.VelocityY,p.VelocityZ,p.Speed,
        p.NativePaused,p.WarpState,p.WarpCommand,p.Warping);}
}
/// <summary>
/// The constructor is internal, so only code in this assembly can create plans.
/// </summary>
public sealed class PreparedPlan<T> {
    internal PreparedPlan(string token,DateTimeOffset expiresAtUtc,string fingerprint,T payload){
        Token=token;ExpiresAtUtc=expiresAtUtc;Fingerprint=fingerprint;Payload=payload;
    }
    public string Token { get; } public DateTimeOffset ExpiresAtUtc { get; }
    public string Fingerprint { get; } public T Payload { get; }
}
/// <summary>
/// UnitsPerItem defaults to 1 and must equal the unit Validate expects for the device kind.
/// </summary>
public sealed class ProductionReturnBuffer {
    public int ItemId { get; set; } public int RawCount { get; set; } public int RawInc { get; set; }
    public int NativeStackSize { get; set; } public int UnitsPerItem { get; set; }=1;
}
public sealed class ProductionResetFacts {
    public int EntityId { get; set; } public int BuildingItemId { get; set; } public int RecipeId { get; set; }
    public bool ExactNativeComponent { get; set; } public bool WithinBuildArea { get; set; }
    public bool EmptyPlayerHand { get; set; } public bool UnstackedLab { get; set; } public bool Working { get; set; }
    public int ProductionProgress { get; set; } public int ExtraProductionProgress { get; set; }
    public int EmptyUnfilteredPackageSlots { get; set; }
    public string Kind { get; set; }=String.Empty;
    public List<ProductionReturnBuffer> Buffers { get; set; }=new List<ProductionReturnBuffer>();
}
public static class ProductionResetPolicy {
    public const int EvidenceVersion=1;
    /// <summary>
    /// Returns null and sets plan on success. Otherwise it returns the reason code of the first
    /// failed check and leaves plan null.
    /// </summary>
    public static string Validate(ProductionResetFacts f,out Norretro.Contracts.Actions.ProductionResetPlan plan){
        plan=null;
        if(f==null||!f.ExactNativeComponent||!f.WithinBuildArea||!f.EmptyPlayerHand||f.EntityId<1||f.BuildingItemId<1)
            return "production_reset_exact_native_binding_required";
        // Labs must be unstacked. Whole-research labs need recipe 0, while assemblers and
        // production labs need a positive recipe.
        if((f.Kind!="assembler"&&f.Kind!="lab-production"&&f.Kind!="lab-research-whole")
            ||(f.Kind!="assembler"&&!f.UnstackedLab)||(f.Kind=="lab-research-whole"?f.RecipeId!=0:f.RecipeId<=0))
            return "production_reset_supported_idle_device_required";
        if(f.Working||f.ProductionProgress!=0||f.ExtraProductionProgress!=0)
            return "production_reset_in_progress_work_preserved";
        if(f.Buffers==null||f.Buffers.Count>32||f.EmptyUnfilteredPackageSlots<0)
            return "production_reset_bounded_buffers_required";
        var merged=new Dictionary<int,Norretro.Contracts.Actions.ProductionReturnItem>();
        var stacks=new Dictionary<int,int>();
        foreach(var b in f.Buffers){
            // Whole-research buffers count in units of 3600 raw, all other kinds in units of 1.
            int unit=f.Kind=="lab-research-whole"?3600:1;
            // Item 1099 is refused. Counts and incs must be whole multiples of the unit, and inc
            // may be at most ten times the count, computed in long.
            if(b==null||b.ItemId<=0||b.ItemId==1099||b.RawCount<0||b.RawInc<0||b.RawInc>b.RawCount*10L
                ||b.UnitsPerItem!=unit||b.RawCount%unit!=0||b.RawInc%unit!=0||b.NativeStackSize<1||b.NativeStackSize>10000)
                return "production_reset_fractional_or_unproved_material_preserved";
            // Empty buffers are skipped before any merged entry is created, so they add no item
            // and no stack size.
            if(b.RawCount==0)continue;
            if(!merged.TryGetValue(b.ItemId,out var m))merged[b.ItemId]=m=new Norretro.Contracts.Actions.ProductionReturnItem
                {ItemId=b.ItemId};
            // Totals are summed in int, then widened to long and checked before the int casts. For
            // lab-research-whole a raw count of 7200 becomes 7200/3600 = 2 items.
            long c=m.Count+b.RawCount/unit,i=m.Inc+b.RawInc/unit;
            // Buffers of the same item must agree on stack size, and per item the merged count may
            // not exceed 10000 nor inc exceed ten times the count.
            if(c>10000||i>c*10||stacks.TryGetValue(b.ItemId,out var existing)&&existing!=b.NativeStackSize)
                return "production_reset_bounded_material_required";
            m.Count=(int)c;m.Inc=(int)i;stacks[b.ItemId]=b.NativeStackSize;
        }
        // After merging there must be 1 to 16 distinct items totalling at most 10000.
        if(merged.Count==0||merged.Count>16||merged.Values.Sum(x=>(long)x.Count)>10000)
            return "production_reset_nonempty_finite_return_required";
        // Slots per item use ceiling division: 250 items with stack size 100 give (250+99)/100 = 3
        // slots.
        int slots=merged.Values.Sum(x=>(x.Count+stacks[x.ItemId]-1)/stacks[x.ItemId]);
        if(slots>f.EmptyUnfilteredPackageSlots)return "production_reset_no_drop_package_capacity_required";
        // Returns are sorted by ItemId so the plan's order does not depend on buffer order.
        plan=new Norretro.Contracts.Actions.ProductionResetPlan{EvidenceVersion=EvidenceVersion,
            EntityId=f.EntityId,BuildingItemId=f.BuildingItemId,OriginalRecipeId=f.RecipeId,Kind=f.Kind,
            NativeOperation=f.Kind=="assembler"?"FactorySystem.TakeBackItems_Assembler":"FactorySystem.TakeBackItems_Lab",
            DedicatedEmptyPackageSlots=slots,Returns=merged.Values.OrderBy(x=>x.ItemId).ToList()};
        return null;
    }
    /// <summary>
    /// Repeats the plan bounds on the echoed plan without recomputing slots. Item ids must be
    /// distinct, and each return needs exactly one budget line with the same item and count and the
    /// direction production-reset-to-player. Budget and returns must also have equal length, so no
    /// stray budget lines remain.
    /// </summary>
    public static bool HasMatchingEcho(int entityId,
        Norretro.Contracts.Actions.PreparedNormalAction prepared){
        var p=prepared?.ProductionReset;
        bool returns=prepared!=null&&prepared.Prepared&&prepared.ActionKind=="transfer"&&p!=null
            &&prepared.DestinationObjectId==entityId&&prepared.ItemBudget!=null
            &&p.Returns!=null&&p.EvidenceVersion==EvidenceVersion&&p.EntityId==entityId
            &&p.BuildingItemId>0&&p.DedicatedEmptyPackageSlots>0&&p.Returns.Count>0
            &&p.Returns.Count<=16&&p.Returns.All(x=>x!=null&&x.ItemId>0&&x.ItemId!=1099
                &&x.Count>0&&x.Count<=10000&&x.Inc>=0&&x.Inc<=x.Count*10L)
            &&p.Returns.Select(x=>x.ItemId).Distinct().Count()==p.Returns.Count
            &&p.Returns.Sum(x=>(long)x.Count)<=10000&&prepared.ItemBudget.Count==p.Returns.Count
            &&p.Returns.All(x=>prepared.ItemBudget.Count(b=>b!=null&&b.ItemId==x.ItemId
                &&b.Count==x.Count&&b.Direction=="production-reset-to-player")==1);
        // The kind, operation name and recipe rule must line up as Validate produces them.
        return returns&&((p.Kind=="assembler"&&p.OriginalRecipeId>0
            &&p.NativeOperation=="FactorySystem.TakeBackItems_Assembler")
            ||((p.Kind=="lab-production"||p.Kind=="lab-research-whole")
            &&p.NativeOperation=="FactorySystem.TakeBackItems_Lab"
            &&(p.Kind=="lab-research-whole"?p.OriginalRecipeId==0:p.OriginalRecipeId>0)));
    }
}
/// <summary>
/// Runs save, verify and end-game once via Begin, after which Observe polls until the main menu is
/// ready or ten seconds pass. Once Terminal is set it never resets.
/// </summary>
public sealed class ProtectedMainMenuReturn {
    private DateTimeOffset _deadline;
    public bool Terminal { get; private set; }
    public bool Succeeded=>Terminal&&Readback.MainMenuVerified;
    public Norretro.Contracts.Actions.MainMenuReturnReadback Readback { get; }
        =new Norretro.Contracts.Actions.MainMenuReturnReadback();
    public void Begin(Func<long> save,Func<long,bool> verify,Action endGame,DateTimeOffset now){
        // Repeat calls are ignored once the end is requested or a failure occurred, so a second
        // Begin never saves again.
        if(Readback.NativeEndRequested||Terminal)return;
        // step names the stage in progress, so Fail reports where an exception or rejection
        // happened. If verify throws, the failure reads complete_current_owned_save.
        string step="normal_owned_save";
        try{
            long saved=save();
            Readback.NormalSaveConfirmed=true;Readback.SavedGameTick=saved;
            step="complete_current_owned_save";
            if(saved<0||!verify(saved)){Fail(step);return;}
            Readback.CompleteSaveVerified=true;
            step="native_end_game";
            // The end is flagged and the deadline set before endGame runs, so a throwing endGame
            // still ends terminal with native_end_game.
            Readback.NativeEndRequested=true;_deadline=now.AddSeconds(10);
            endGame();
        }catch{Fail(step);}
    }
    public void Observe(Func<bool> mainMenuReady,DateTimeOffset now){
        if(Terminal||!Readback.NativeEndRequested)return;
        // The deadline is checked first, so a menu found ready at or after the deadline still
        // counts as a timeout.
        if(now>=_deadline){Fail("main_menu_readback_timeout");return;}
        try{
            if(mainMenuReady()){Readback.MainMenuVerified=true;Terminal=true;}
        }catch{Fail("main_menu_readback");}
    }
    private void Fail(string predicate){Readback.FailedPredicate=predicate;Terminal=true;}
}
public sealed class ResourceCoverageCandidateScore {
    public int Index { get; set; } public int CoveredNodeCount { get; set; }
    public double DistanceToBoundNode { get; set; } public double Yaw { get; set; }
}
public static class ResourceCoverageSelection {
    /// <summary>
    /// Ranks by most covered nodes, then shortest distance, smallest yaw and smallest Index, and
    /// returns the winner's Index field, not its list position. Returns -1 when there are no
    /// candidates.
    /// </summary>
    public static int SelectBestIndex(IReadOnlyList<ResourceCoverageCandidateScore> candidates){
        if(candidates==null||candidates.Count==0)return -1;
        return candidates.OrderByDescending(candidate=>candidate.CoveredNodeCount)
            .ThenBy(candidate=>candidate.DistanceToBoundNode).ThenBy(candidate=>candidate.Yaw)
            .ThenBy(candidate=>candidate.Index).First().Index;
    }
}
/// <summary>
/// Expects ObserveLoad once and then ConfirmJournal. The first recorded failure blocks both for
/// good.
/// </summary>
public sealed class SavedWorldOpenGuard {
    private Norretro.Contracts.Players.NativeResumeFailureSnapshot _failure; private object _world;
    public string ActionId { get; } public long SavedTick { get; } public bool LoadObserved { get; private set; }
    public bool Completed { get; private set; }
    /// <summary>
    /// Hands out a copy, so callers cannot alter the stored failure.
    /// </summary>
    public Norretro.Contracts.Players.NativeResumeFailureSnapshot FirstFailure=>_failure?.Copy();
    public bool MatchesCompletedWorld(object world)=>Completed&&_failure==null&&world==_world;
    /// <summary>
    /// Holds only between a successful load observation and completion, for the same non-null world
    /// at the saved tick while natively paused.
    /// </summary>
    public bool MatchesObservedPausedSource(object world,long tick,bool nativePaused)=>LoadObserved&&!Completed
        &&_failure==null&&world==_world&&world!=null&&tick==SavedTick&&nativePaused;
    public SavedWorldOpenGuard(string actionId,long savedTick)
        {if(!Guid.TryParse(actionId,out _)||savedTick<0)throw new ArgumentException("Exact opening action/tick required.");ActionId=actionId;SavedTick=savedTick;}
    public bool ObserveLoad(object world,bool? nativeCompleted,bool? nativePaused,long? tick,bool? identityMatches,
        bool? planetMatches){
        if(_failure!=null||Completed)return false;
        var e=new NativeResumeDecisionEvidence("saved_world_open_load_complete",tick,DateTimeOffset.UtcNow,true);
        e.Number("saved_game_tick",SavedTick);
        e.Number("loaded_game_tick",tick);
        // Every predicate of this step is listed before evaluation begins.
        e.NotReached("single_load_observation","native_load_completed","native_paused",
            "exact_saved_tick","owned_identity","owned_planet","world_observed");
        // Chained with &&, so requirements after the first one that yields false are not
        // evaluated.
        bool ok=e.Require("single_load_observation",!LoadObserved)
            && e.Require("native_load_completed",nativeCompleted)
            && e.Require("native_paused",nativePaused)
            && e.Require("exact_saved_tick",tick.HasValue?(bool?)(tick.Value==SavedTick):null)
            && e.Require("owned_identity",identityMatches)
            && e.Require("owned_planet",planetMatches)
            && e.Require("world_observed",world!=null);
        // Set even when the checks fail. After a success, a second call then fails
        // single_load_observation.
        LoadObserved=true;
        if(!ok){_failure=e.Failure("saved_world_open_native_boundary_unproved","");return false;}
        // The world is kept only on success, and later steps compare against this reference.
        _world=world;
        return true;
    }
    public bool ConfirmJournal(object world,long tick,bool journalConfirmed,Action issueOpenOnlyCredential){
        if(_failure!=null||Completed)return false;
        var e=new NativeResumeDecisionEvidence("saved_world_open_journal_adoption",tick,DateTimeOffset.UtcNow,true);
        e.Number("saved_game_tick",SavedTick);
        e.Number("loaded_game_tick",tick);
        e.NotReached("native_load_observed","same_loaded_world","exact_saved_tick",
            "journal_confirmed","open_only_credential_persisted");
        bool ok=e.Require("native_load_observed",LoadObserved&&_world!=null)
            && e.Require("same_loaded_world",world==_world)
            && e.Require("exact_saved_tick",tick==SavedTick)
            && e.Require("journal_confirmed",journalConfirmed);
        // The credential is issued only after every earlier requirement held. If it throws, the
        // exception type name is recorded under credential_exception and the guard fails.
        if(ok){
            try{issueOpenOnlyCredential();
                ok=e.Require("open_only_credential_persisted",true);}
            catch(Exception ex){
                e.Require("open_only_credential_persisted",null);
                _failure=e.Failure("saved_world_open_journal_adoption_unproved",null);
                _failure.Observations["credential_exception"]=ex.GetType().Name;
                return false;
            }
        }
        if(!ok){_failure=e.Failure("saved_world_open_journal_adoption_unproved","");return false;}
        // Completion comes only after the credential persisted, and from then on
        // MatchesCompletedWorld accepts this world.
        Completed=true;
        return true;
    }
}
}
