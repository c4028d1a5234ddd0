/*
 * Decides whether a mecha's forge and research work is idle enough to prove quiescence, returning
 * either a proof or a single blocker code. Forge and history facts and the queued technology id
 * list are checked first. An empty queue is proved at once. A non-empty queue also needs a
 * verified lab binding, an empty research buffer, and one facts entry per queued id in the same
 * order. Each entry must have no unlock or award effects, well-formed item inputs and zero
 * packages on hand, so the research can only advance through factory supply.
 */
using System;
using System.Linq;
namespace Norretro.Bridge.Core.Safety {
 public sealed class VoyagerQueuedResearchFacts{
  public int TechnologyId{get;set;} public bool NativeIdentityVerified{get;set;} public bool IsLabTechnology{get;set;} public bool RecipeUnlocksVerified{get;set;}
  public int? UnlockFunctionCount{get;set;} public int? CompletionAwardCount{get;set;} public int[] RequiredItemIds{get;set;} public int[] RequiredItemPointsPerHash{get;set;} public int[] RequiredItemPackageCounts{get;set;}
 }
 public sealed class VoyagerMechaWorkDecision{public bool Proved{get;internal set;} public bool FactoryOnlyResearch{get;internal set;} public string BlockerCode{get;internal set;}}
 public static class VoyagerMechaWorkQuiescencePolicy{
  /// <summary>
  /// Size caps that turn oversized fact arrays into blockers rather than letting them be scanned.
  /// </summary>
  public const int MaximumQueuedTechnologies=32,MaximumResearchItems=16,MaximumBufferedItems=64;
  public static VoyagerMechaWorkDecision Evaluate(VoyagerMechaWorkFacts facts){
   // A missing forge or history observation, any running forge task, or a queue id list that is
   // null, over 32 entries, holds a non-positive id or holds a duplicate id all share this one
   // blocker.
   if(facts==null||!facts.ForgeObserved||facts.ForgeTaskCount!=0||!facts.HistoryObserved||facts.QueuedTechnologyIds==null||facts.QueuedTechnologyIds.Length>MaximumQueuedTechnologies||facts.QueuedTechnologyIds.Any(id=>id<=0)||facts.QueuedTechnologyIds.Distinct().Count()!=facts.QueuedTechnologyIds.Length) return Blocked("native_mecha_work_unproved");
   // With nothing queued there is no research to reason about, so the decision is proved without a
   // factory-only flag.
   if(facts.QueuedTechnologyIds.Length==0) return new VoyagerMechaWorkDecision{Proved=true};
   // Every buffered point count must be exactly zero, and more than 64 buffered entries counts as
   // unproved as well.
   if(!facts.MechaLabBindingVerified||facts.ResearchBufferPointCounts==null||facts.ResearchBufferPointCounts.Length>MaximumBufferedItems||facts.ResearchBufferPointCounts.Any(count=>count!=0)) return Blocked("mecha_research_buffer_not_empty");
   if(facts.QueuedResearch==null||facts.QueuedResearch.Count!=facts.QueuedTechnologyIds.Length) return Blocked("queued_research_coverage_unknown");
   for(int i=0;i<facts.QueuedTechnologyIds.Length;i++){
    // Entries pair with queue ids by index, so a list that is reordered fails even if it holds the
    // same ids. Both effect counts are nullable, and an unknown count (null) fails the != 0 test.
    VoyagerQueuedResearchFacts r=facts.QueuedResearch[i]; if(r==null||r.TechnologyId!=facts.QueuedTechnologyIds[i]||!r.NativeIdentityVerified||!r.IsLabTechnology||!r.RecipeUnlocksVerified||r.UnlockFunctionCount!=0||r.CompletionAwardCount!=0) return Blocked("queued_research_native_effects_unproved");
    int[] ids=r.RequiredItemIds,points=r.RequiredItemPointsPerHash,packages=r.RequiredItemPackageCounts;
    // The three arrays run in parallel per item, so all must have the same length of 1 to 16. Ids
    // must be positive and distinct, and points per hash must be positive.
    if(ids==null||points==null||packages==null||ids.Length<1||ids.Length>MaximumResearchItems||points.Length!=ids.Length||packages.Length!=ids.Length||ids.Any(id=>id<=0)||ids.Distinct().Count()!=ids.Length||points.Any(count=>count<=0)) return Blocked("queued_research_inputs_unknown");
    // Any non-zero package count means the mecha could feed this research itself, which blocks the
    // decision.
    if(packages.Any(count=>count!=0)) return Blocked("mecha_research_inputs_available");
   }
   return new VoyagerMechaWorkDecision{Proved=true,FactoryOnlyResearch=true};
  }
  /// <summary>
  /// A blocked decision leaves Proved and FactoryOnlyResearch false and only sets the code.
  /// </summary>
  internal static VoyagerMechaWorkDecision Blocked(string code)=>new VoyagerMechaWorkDecision{BlockerCode=code};
 }
}
