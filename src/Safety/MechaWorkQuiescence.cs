/*
 * Decides whether mecha forge and research work can be proved quiet by passing
 * VoyagerMechaWorkFacts through ordered gates in Evaluate. The first gate that fails returns a
 * decision that holds only a blocker code. Passing every gate returns Proved, plus factory-only
 * and paused flags. Each VoyagerQueuedResearchFacts entry is matched to a queued id by position.
 * Two optional allowances loosen which research may stay priced.
 */
using System;
using System.Linq;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Facts for one queued technology. The three RequiredItem arrays are parallel, so entry i of each
/// describes the same item, and Evaluate rejects them unless their lengths match.
/// </summary>
public sealed class VoyagerQueuedResearchFacts {
  public int TechnologyId { get; set; }
  public bool NativeIdentityVerified { get; set; }
  public bool IsLabTechnology { get; set; }
  public bool RecipeUnlocksVerified { get; set; }
  public int? UnlockFunctionCount { get; set; }
  public int[] UnlockFunctionIds { get; set; }
  public double[] UnlockFunctionValues { get; set; }
  public int? CompletionAwardCount { get; set; }
  public int[] RequiredItemIds { get; set; }
  public int[] RequiredItemPointsPerHash { get; set; }
  public int[] RequiredItemPackageCounts { get; set; }
}

/// <summary>
/// Outcome of Evaluate. A blocked decision sets only BlockerCode, so Proved and both flags stay
/// false. A proved decision leaves BlockerCode null.
/// </summary>
public sealed class VoyagerMechaWorkDecision {
  public bool Proved { get; internal set; }
  public bool FactoryOnlyResearch { get; internal set; }
  public bool PausedResearch { get; internal set; }
  public string BlockerCode { get; internal set; }
}

public static class VoyagerMechaWorkQuiescencePolicy {
  public const int MaximumQueuedTechnologies = 32;
  public const int MaximumResearchItems = 16;
  public const int MaximumBufferedItems = 64;

