/*
 * Pure checks and geometry for belt, inserter and stacking actions. The two belt policies accept a
 * prepared transfer only when its echoed plan names the requested entity and its belt member list
 * is small, positive and duplicate-free. They also require the item budget to mirror the moved
 * items exactly. The inserter helpers size a collider along an inserter span and measure how far a
 * source and destination pair strays from a straight line. NativeStackingPolicy checks a build
 * request, then the prepared plan and its hash, then the finished snapshot, and uses the same
 * attachment test at each step.
 */
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Factory {
    public static class NativeBeltInsertionPolicy {
        /// <summary>
        /// A path qualifies only if it is open, 1 to 4096 cells long, holds no items or cargo
        /// stacks, has no output path, has every input path id at 0, and lists the selected object
        /// among its belts.
        /// </summary>
        public static bool IsEmptyIndependentPath(int selectedId, MaterialCargoPathSnapshot path)
            => path != null && path.PathId > 0 && path.PathLengthCells is >0 and <=4096 && !path.PathClosed && path.OutputPathId==0 && path.ItemCount==0 && path.CargoStackCount==0 && path.InputPathIds!=null && path.InputPathIds.All(id=>id==0) && path.Items!=null && path.Items.Count==0 && ValidMembers(selectedId,path.BeltObjectIds);
        /// <summary>
        /// Insertion moves exactly one item with inc 0. The request count, the plan count and the
        /// single budget entry must all be 1, and that entry must point player-to-belt-cargo for
        /// the same item the plan echoes.
        /// </summary>
        public static bool HasMatchingEcho(int entityId,int itemId,int count,PreparedNormalAction response) {
            var plan=response?.BeltCargoInsertion;
            return itemId>0&&count==1&&response is {Prepared:true,ActionKind:"transfer"}&&!string.IsNullOrEmpty(response.PlanToken)&&plan is {EvidenceVersion:1,PathId:>0,PathLengthCells:>0 and <=4096,Count:1,Inc:0,EmptyIndependentPath:true,NativeOperation:"CargoTraffic.PutItemOnBelt",SelectedObjectId:var selected,ItemId:var echo}&&selected==entityId&&echo==itemId&&ValidMembers(entityId,plan.BeltObjectIds)&&response.ItemBudget is {Count:1} b&&b[0] is {ItemId:var budgetItem,Count:1,Direction:"player-to-belt-cargo"}&&budgetItem==itemId;
        }
        /// <summary>
        /// Member lists hold 1 to 64 positive, distinct ids that include the selected one. For
        /// example, selected 7 with [7, 8, 8] fails on the duplicate.
        /// </summary>
        static bool ValidMembers(int selectedId,System.Collections.Generic.List<int> ids)=>selectedId>0&&ids is {Count:>0 and <=64}&&ids.Contains(selectedId)&&ids.All(id=>id>0)&&ids.Distinct().Count()==ids.Count;
    }
    public static class NativeBeltPickupPolicy {
        /// <summary>
        /// The request passes item 0 and count 0 because the plan itself supplies what is picked
        /// up. Echoed items need distinct positive ids, positive counts and inc 0. The budget must
        /// be the same size and give each item exactly one matching belt-cargo-to-player entry.
        /// With distinct item ids and equal sizes, this pairs budget entries and items one to one
        /// and leaves no null entries. The inserter list may be empty but not null.
        /// </summary>
        public static bool HasMatchingEcho(int entityId,int itemId,int count,PreparedNormalAction response) {
            var plan=response?.BeltCargoPickup;
            return itemId==0&&count==0&&response is {Prepared:true,ActionKind:"transfer"}&&!string.IsNullOrEmpty(response.PlanToken)&&plan is {EvidenceVersion:1,PathId:>0,SelectedObjectId:var selected}&&selected==entityId&&plan.NativeOperation=="CargoTraffic.PickupBeltItems"&&plan.BeltObjectIds is {Count:>0 and <=64} b&&b.Contains(entityId)&&b.All(id=>id>0)&&b.Distinct().Count()==b.Count&&plan.InserterObjectIds is {Count:<=64} i&&i.All(id=>id>0)&&i.Distinct().Count()==i.Count&&plan.Items is {Count:>0 and <=64} echoed&&echoed.All(item=>item!=null&&item.ItemId>0&&item.Count>0&&item.Inc==0)&&echoed.Select(item=>item.ItemId).Distinct().Count()==echoed.Count&&response.ItemBudget is {Count:var budgetCount}&&budgetCount==echoed.Count&&echoed.All(item=>response.ItemBudget.Count(budget=>budget!=null&&budget.ItemId==item.ItemId&&budget.Count==item.Count&&budget.Direction=="belt-cargo-to-player")==1);
        }
    }
    public static class NativeInserterColliderGeometry {
        /// <summary>
        /// Returns the collider's center offset and half-length along the span. Each belt end adds
        /// 0.35 to the reach and moves the center toward that end. For example, span 2, prefab
        /// half-length 0.5 and a belt input only give center -0.35 and half 1 + 0.5 - 0.5 + 0.35 =
        /// 1.35. The half-length never goes below 0.1.
        /// </summary>
        public static (float Center,float HalfLength) Calculate(float span,float prefabHalfLength,bool inputIsBelt,bool outputIsBelt) {
            // Non-finite values, a span outside 0 to 64 or a prefab half-length outside 0 to 16
            // throw instead of producing a collider.
            if(float.IsNaN(span)||float.IsInfinity(span)||span<0||span>64||float.IsNaN(prefabHalfLength)||float.IsInfinity(prefabHalfLength)||prefabHalfLength<0||prefabHalfLength>16)throw new System.ArgumentOutOfRangeException(nameof(span));
            const float BeltPickOffset=.35f;
            float center=(inputIsBelt?-BeltPickOffset:0)+(outputIsBelt?BeltPickOffset:0);
            float half=span*.5f+prefabHalfLength-.5f+(inputIsBelt?BeltPickOffset:0)+(outputIsBelt?BeltPickOffset:0);
            return (center,System.Math.Max(.1f,half));
        }
    }
    public static class NativeInserterEndpointGeometry {
        /// <summary>
        /// The allowed deviation is below 11 degrees when a belt is involved and below 14
        /// otherwise.
        /// </summary>
        public static bool AcceptsStraightPair(Vector3Snapshot direction,Vector3Snapshot sourceOutward,Vector3Snapshot destinationOutward,bool touchesBelt)
            => TryGetStraightPairDeviation(direction,sourceOutward,destinationOutward,out var deviation)&&deviation<(touchesBelt?11d:14d);
        /// <summary>
        /// Deviation is the worst of three angles in degrees: direction against the source's
        /// outward normal, direction against the reverse of the destination's outward normal, and
        /// the two normals against being opposite. A perfect pair, with direction along the source
        /// normal and the destination normal opposite, gives 0. The method returns false, leaving
        /// deviation 0, for null, non-finite, over-10000 or near-zero vectors.
        /// </summary>
        public static bool TryGetStraightPairDeviation(Vector3Snapshot direction,Vector3Snapshot sourceOutward,Vector3Snapshot destinationOutward,out double deviation) {
            deviation=0;
            if(!Valid(direction)||!Valid(sourceOutward)||!Valid(destinationOutward))return false;
            // The cosine is clamped to the range -1 to 1 so rounding cannot push Acos to NaN for
            // parallel vectors.
            double Angle(Vector3Snapshot a,Vector3Snapshot b)=>System.Math.Acos(System.Math.Max(-1,System.Math.Min(1,Multiply(a,b)/System.Math.Sqrt(Multiply(a,a)*Multiply(b,b)))))*(180d/System.Math.PI);
            double Multiply(Vector3Snapshot a,Vector3Snapshot b)=>(double)a.X*b.X+(double)a.Y*b.Y+(double)a.Z*b.Z;
            bool Valid(Vector3Snapshot v)=>v!=null&&new[]{v.X,v.Y,v.Z}.All(x=>!float.IsNaN(x)&&!float.IsInfinity(x)&&System.Math.Abs(x)<=10000)&&Multiply(v,v)>1e-12;
            deviation=System.Math.Max(Angle(direction,sourceOutward),System.Math.Max(180d-Angle(direction,destinationOutward),180d-Angle(sourceOutward,destinationOutward)));
            return true;
        }
    }
    public static class NativeStackingPolicy {
        public const int MaximumObservedLayers=256;
        /// <summary>
        /// Item 2107 going from slot 13 to slot 0 marks an attachment to the anchor. Otherwise the
        /// plan is treated as a new layer on top.
        /// </summary>
        public static bool IsStorageAttachment(NativeStackConstructionPlan plan)=>plan.BuildingItemId==2107&&plan.InputFromSlot==13&&plan.InputToSlot==0;
        /// <summary>
        /// Spraycoaters need native build mode 5, which maps to "addon". Other families need mode
        /// 1, which maps to "click". Any other pairing returns null.
        /// </summary>
        public static string PlacementToolKind(int nativeBuildMode,string family)=>family=="spraycoater"?nativeBuildMode==5?"addon":null:nativeBuildMode==1?"click":null;
        public static string PlanHash(NativeStackConstructionPlan plan) {
            if(plan==null) return null;
            // Validation runs first so that an inconsistent plan throws InvalidDataException
            // instead of being hashed.
            ValidatePlan(plan);
            var baseHash=CanonicalStateHash.Combine("native-stack-construction-v1",plan.EvidenceVersion,plan.SelectedObjectId,plan.RootObjectId,plan.AnchorObjectId,plan.BeforeStackStateHash,plan.BuildingItemId,plan.ModelIndex,plan.ExistingLayerCount,plan.MaximumLayers,plan.InputFromSlot,plan.InputToSlot,CanonicalStateHash.Combine("existing-stack-members",plan.ExistingObjectIds.Cast<object>().ToArray()));
            // A click build with a technology limit keeps the base hash as is. Other tool or limit
            // kinds wrap it with both kinds, and existing attachments add one more wrap. Member
            // ids are hashed in list order.
            string placementHash=plan.BuildToolKind=="click"&&plan.HeightLimitKind=="technology"?baseHash:CanonicalStateHash.Combine("native-stack-placement-v2",baseHash,plan.BuildToolKind,plan.HeightLimitKind);
            if(plan.ExistingAttachmentObjectIds.Count==0)return placementHash;
            return CanonicalStateHash.Combine("native-stack-attachments-v1",placementHash,CanonicalStateHash.Combine("original-attachments",plan.ExistingAttachmentObjectIds.Cast<object>().ToArray()));
        }
        public static void ValidatePlan(NativeStackConstructionPlan plan) {
            bool attachment=IsStorageAttachment(plan);
            // Existing ids must number ExistingLayerCount (1 to 255), be positive and distinct,
            // and run from the root to the anchor. MaximumLayers is set exactly when the limit
            // kind is technology. Attachment ids must be distinct, positive and disjoint from
            // layer ids, and the before hash must carry the sha256: prefix. Attachment plans need
            // the addon tool, native reach and no prior attachments. Layer plans need slots 15 to
            // 14 and an item other than 2107.
            bool valid=plan.EvidenceVersion==1&&plan.SelectedObjectId>0&&plan.RootObjectId>0&&plan.AnchorObjectId>0&&plan.BuildingItemId>0&&plan.ModelIndex>0&&plan.ExistingLayerCount>=1&&plan.ExistingLayerCount<MaximumObservedLayers&&(plan.MaximumLayers==null||plan.MaximumLayers>=1)&&(plan.HeightLimitKind is "technology" or "native_reach")&&(plan.BuildToolKind is "click" or "addon")&&((plan.MaximumLayers!=null)==(plan.HeightLimitKind=="technology"))&&plan.ExistingObjectIds!=null&&plan.ExistingObjectIds.Count==plan.ExistingLayerCount&&!plan.ExistingObjectIds.Any(id=>id<=0)&&plan.ExistingObjectIds.Distinct().Count()==plan.ExistingLayerCount&&plan.ExistingAttachmentObjectIds!=null&&plan.ExistingAttachmentObjectIds.Count<=MaximumObservedLayers&&!plan.ExistingAttachmentObjectIds.Any(id=>id<=0||plan.ExistingObjectIds.Contains(id))&&plan.ExistingAttachmentObjectIds.Distinct().Count()==plan.ExistingAttachmentObjectIds.Count&&plan.ExistingObjectIds[0]==plan.RootObjectId&&plan.ExistingObjectIds[plan.ExistingLayerCount-1]==plan.AnchorObjectId&&!string.IsNullOrEmpty(plan.BeforeStackStateHash)&&plan.BeforeStackStateHash.StartsWith("sha256:",System.StringComparison.Ordinal)&&(attachment?plan.BuildToolKind=="addon"&&plan.HeightLimitKind=="native_reach"&&plan.ExistingAttachmentObjectIds.Count==0:plan.BuildingItemId!=2107&&plan.InputFromSlot==15&&plan.InputToSlot==14);
            if(!valid)throw new System.IO.InvalidDataException("Invalid native stack construction identity.");
        }
        /// <summary>
        /// A layer build must add exactly one layer on top of the unchanged old ids, keep the same
        /// attachments, and report the new top as the created id. An attachment build keeps the
        /// layer count and the anchor on top, and adds a single attachment on the anchor with the
        /// planned item, the planned model and a new id. Any mismatch returns false with
        /// createdObjectId still 0.
        /// </summary>
        public static bool ConfirmsCompletedMembers(NativeStackConstructionPlan plan,NativeStackSnapshot snapshot,out int createdObjectId) {
            createdObjectId=0;
            bool attachment=IsStorageAttachment(plan);
            if(!snapshot.Complete||snapshot.RootObjectId!=plan.RootObjectId||snapshot.Layers.Count!=plan.ExistingLayerCount+(attachment?0:1)||!snapshot.Layers.Take(plan.ExistingLayerCount).Select(layer=>layer.ObjectId).SequenceEqual(plan.ExistingObjectIds))
                return false;
            if(attachment) {
                if(snapshot.TopObjectId!=plan.AnchorObjectId||snapshot.Attachments.Count!=1)return false;
                var created=snapshot.Attachments[0];
                if(created.ParentObjectId!=plan.AnchorObjectId||created.Entity.ItemId!=plan.BuildingItemId||created.Entity.ModelIndex!=plan.ModelIndex||plan.ExistingObjectIds.Contains(created.Entity.ObjectId))return false;
                createdObjectId=created.Entity.ObjectId;
            } else {
                // Attachments are compared as sorted id sets, so their order in the snapshot does
                // not matter.
                if(!snapshot.Attachments.Select(value=>value.Entity.ObjectId).OrderBy(id=>id).SequenceEqual(plan.ExistingAttachmentObjectIds.OrderBy(id=>id)))return false;
                createdObjectId=snapshot.TopObjectId;
            }
            return createdObjectId>0;
        }
        /// <summary>
        /// Returns null if the request is acceptable and a message otherwise. Without an anchor,
        /// only a stray stack hash is rejected. With an anchor, it must be positive, the hash must
        /// carry the sha256: prefix, every ground, resource, sorter and belt argument must be
        /// unset, and the belt path mode must stay native_grid.
        /// </summary>
        public static string ValidateRequest(Norretro.Contracts.Actions.PrepareBuildRequest request) {
            // A null preferred index passes, and only a set value of zero or less is rejected.
            if(request.PreferredModelIndex is <=0) return "A preferred native model index must be positive.";
            if(request.StackOnObjectId is null) return string.IsNullOrEmpty(request.ExpectedStackStateHash)?null:"A stack hash requires an explicit built stack anchor.";
            if(request.StackOnObjectId<=0||string.IsNullOrEmpty(request.ExpectedStackStateHash)||!request.ExpectedStackStateHash.StartsWith("sha256:",System.StringComparison.Ordinal)) return "Stack construction requires a positive built anchor and its current stack state hash.";
            if(request.PreferredPosition!=null||request.ResourceNodeId!=null||request.SourceObjectId!=null||request.DestinationObjectId!=null||request.PathEnd!=null||request.InitialSorterFilterItemId!=0||request.BeltEndpointPreview!=null||request.BeltRoutePreview!=null||request.BeltPathMode!="native_grid"||request.BeltStartAltitudeLevel!=null||request.BeltEndAltitudeLevel!=null) return "A stack anchor cannot be combined with ground, resource, sorter or belt placement arguments.";
            return null;
        }
        /// <summary>
        /// Requests without an anchor have nothing to confirm and pass. Otherwise the echoed plan
        /// must validate, with a throw counting as rejection. It must also match the anchor, item,
        /// expected hash and any preferred model, and be an attachment plan exactly when item 2107
        /// was requested.
        /// </summary>
        public static bool ConfirmsPlan(Norretro.Contracts.Actions.PrepareBuildRequest request,Norretro.Contracts.Actions.PreparedNormalAction response) {
            if(request.StackOnObjectId is null) return true;
            var plan=response?.PlannedStackConstruction;
            if(plan==null)return false;
            try{ValidatePlan(plan);}catch(System.IO.InvalidDataException){return false;}
            return plan is {EvidenceVersion:1,AnchorObjectId:>0,RootObjectId:>0,ModelIndex:>0}&&IsStorageAttachment(plan)==(request.BuildingItemId==2107)&&plan.SelectedObjectId==request.StackOnObjectId&&plan.BuildingItemId==request.BuildingItemId&&plan.BeforeStackStateHash==request.ExpectedStackStateHash&&(request.PreferredModelIndex is not {} preferred||plan.ModelIndex==preferred)&&plan.ExistingLayerCount is >0 and <MaximumObservedLayers&&plan.MaximumLayers is null or >0;
        }
    }
}
