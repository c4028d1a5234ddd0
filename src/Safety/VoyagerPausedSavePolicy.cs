/*
 * Returns true only for a non-null save-lifecycle action kind that has a paused-save binding. A
 * null kind short-circuits before IsSaveLifecycle.
 */
using Norretro.Contracts.Actions;

namespace Norretro.Bridge.Core.Safety;

public static class VoyagerPausedSavePolicy {
  public static bool UsesBoundPreservation(string actionKind,
      bool hasPausedSaveBinding) =>
    actionKind != null &&
    NormalActionKinds.IsSaveLifecycle(actionKind) && hasPausedSaveBinding;
}
