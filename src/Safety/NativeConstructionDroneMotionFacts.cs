/*
 * Holds one drone's pre-step state for the single-precision step predictor and recycle check.
 * Stage picks the motion branch, and Position alone is double precision.
 */
using Norretro.Contracts.Celestial;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Safety;

/// <summary>Exact pre-step DysonSphere.GameTick fields used by copied ordinary drone motion.</summary>
public sealed class NativeConstructionDroneMotionFacts
{
    public int Stage { get; set; }
    public UniversalPositionSnapshot Position { get; set; } = new UniversalPositionSnapshot();
    public Vector3Snapshot Target { get; set; } = new Vector3Snapshot();
    public Vector3Snapshot Initial { get; set; } = new Vector3Snapshot();
    public Vector3Snapshot Eject { get; set; } = new Vector3Snapshot();
    /// <summary>
    /// Stage-1 progress; the predictor returns null when it is negative or above 1.
    /// </summary>
    public float Progress { get; set; }
    public float SpeedMetersPerSecond { get; set; }
}
