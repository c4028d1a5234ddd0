/*
 * Computes and checks the wall-clock deadline for an outbound journey. The deadline is either an
 * explicit 600 to 86,400 seconds or a default derived from the tick budget.
 */
using System;

namespace Norretro.Bridge.Core.Safety {
    public static class VoyagerWallWindowPolicy {
        public const int MinimumExplicitSeconds = 600;
        public const int MaximumExplicitSeconds = 86400;
        public static bool ValidExplicit(int? seconds) => seconds == null || (seconds >= MinimumExplicitSeconds && seconds <= MaximumExplicitSeconds);
        public static DateTimeOffset OutboundDeadline(DateTimeOffset issued, long maximumGameTicks, int? explicitSeconds) {
            if (issued == default || maximumGameTicks < 7200L || maximumGameTicks > 108000L || !ValidExplicit(explicitSeconds)) throw new ArgumentOutOfRangeException(nameof(explicitSeconds));
            // Default is ticks / 60 × 2 + 120 seconds: 7200 ticks gives 360 seconds, and 108000
            // gives 3720.
            return issued.AddSeconds(explicitSeconds ?? (maximumGameTicks/60.0*2.0+120.0));
        }
        public static bool ValidRecord(DateTimeOffset issued, DateTimeOffset deadline, int? explicitSeconds) {
            if (issued == default || deadline <= issued) return false;
            // Explicit records must match exactly; otherwise any deadline within two hours is
            // accepted.
            return explicitSeconds.HasValue ? ValidExplicit(explicitSeconds) && deadline == issued.AddSeconds(explicitSeconds.Value) : deadline-issued<=TimeSpan.FromHours(2);
        }
    }
}
