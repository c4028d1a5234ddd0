/*
 * Computes and checks the wall-clock windows for an outbound voyage. A valid explicit window runs
 * from 600 to 86400 s; otherwise the window is derived as twice the game-tick time plus 120 s.
 */
using System;
namespace Norretro.Bridge.Core.Safety
{
    public static class VoyagerWallWindowPolicy
    {
        public const int MinimumExplicitSeconds=600, MaximumExplicitSeconds=86400;
        public static bool ValidExplicit(int? s)=>!s.HasValue||(s.Value>=MinimumExplicitSeconds&&s.Value<=MaximumExplicitSeconds);
        /// <summary>
        /// An explicit value wins, and with no surface work the result is null. Example: 7200
        /// flight and 36000 surface ticks give 43200/60 × 2 + 120 = 1560 s, which is then kept
        /// within 600 to 86400.
        /// </summary>
        public static int? EffectiveOutboundSeconds(long flightTicks,long surfaceWorkTicks,int? explicitSeconds)
        { if(flightTicks<7200||flightTicks>108000||surfaceWorkTicks<0||surfaceWorkTicks>5184000||!ValidExplicit(explicitSeconds)) throw new ArgumentOutOfRangeException(nameof(surfaceWorkTicks)); if(explicitSeconds.HasValue||surfaceWorkTicks==0) return explicitSeconds; var value=Math.Ceiling((flightTicks+(double)surfaceWorkTicks)/60d*2+120); return (int)Math.Min(MaximumExplicitSeconds,Math.Max(MinimumExplicitSeconds,value)); }
        public static DateTimeOffset OutboundDeadline(DateTimeOffset issued,long maximumGameTicks,int? explicitSeconds)
        { if(issued==default(DateTimeOffset)||maximumGameTicks<7200||maximumGameTicks>108000||!ValidExplicit(explicitSeconds)) throw new ArgumentOutOfRangeException(nameof(explicitSeconds)); return issued.AddSeconds(explicitSeconds??maximumGameTicks/60.0*2+120); }
        /// <summary>
        /// An explicit window must match the deadline exactly; a derived one only has to be at most
        /// 2 hours.
        /// </summary>
        public static bool ValidRecord(DateTimeOffset issued,DateTimeOffset deadline,int? explicitSeconds)
            => issued!=default(DateTimeOffset) && deadline>issued
                && (explicitSeconds.HasValue ? ValidExplicit(explicitSeconds)
                && deadline==issued.AddSeconds(explicitSeconds.Value)
                : deadline-issued<=TimeSpan.FromHours(2));
    }
}