  public static VoyagerMechaWorkDecision Evaluate(
    VoyagerMechaWorkFacts facts,
    bool allowRecipeOnlyMechaResearch = false,
    bool allowDysonLatitudeResearch = false) {
    // Either allowance lets nonzero buffered points through, and on a running queue nonzero
    // required packages too. Without one, packages must be zero and buffered points must be zero
    // unless the queue is paused.
    var pricedResearch = allowRecipeOnlyMechaResearch ||
                         allowDysonLatitudeResearch;
    // Basic gate: the forge is observed with zero tasks, history is observed, and there are at
    // most 32 queued ids, all positive and distinct. A duplicate queue such as [5, 5] fails here.
    if (facts == null || !facts.ForgeObserved ||
      facts.ForgeTaskCount != 0 || !facts.HistoryObserved ||
      facts.QueuedTechnologyIds == null ||
      facts.QueuedTechnologyIds.Length > MaximumQueuedTechnologies ||
      facts.QueuedTechnologyIds.Any(id => id <= 0) ||
      facts.QueuedTechnologyIds.Distinct().Count() !=
        facts.QueuedTechnologyIds.Length) {
      return Unproved("native_mecha_work_unproved");
    }
    // An empty running queue proves at once with both flags false, while an empty paused queue is
    // a blocker.
    if (facts.QueuedTechnologyIds.Length == 0) {
      return facts.ResearchQueuePaused
        ? Unproved("paused_research_queue_empty")
        : new VoyagerMechaWorkDecision { Proved = true };
    }
    // Binding, null and size failures all share this buffer blocker code. Negative counts fail
    // even with an allowance or a paused queue.
    if (!facts.MechaLabBindingVerified ||
      facts.ResearchBufferPointCounts == null ||
      facts.ResearchBufferPointCounts.Length > MaximumBufferedItems ||
      facts.ResearchBufferPointCounts.Any(count =>
        count < 0 || (!pricedResearch && !facts.ResearchQueuePaused &&
                      count != 0))) {
      return Unproved("mecha_research_buffer_not_empty");
    }
    if (facts.QueuedResearch == null ||
      facts.QueuedResearch.Count != facts.QueuedTechnologyIds.Length) {
      return Unproved("queued_research_coverage_unknown");
    }
    var factoryOnly = !facts.ResearchQueuePaused &&
      facts.ResearchBufferPointCounts.All(count => count == 0);
    for (var index = 0; index < facts.QueuedTechnologyIds.Length; index++) {
      var research = facts.QueuedResearch[index];
      // This holds only with allowDysonLatitudeResearch set and exactly one unlock function, id
      // 26, whose value is finite and in (0, 90]. Values such as 0, NaN or 90.5 fail.
      var dysonLatitudeRecipe = allowDysonLatitudeResearch &&
        research != null && research.UnlockFunctionCount == 1 &&
        research.UnlockFunctionIds != null &&
        research.UnlockFunctionIds.Length == 1 &&
        research.UnlockFunctionIds[0] == 26 &&
        research.UnlockFunctionValues != null &&
        research.UnlockFunctionValues.Length == 1 &&
        !double.IsNaN(research.UnlockFunctionValues[0]) &&
        !double.IsInfinity(research.UnlockFunctionValues[0]) &&
        research.UnlockFunctionValues[0] > 0d &&
        research.UnlockFunctionValues[0] <= 90d;
      var nativeEffectsProved = research != null &&
        research.UnlockFunctionCount.HasValue &&
        research.UnlockFunctionCount.Value >= 0 &&
        research.CompletionAwardCount.HasValue &&
        research.CompletionAwardCount.Value >= 0;
      // A paused queue skips this test. Otherwise completion awards must be zero, and unlocks must
      // be zero unless the recipe above holds. allowRecipeOnlyMechaResearch never relaxes this
      // test.
      var controlledNothing = facts.ResearchQueuePaused ? true :
        (research != null &&
          (research.UnlockFunctionCount == 0 || dysonLatitudeRecipe) &&
          research.CompletionAwardCount == 0);
      if (research == null ||
          research.TechnologyId !=
            facts.QueuedTechnologyIds[index] ||
          !research.NativeIdentityVerified ||
          !research.IsLabTechnology ||
          !research.RecipeUnlocksVerified ||
          !nativeEffectsProved || !controlledNothing) {
        return Unproved("queued_research_native_effects_unproved");
      }
      var itemIds = research.RequiredItemIds;
      var pointCounts = research.RequiredItemPointsPerHash;
      var packageCounts = research.RequiredItemPackageCounts;
      if (itemIds == null || pointCounts == null ||
          packageCounts == null || itemIds.Length < 1 ||
          itemIds.Length > MaximumResearchItems ||
          pointCounts.Length != itemIds.Length ||
          packageCounts.Length != itemIds.Length ||
          itemIds.Any(id => id <= 0) ||
          itemIds.Distinct().Count() != itemIds.Length ||
          pointCounts.Any(count => count <= 0)) {
        return Unproved("queued_research_inputs_unknown");
      }
      // Paused queues, and runs with neither allowance, need every package count at zero. Negative
      // counts always fail.
      if (packageCounts.Any(count => count < 0 ||
          ((!pricedResearch || facts.ResearchQueuePaused) && count != 0))) {
        return Unproved("mecha_research_inputs_available");
      }
      // Example: a running queue with one allowance on, buffers all zero and packages [0, 3].
      // factoryOnly starts true, this step clears it, and Evaluate returns Proved with
      // FactoryOnlyResearch false.
      factoryOnly &= packageCounts.All(count => count == 0);
    }
    return new VoyagerMechaWorkDecision {
      Proved = true,
      FactoryOnlyResearch = factoryOnly,
      PausedResearch = facts.ResearchQueuePaused
    };
  }

  internal static VoyagerMechaWorkDecision Unproved(string code) => new() {
    BlockerCode = code
  };
}
