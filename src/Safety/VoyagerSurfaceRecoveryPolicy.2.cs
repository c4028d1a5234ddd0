/*
 * Guards a surface recovery toward one target by checking the request fields up front and then
 * admitting paired universe and physics tick observations within fixed tick, wall-clock and
 * distance caps. A request is checked with ValidateRequest, and its echoed plan is compared with
 * HasMatchingEcho. A policy instance is then created at the source tick and fed ObserveUniverse
 * for tick N, then ObservePhysics for the same N, with N starting at the source tick plus one. The
 * first rejection is latched in Failure and returned by every later call. Completion also latches,
 * so one instance serves one attempt.
 */
using System;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Bounded authority window between native151 universe ticks and native501
    /// physics ticks for a surface recovery toward one explicit target. No
    /// Universe/Avatar/Movement write is authored here.
    /// </summary>
    public sealed class VoyagerSurfaceRecoveryPolicy
    {
        /// <summary>
        /// Caps physics work: ObservePhysics rejects a tick once it is 600 past SourceGameTick, so
        /// with a source of 100 the last tick it accepts is 699.
        /// </summary>
        public const int MaximumWorkGameTicks = 600;
        public const double MaximumWallSeconds = 20.0;
        public const double MaximumInitialBindingWallSeconds = 2.0;
        public const double MaximumTargetDistanceMeters = 16.0;
        public const double MaximumDisplacementMeters = 24.0;
        public const double MaximumArrivalDistanceMeters = 3.5;
        public long SourceGameTick { get; }
        public DateTimeOffset StartedUtc { get; }
        public long LastPhysicsTick { get; private set; }
        public long? LastUniverseTick { get; private set; }
        public bool Completed { get; private set; }
        public string Failure { get; private set; }
        private DateTimeOffset _lastUtc;

        /// <summary>
        /// Returns null both when no target is given and when every check passes. Known rejects
        /// NaN, infinities and negatives. The last term needs the target at least 1 from the
        /// origin: (0.5, 0.5, 0.5) squares to 0.75 and is refused.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r) {
            Vector3Snapshot p = r.SurfaceRecoveryTarget;
            if (p == null) return null;
            if (r.RecoveryMode != "authorize_remote_primary_recovery" ||
                r.AdditionalVoyagerGameTicks < 0 ||
                r.AdditionalVoyagerGameTicks > 5184000L ||
                r.MaximumChargeGameTicks < MaximumWorkGameTicks || !Known(r.MaximumChargeWallSeconds) ||
                r.MaximumChargeWallSeconds < MaximumWallSeconds || !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) ||
                p.X*(double)p.X+(double)p.Y*(double)p.Y+(double)p.Z*(double)p.Z < 1.0) {
                return "Surface recovery requires explicit finite current-world authorization, one finite target and charge caps at least600 ticks/20 seconds; no default fallback or replay.";
            }
            return null;
        }
        public static Vector3Snapshot CopyTarget(Vector3Snapshot p) => p == null ? null : new Vector3Snapshot{X=p.X,Y=p.Y,Z=p.Z};

        /// <summary>
        /// With no target, the plan must also carry no target and zero caps. Otherwise the request
        /// must still validate, the components must compare equal and the caps must equal this
        /// class's constants. The plan must also require user confirmation with a non-empty digest.
        /// </summary>
        public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p) {
            if (p == null) return false;
            Vector3Snapshot a=r.SurfaceRecoveryTarget,b=p.SurfaceRecoveryTarget;
            if (a==null) return b==null && p.SurfaceRecoveryMaximumWorkGameTicks==0 && p.SurfaceRecoveryMaximumWallSeconds==0.0;
            return ValidateRequest(r)==null && b!=null && a.X==b.X && a.Y==b.Y && a.Z==b.Z && p.RecoveryMode==r.RecoveryMode &&
                p.RemotePrimaryRecoveryAuthorizationUsed && p.CompletedSavedLandingAdmissionUsed &&
                p.SurfaceRecoveryMaximumWorkGameTicks==MaximumWorkGameTicks && p.SurfaceRecoveryMaximumWallSeconds==MaximumWallSeconds &&
                p.AdditionalVoyagerGameTicks==r.AdditionalVoyagerGameTicks && p.UserConfirmationRequired && !string.IsNullOrEmpty(p.ConfirmationDigest);
        }

        /// <summary>
        /// Physics tick and last wall time start at the source values, so the first universe tick
        /// expected is sourceGameTick + 1.
        /// </summary>
        public VoyagerSurfaceRecoveryPolicy(long sourceGameTick, DateTimeOffset startedUtc) {
            if (sourceGameTick<0 || startedUtc==default) throw new ArgumentOutOfRangeException(nameof(sourceGameTick));
            SourceGameTick=LastPhysicsTick=sourceGameTick; _lastUtc=StartedUtc=startedUtc;
        }

        /// <summary>
        /// Returns null on acceptance, or else the latched code. The universe tick must be exactly
        /// one past the last physics tick and beyond any earlier universe tick: after physics tick
        /// 101, only 102 passes, and a repeated 102 fails. long.MaxValue is refused so that +1
        /// cannot overflow.
        /// </summary>
        public string ObserveUniverse(long tick, DateTimeOffset now, bool exactBinding) {
            if (Failure!=null) return Failure; if (Completed) return Reject("surface_recovery_already_completed");
            if (!exactBinding || !ClockOpen(now) || !InitialBindingOpen(now) || LastPhysicsTick==long.MaxValue ||
                tick!=LastPhysicsTick+1L || (LastUniverseTick.HasValue && tick<=LastUniverseTick.Value)) {
                return Reject("surface_recovery_native151_binding_or_clock_unproved");
            }
            LastUniverseTick=tick; _lastUtc=now; return null;
        }

        public VoyagerSurfaceRecoveryStep ObservePhysics(VoyagerSurfaceRecoveryFacts f) {
            if (Failure!=null) return VoyagerSurfaceRecoveryStep.Rejected; if (Completed) { Reject("surface_recovery_already_completed"); return VoyagerSurfaceRecoveryStep.Rejected;}
            // Checks run in a fixed order and only the first failure names the rejection. Each
            // physics tick must follow a universe tick with the same number. The blocker
            // remote_idle_ground_contact_unproved passes here but still prevents completion below.
            string rejection = f==null ? "surface_recovery_facts_missing" :
                (!f.ExactSourceWorldAndScene || !f.NativeModesCostsAndOrderProved ? "surface_recovery_native_binding_unproved" :
                 f.NativeModeBlocker!=null && f.NativeModeBlocker!="remote_idle_ground_contact_unproved" ? "surface_recovery_native_mode_unproved" :
                 !f.CurrentTerrainSupportProved || !f.DryLandingPatchProved ? "surface_recovery_surface_unproved" :
                 !ClockOpen(f.NowUtc) || !InitialBindingOpen(f.NowUtc) ? "surface_recovery_wall_exhausted" :
                 LastPhysicsTick==long.MaxValue ||
                    f.GameTick!=LastPhysicsTick+1L || LastUniverseTick!=f.GameTick ? "surface_recovery_native151_501_sequence_unproved" :
                 (decimal)f.GameTick-(decimal)SourceGameTick>=MaximumWorkGameTicks ? "surface_recovery_work_exhausted" :
                 !Known(f.DistanceFromSourceMeters) || f.DistanceFromSourceMeters>MaximumDisplacementMeters || !Known(f.DistanceToTargetMeters) ?
                    "surface_recovery_displacement_unproved" : !OriginalReserveAllows(f) ? "surface_recovery_original_reserve_unproved" : null);
            if (rejection!=null) { Reject(rejection); return VoyagerSurfaceRecoveryStep.Rejected; }
            LastPhysicsTick=f.GameTick; _lastUtc=f.NowUtc;
            // Success needs no blocker, a strict grounded walk with zero tail, no original order
            // and the target within 3.5 meters; otherwise the caller keeps stepping.
            if (f.NativeModeBlocker==null && f.StrictGroundedWalkWithZeroTail && f.OriginalOrderAbsent && f.DistanceToTargetMeters<=MaximumArrivalDistanceMeters) { Completed=true; return VoyagerSurfaceRecoveryStep.Complete; }
            return VoyagerSurfaceRecoveryStep.Continue;
        }
        private bool ClockOpen(DateTimeOffset now) => now!=default && now>=_lastUtc && now>=StartedUtc && (now-StartedUtc).TotalSeconds<MaximumWallSeconds;
        /// <summary>
        /// While no physics tick has been accepted, LastPhysicsTick still equals SourceGameTick,
        /// and observations must arrive within two seconds of the start. After that, only the
        /// twenty-second limit applies.
        /// </summary>
        private bool InitialBindingOpen(DateTimeOffset now) => LastPhysicsTick!=SourceGameTick ||
            (now-StartedUtc).TotalSeconds<MaximumInitialBindingWallSeconds;

        /// <summary>
        /// The original journey may spend no more than its original tick budget
        /// reduced by work already consumed, its terminal tail and its return
        /// reserve, while its loaded energy still covers the locked return floor
        /// plus the stop reserve.
        /// </summary>
        public static bool OriginalReserveAllows(VoyagerSurfaceRecoveryFacts f) {
            // Any missing, out-of-range or mismatched fact returns false. The journey deadline
            // must leave more than the reserve in seconds (ticks / 60), plus the stop patience,
            // plus 1/60: a 3600-tick reserve with 2 seconds of patience needs over about 62.02
            // seconds.
            VoyagerLocalActionBudgetFacts j=f.OriginalJourney; double stop,required;
            if (j==null || !j.ExactRemoteBinding || j.NativePlayerIdle || j.CurrentGameTick!=f.GameTick ||
                j.LastLandedGameTick==null || j.LastLandedGameTick<0 || j.CurrentGameTick<j.LastLandedGameTick ||
                j.SpentGameTicks<0 || j.MaximumGameTicks<1 ||
                j.ReturnReserveGameTicks<3600L ||
                j.ReturnReserveGameTicks>108000L ||
                j.WorkGameTicks!=1L ||
                j.TailGameTicks!=13L ||
                j.OriginalExtraWarperReserve<0 || j.OriginalExtraWarperReserve>100 ||
                j.NativeWarperCount==null || j.NativeWarperCount<1+j.OriginalExtraWarperReserve || j.NowUtc!=f.NowUtc ||
                !Known(f.StopWallPatienceSeconds) || f.StopWallPatienceSeconds<1.0 ||
                f.StopWallPatienceSeconds>5.0 ||
                (j.JourneyDeadlineUtc-f.NowUtc).TotalSeconds <= j.ReturnReserveGameTicks/60.0+f.StopWallPatienceSeconds+1.0/60.0 ||
                !Known(f.CoreEnergyJoules) || !Known(f.PerNativeTickEnergyJoules) ||
                !Known(stop=f.PerNativeTickEnergyJoules.Value*14.0) ||
                !Known(j.AvailableLoadedEnergyJoules) || !Known(j.LockedReturnFloorJoules) || !Known(required=j.LockedReturnFloorJoules.Value+stop)) return false;
            // Decimal avoids overflow. For spent 1000, current 5000, last landed 4800 and reserve
            // 3600, the total is 1000 + 5000 - 4800 + 1 + 13 + 3600 = 4814, which must not exceed
            // MaximumGameTicks.
            decimal spent=(decimal)j.SpentGameTicks+j.CurrentGameTick, used=spent-j.LastLandedGameTick.Value+1m+13m+j.ReturnReserveGameTicks;
            return used<=j.MaximumGameTicks && f.CoreEnergyJoules.Value>0.0 && f.CoreEnergyJoules.Value>=stop &&
                j.AvailableLoadedEnergyJoules.Value>=required;
        }
        /// <summary>
        /// Keeps only the first code, so later calls report the original reason.
        /// </summary>
        private string Reject(string code) { if (Failure==null) Failure=code; return Failure; }
        private static bool Known(double v){return Finite(v) && v>=0.0;} private static bool Known(double? v)=>v!=null && Known(v.Value); private static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v);
    }
}
