/*
 * Describes a recovery window: a wall-clock deadline, a scope string, caps on charged game ticks
 * and wall seconds, extra voyager ticks and an optional surface target. TaskScope names one scope
 * value, but the constructor stores any scope as passed without checking it. All values are fixed
 * at construction.
 */
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety;

public sealed class VoyagerRecoveryWindowProposal {
  public const string TaskScope = "continue_original_finite_task";

  private readonly Norretro.Contracts.Factory.Vector3Snapshot
    _surfaceRecoveryTarget;

  public VoyagerRecoveryWindowProposal(
      System.DateTimeOffset deadlineUtc, string scope, long maximumChargeGameTicks,
      double maximumChargeWallSeconds, long additionalVoyagerGameTicks = 0L,
      Norretro.Contracts.Factory.Vector3Snapshot surfaceRecoveryTarget = null) {
    DeadlineUtc = deadlineUtc; Scope = scope;
    MaximumChargeGameTicks = maximumChargeGameTicks;
    MaximumChargeWallSeconds = maximumChargeWallSeconds;
    AdditionalVoyagerGameTicks = additionalVoyagerGameTicks;
    // The target goes through VoyagerSurfaceRecoveryPolicy.CopyTarget both when it is stored here
    // and on every read of SurfaceRecoveryTarget.
    _surfaceRecoveryTarget =
      VoyagerSurfaceRecoveryPolicy.CopyTarget(surfaceRecoveryTarget);
  }
  public System.DateTimeOffset DeadlineUtc { get; }
  public string Scope { get; }
  public long MaximumChargeGameTicks { get; }
  public double MaximumChargeWallSeconds { get; }
  public long AdditionalVoyagerGameTicks { get; }
  public Norretro.Contracts.Factory.Vector3Snapshot SurfaceRecoveryTarget
    => VoyagerSurfaceRecoveryPolicy.CopyTarget(_surfaceRecoveryTarget);
  /// <summary>
  /// These checks mirror the constructor defaults: a null target and zero additional ticks both
  /// report false.
  /// </summary>
  public bool ShouldSerializeSurfaceRecoveryTarget() =>
    _surfaceRecoveryTarget != null;
  public bool ShouldSerializeAdditionalVoyagerGameTicks() =>
    AdditionalVoyagerGameTicks != 0;
}
