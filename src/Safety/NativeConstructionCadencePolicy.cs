using System;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Wall-clock budget for exact Build Tick construction: one second for the await plus each native
/// tick at no less than 1/60 s. Tick counts outside 1..7200 or an invalid fixed delta give no budget.
/// </summary>
public static class NativeConstructionCadencePolicy
{
    public static double? WallBudget(long ticks, double nativeFixedDeltaSeconds)
    {
        // Any tick count outside 1..7200, or a fixed delta that is zero, negative, non-finite or
        // above 0.25 s, yields no budget.
        if (ticks < 1 || ticks > 7200 || double.IsNaN(nativeFixedDeltaSeconds)
            || double.IsInfinity(nativeFixedDeltaSeconds)
            || !(nativeFixedDeltaSeconds > 0.0) || nativeFixedDeltaSeconds > 0.25)
        {
            return null;
        }
        var minimum = 1.0 / 60.0;
        // A delta below 1/60 s is raised to 1/60 s. Example: 120 ticks at 0.02 s give 1 +
        // Ceiling(2.4) = 4 s.
        return 1.0 + Math.Ceiling(ticks * Math.Max(minimum, nativeFixedDeltaSeconds));
    }
}
