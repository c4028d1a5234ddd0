namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Result of a native planet-surface ray query for ground and water.
/// </summary>
public sealed class MovementSurfaceRayEvidence
{
    public bool GroundHit { get; set; }
    public double GroundDistance { get; set; }
    public double GroundAltitude { get; set; }
    /// <summary>
    /// Ground and water are reported independently, so a single query can set both hit flags.
    /// </summary>
    public bool WaterHit { get; set; }
    public double WaterDistance { get; set; }
}
