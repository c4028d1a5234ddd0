/*
 * Chooses which spent value to keep after a recovery. It returns the projected value unchanged
 * outside remote-primary recovery or across different journeys, and null when the inputs are
 * unusable. An exact same-journey recovery with a protected tick defers to
 * VoyagerRemotePrimaryRecoveryPolicy.
 */
namespace Norretro.Bridge.Core.Safety;

public static class VoyagerRecoveryAccountingScopePolicy {
  public static long? ConservedSpent(string currentJourneyId,
      string recoveredJourneyId, bool remotePrimaryRecovery,
      bool exactRecoveryScope, long projectedSpent, long recoveredSpent,
      long sourceGameTick, long? protectedProgressGameTick) {
    if (projectedSpent < 0) return null;
    if (!remotePrimaryRecovery) return projectedSpent;
    if (string.IsNullOrWhiteSpace(currentJourneyId) ||
        string.IsNullOrWhiteSpace(recoveredJourneyId)) return null;
    // Ordinal comparison means ids differing only by case count as different journeys and keep
    // projectedSpent.
    if (!string.Equals(currentJourneyId, recoveredJourneyId,
          System.StringComparison.Ordinal)) return projectedSpent;
    if (!exactRecoveryScope || protectedProgressGameTick == null) return null;
    return VoyagerRemotePrimaryRecoveryPolicy.ConservedSpent(
      projectedSpent, recoveredSpent, sourceGameTick,
      protectedProgressGameTick.Value);
  }
}
