/*
 * Defines snapshot types for storage UI state, a policy that chooses which stacked layer a
 * selected entity configures and checks a prepared response against its request, and a
 * construction binding that hashes and validates its provenance against an approved site.
 * ResolveTarget and ConfirmsEcho reject quietly, returning 0 or false, and share one id-list
 * check. StructuredConstructionBinding throws InvalidDataException instead. ImmutableHash checks
 * its own collections, so it does not depend on Validate running first.
 */
namespace Norretro.Bridge.Core.Factory;

using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
using Norretro.Bridge.Core.Safety;

public sealed class StorageUiState
{
    public StorageUiState(string mode, int bans, IEnumerable<StorageUiGrid> grids)
    {
        Mode=mode; Bans=bans;
        // Reading at most 101 grids catches lists over 100 without enumerating a long or unbounded
        // sequence to its end.
        var values=grids.Take(101).ToArray();
        if(values.Length>100 || values.Any(grid=>grid==null)) throw new ArgumentException("storage_state_unsupported");
        Grids=Array.AsReadOnly(values);
    }
    public string Mode{get;}
    public int Bans{get;}
    public IReadOnlyList<StorageUiGrid> Grids{get;}
}
public sealed class StorageUiGrid
{
    public StorageUiGrid(int itemId,int count,int inc,int filter,int stackSize){ItemId=itemId;Count=count;Inc=inc;Filter=filter;StackSize=stackSize;}
    public int ItemId{get;}
    public int Count{get;}
    public int Inc{get;}
    public int Filter{get;}
    public int StackSize{get;}
}
public static class StorageConfigurationSelectionPolicy
{
    public static int ResolveTarget(FactoryEntitySnapshot selected)
    {
        var s=selected.Stack;
        // Each missing or unexpected piece of evidence yields 0, meaning no target. The stack must
        // also describe the same object that was selected.
        if(s==null||!s.Complete||s.State!="observed"||s.EvidenceVersion!=1||s.Layers==null||s.Attachments==null||s.SelectedObjectId!=selected.ObjectId) return 0;
        // Layer ids must be valid. The root and top ids must match the first and last layers,
        // which fixes the layer order.
        if(!ValidIds(s.Layers.Select(x=>x.ObjectId).ToList())||s.RootObjectId!=s.Layers[0].ObjectId||s.TopObjectId!=s.Layers[s.Layers.Count-1].ObjectId) return 0;
        // Exactly one matching layer for 2101/2102.
        if(selected.ItemId==2101 || selected.ItemId==2102)
            return s.Layers.Count(x=>x.ObjectId==selected.ObjectId && x.ItemId==selected.ItemId)==1 ? selected.ObjectId : 0;
        // Any item other than 2101, 2102 or 2107 has no storage target.
        if(selected.ItemId!=2107) return 0;
        // A 2107 attachment selects its one parent storage layer.
        var links=s.Attachments.Where(x=>x.Entity.ObjectId==selected.ObjectId && x.Entity.ItemId==2107).ToList();
        // Zero links or more than one link to the selected attachment are both ambiguous, so
        // either returns 0.
        if(links.Count!=1)return 0; var parent=links[0].ParentObjectId;
        // If the single link names parent 7 and exactly one layer has id 7 with item 2102, the
        // result is 7. A missing or repeated parent gives 0.
        return s.Layers.Count(x=>x.ObjectId==parent && (x.ItemId==2101 || x.ItemId==2102))==1 ? parent : 0;
    }
    public static bool ConfirmsEcho(PrepareConfigureBuildingRequest request,PreparedNormalAction response)
    {
        var plan=response?.NativeStorageConfiguration;
        var ok=response!=null&&response.Prepared&&response.ActionKind=="configure-building"&&!string.IsNullOrEmpty(response.PlanToken)&&
            response.PlannedStorageOperation==request.StorageOperation&&response.PlannedStorageConfiguration!=null&&
            plan!=null&&plan.EvidenceVersion==1&&(plan.StorageItemId==2101||plan.StorageItemId==2102)&&plan.PreservesOtherLayers;
        // The plan must point back to the requested entity and the response's target. Its root
        // must be the first layer, and the target must be one of the layers.
        if(!ok||plan.SelectedObjectId!=request.EntityId||plan.TargetObjectId!=response.TargetObjectId||!ValidIds(plan.LayerObjectIds)||plan.RootObjectId!=plan.LayerObjectIds[0]||!plan.LayerObjectIds.Contains(plan.TargetObjectId))
            return false;
        // Attachment ids must number at most 256, be positive, unique and disjoint from the layer
        // ids. An empty list passes only when the selected object is the target itself.
        return plan.AttachmentObjectIds!=null && plan.AttachmentObjectIds.Count<=256 && plan.AttachmentObjectIds.All(id=>id>0&&!plan.LayerObjectIds.Contains(id))&&plan.AttachmentObjectIds.Distinct().Count()==plan.AttachmentObjectIds.Count && (plan.SelectedObjectId==plan.TargetObjectId || plan.AttachmentObjectIds.Contains(plan.SelectedObjectId));
    }
    // Reject nulls, empty or huge lists, non-positive ids and duplicates.
    private static bool ValidIds(List<int> ids) => ids!=null&&ids.Count>0&&ids.Count<=256&&ids.All(id=>id>0)&&ids.Distinct().Count()==ids.Count;
}
public sealed class StructuredConstructionBinding
{
    /// <summary>
    /// Steps is indexed in parallel with the site's objects, so step i describes site object i.
    /// </summary>
    public string Kind{get;set;}=string.Empty; public string JourneyId{get;set;}=string.Empty; public string NativePlanHash{get;set;}=string.Empty; public string ResourceStateHash{get;set;}=string.Empty; public int ResourceNodeId{get;set;} public int SourceObjectId{get;set;} public int DestinationObjectId{get;set;} public List<StructuredConstructionConnection> Steps{get;set;}=new();
    public List<StructuredConstructionEndpoint> Endpoints{get;set;}=new();
    public NativeStackConstructionPlan? StackConstruction{get;set;}
    /// <summary>
    /// Serializers that follow the ShouldSerialize convention leave out a null StackConstruction.
    /// EmptyBeltSource below works the same way.
    /// </summary>
    public bool ShouldSerializeStackConstruction()=>StackConstruction!=null;
    public StructuredEmptyBeltSource? EmptyBeltSource{get;set;}
    public bool ShouldSerializeEmptyBeltSource()=>EmptyBeltSource!=null;
    public static bool SupportsItem(int id) => id==2301 || id==2104 || id==2201 || id==2203 || id==2205 || id==2001 || id==2011 || IsFactoryCoreItem(id);
    public static bool IsFactoryCoreItem(int id) => id is 2302 or 2304 or 2309 || id is 2101 or 2102 or 2106 or 2020 or 2901 or 2902 or 3009 or 2040 or 2313 or 2211 or 2311 or 2312;
    /// <summary>
    /// Validate uses this as the upper bound on site objects: 12 for item 2001 and 8 for every
    /// other item.
    /// </summary>
    public static int MaximumNewObjects(int itemId) => itemId==2001 ? 12 : 8;
    public string ImmutableHash()
    {
        if(Steps==null||Steps.Any(s=>s==null)||Endpoints==null||Endpoints.Any(e=>e==null))
            throw new System.IO.InvalidDataException("Invalid structured provenance collections.");
        // Step and endpoint hashes are combined in list order, so reordering either list changes
        // the hash.
        var hash=CanonicalStateHash.Combine("structured-native-construction-v1",Kind,JourneyId,NativePlanHash,ResourceNodeId,ResourceStateHash,SourceObjectId,DestinationObjectId,
            CanonicalStateHash.Combine("connections",Steps.Select(s=>s.Hash()).ToArray()),CanonicalStateHash.Combine("endpoints",Endpoints.Select(e=>e.Hash()).ToArray()));
        // Each optional part wraps the previous hash under its own label. Bindings without these
        // parts keep the base hash unchanged.
        var withSource=EmptyBeltSource==null?hash:CanonicalStateHash.Combine("structured-empty-belt-source-v1",hash,EmptyBeltSource.Hash());
        return StackConstruction==null?withSource:CanonicalStateHash.Combine("structured-native-stack-v1",withSource,NativeStackingPolicy.PlanHash(StackConstruction));
    }
    /// <summary>
    /// The condition enforces these rules. Kind must be core, resource, belt or inserter, and all
    /// site objects must share one supported item. A resource binding needs item 2301 and a
    /// positive node listed in the first object's parameters. The endpoint ids must equal the
    /// distinct positive source and destination ids; for example, source 5 with destination 0
    /// requires exactly one endpoint, with id 5. Step indices stay between -1 and Count-1, slots
    /// lie in 0..15, and -1 is allowed only for InputFromSlot and OutputToSlot.
    /// </summary>
    public void Validate(BlueprintSiteSnapshot site)
    {
        // v1 binds exactly one kind and one recognized built-in object type.
        if(!Guid.TryParse(JourneyId,out _) || string.IsNullOrEmpty(NativePlanHash)||!NativePlanHash.StartsWith("sha256:",StringComparison.Ordinal)||site.Objects.Count<1||site.Objects.Count>MaximumNewObjects(site.Objects[0].ItemId)||Steps==null||Steps.Count!=site.Objects.Count||site.Objects.Select(o=>o.ItemId).Distinct().Count()!=1||!SupportsItem(site.Objects[0].ItemId)||((Kind!="core"&&Kind!="resource"&&Kind!="belt"&&Kind!="inserter")||(Kind=="core"&&(site.Objects[0].ItemId==2301||site.Objects[0].ItemId==2001||site.Objects[0].ItemId==2011))||(Kind=="resource"&&(site.Objects[0].ItemId!=2301||ResourceNodeId<=0||string.IsNullOrWhiteSpace(ResourceStateHash)||!site.Objects[0].Parameters.Contains(ResourceNodeId)))||(Kind!="resource"&&ResourceNodeId!=0)||(Kind=="belt"&&site.Objects[0].ItemId!=2001)||(Kind=="inserter"&&(site.Objects[0].ItemId!=2011||SourceObjectId<=0||DestinationObjectId<=0))||(SourceObjectId<0||DestinationObjectId<0||Endpoints==null||Endpoints.Count>2||Endpoints.Any(e=>e==null)||Endpoints.Select(e=>e.ObjectId).Distinct().Count()!=Endpoints.Count||!Endpoints.Select(e=>e.ObjectId).OrderBy(i=>i).SequenceEqual(new[]{SourceObjectId,DestinationObjectId}.Where(i=>i>0).Distinct().OrderBy(i=>i)))||Steps.Any(s=>s==null||s.InputStepIndex<-1||s.InputStepIndex>=Steps.Count||(s.NativeModelIndex.HasValue&&s.NativeModelIndex.Value<=0)||s.OutputStepIndex<-1||s.OutputStepIndex>=Steps.Count||s.InputObjectId<0||s.OutputObjectId<0||s.InputFromSlot<-1||s.InputFromSlot>=16||s.InputToSlot<0||s.InputToSlot>=16||s.OutputFromSlot<0||s.OutputFromSlot>=16||s.OutputToSlot<-1||s.OutputToSlot>=16||!Finite(s.Yaw))))
            throw new System.IO.InvalidDataException("Invalid native structured construction provenance.");
        // Nested checks run only after the structural checks pass. EmptyBeltSource is checked
        // against both this binding and the site.
        foreach(var e in Endpoints) e.Validate(); EmptyBeltSource?.Validate(this,site);
        // The final approved payload must keep the source native model.
        if(Steps.Where((step,index)=>step.NativeModelIndex!=site.Objects[index].NativeModelIndex).Any()) throw new System.IO.InvalidDataException("Structured native model binding differs from its approved site.");
        if(StackConstruction!=null){
            NativeStackingPolicy.ValidatePlan(StackConstruction);
            // A stack plan is allowed only for a single-step core binding anchored on
            // SourceObjectId. That step must take input from the anchor's slot 15 into slot 14 and
            // use the plan's model index.
            if(Kind!="core"||Steps.Count!=1||StackConstruction.AnchorObjectId!=SourceObjectId||StackConstruction.BuildingItemId!=site.Objects[0].ItemId||StackConstruction.ModelIndex!=Steps[0].NativeModelIndex||Steps[0].InputObjectId!=StackConstruction.AnchorObjectId||Steps[0].InputFromSlot!=15||Steps[0].InputToSlot!=14)throw new System.IO.InvalidDataException("Invalid native stack construction binding.");
        }
    }
    /// <summary>
    /// Rejects NaN and both infinities, so any yaw that passes is a finite angle.
    /// </summary>
    private static bool Finite(float x)=>!float.IsNaN(x)&&!float.IsInfinity(x);
}
