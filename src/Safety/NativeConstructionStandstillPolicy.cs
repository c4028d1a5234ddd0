namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Standstill admission: the player must rest on owned surface support with a bounded relative
/// height and surface normal, and the pose must stay stable over several fresh frames.
/// </summary>
public static class NativeConstructionStandstillPolicy
{
    /// <summary>
    /// Height may be up to 0.21 m below support but only 0.04 m above it. The normal may slightly
    /// exceed 1.
    /// </summary>
    public static bool SupportProved(
        bool own, double? height, double? normal) =>
        own && height.HasValue
        && height.Value >= -0.21 && height.Value <= 0.04
        && normal.HasValue && normal.Value >= 0.5 && normal.Value <= 1.001;

    /// <summary>
    /// Needs at least four consecutive frames, a sample age of 0 or 1, and at most 1 mm of
    /// displacement.
    /// </summary>
    public static bool StableProved(int consecutiveFrames, long age, double displacement) =>
        consecutiveFrames >= 4 && age >= 0 && age <= 1 && !double.IsNaN(displacement)
        && !double.IsInfinity(displacement) && displacement >= 0.0 && displacement <= 0.001;
}
