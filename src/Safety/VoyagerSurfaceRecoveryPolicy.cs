/*
 * Validates a surface-recovery request and its echoed plan, then gates a short recovery run tick
 * by tick. The instance starts at a source game tick. Each following tick needs ObserveUniverse
 * first and then ObservePhysics with matching facts. Both calls share the last accepted physics
 * tick, the last universe tick and the last wall time, which enforce a strict +1 sequence and a
 * clock that never moves backward. The first failure is latched in Failure. Completion is one-way,
 * and any observation after it is rejected.
 */
using Norretro.Contracts.Factory;
using Norretro.Contracts.Sessions;
using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// StopWallPatienceSeconds defaults to 1, which is the lowest value the reserve check accepts.
    /// </summary>
    public sealed class VoyagerSurfaceRecoveryFacts { public long GameTick { get; set; } public DateTimeOffset NowUtc { get; set; } public bool ExactSourceWorldAndScene { get; set; } public bool NativeModesCostsAndOrderProved { get; set; } public string NativeModeBlocker { get; set; } public bool CurrentTerrainSupportProved { get; set; } public bool NativeUnlandedMotionProved { get; set; } public bool DryLandingPatchProved { get; set; } public bool StrictGroundedWalkWithZeroTail { get; set; } public bool OriginalOrderAbsent { get; set; } public double DistanceFromSourceMeters { get; set; } public double DistanceToTargetMeters { get; set; } public VoyagerLocalActionBudgetFacts OriginalJourney { get; set; } public double? CoreEnergyJoules { get; set; } public double? PerNativeTickEnergyJoules { get; set; } public double StopWallPatienceSeconds { get; set; } = 1; }
    public sealed class VoyagerSurfaceRecoveryPolicy
    {
        public const int MaximumWorkGameTicks = 600;
        public const double MaximumWallSeconds = 20;
        public const double MaximumInitialBindingWallSeconds = 2;
        private DateTimeOffset _lastUtc;
        /// <summary>
        /// Needs remote-primary authorization and exactly one source: a completed saved landing or
        /// a successful outbound surface, but not both and not neither.
        /// </summary>
        public static bool HasExactSavedSource(bool remotePrimary, bool completedSavedLanding, bool successfulOutboundSurface) { return remotePrimary && completedSavedLanding == !successfulOutboundSurface; }
        public long SourceGameTick { get; } public DateTimeOffset StartedUtc { get; } public long LastPhysicsTick { get; private set; } public long? LastUniverseTick { get; private set; } public bool Completed { get; private set; } public string Failure { get; private set; }
        /// <summary>
        /// Returns null when valid and a message otherwise. Without a target, only an absent
        /// expected tick is valid. With a target, the squared length is computed in double and must
        /// be at least 1, so a target at or near the origin fails.
        /// </summary>
        public static string ValidateRequest(PrepareOwnedWorldResumeRequest r) { var t = r.SurfaceRecoveryTarget; if (t == null) return r.SurfaceRecoveryExpectedSourceGameTick == null ? null : "An expected surface-source tick requires an explicit surface target."; return r.RecoveryMode == "authorize_remote_primary_recovery" && r.AdditionalVoyagerGameTicks >= 0 && r.AdditionalVoyagerGameTicks <= 5184000 && r.MaximumChargeGameTicks >= MaximumWorkGameTicks && Known(r.MaximumChargeWallSeconds) && r.MaximumChargeWallSeconds >= MaximumWallSeconds && (r.SurfaceRecoveryExpectedSourceGameTick == null || r.SurfaceRecoveryExpectedSourceGameTick >= 0) && Finite(t.X) && Finite(t.Y) && Finite(t.Z) && ((double)t.X * t.X + (double)t.Y * t.Y + (double)t.Z * t.Z) >= 1d ? null : "Surface recovery requires explicit finite current-world authorization, one finite target and charge caps at least600 ticks/20 seconds; no default fallback or replay."; }
        public static Vector3Snapshot CopyTarget(Vector3Snapshot p) => p==null?null:new Vector3Snapshot{X=p.X,Y=p.Y,Z=p.Z};
        /// <summary>
        /// Without a requested target, the plan must echo no target and zero caps. With one, the
        /// plan must match the request exactly and carry this class's fixed caps. When the
        /// outbound-surface source was used, the plan must also have an expected tick, no accepted
        /// loss and zero discarded ticks.
        /// </summary>
        public static bool HasMatchingEcho(PrepareOwnedWorldResumeRequest r, PreparedOwnedWorldResumePlan p) { if(p==null) return false; var a=r.SurfaceRecoveryTarget; var b=p.SurfaceRecoveryTarget; if(a==null) return b==null && !p.SuccessfulOutboundSurfaceSourceUsed && p.SurfaceRecoveryExpectedSourceGameTick==null && p.SurfaceRecoveryMaximumWorkGameTicks==0 && p.SurfaceRecoveryMaximumWallSeconds==0; return ValidateRequest(r)==null && b!=null && a.X==b.X && a.Y==b.Y && a.Z==b.Z && p.RecoveryMode==r.RecoveryMode && HasExactSavedSource(p.RemotePrimaryRecoveryAuthorizationUsed,p.CompletedSavedLandingAdmissionUsed,p.SuccessfulOutboundSurfaceSourceUsed) && p.SurfaceRecoveryExpectedSourceGameTick==r.SurfaceRecoveryExpectedSourceGameTick && (!r.SurfaceRecoveryExpectedSourceGameTick.HasValue || p.CandidateGameTick==r.SurfaceRecoveryExpectedSourceGameTick) && (!p.SuccessfulOutboundSurfaceSourceUsed || (!r.AcceptUnstoredProgressLoss && p.DiscardedUnstoredProgressGameTicks==0 && r.SurfaceRecoveryExpectedSourceGameTick.HasValue)) && p.SurfaceRecoveryMaximumWorkGameTicks==MaximumWorkGameTicks && p.SurfaceRecoveryMaximumWallSeconds==MaximumWallSeconds && p.AdditionalVoyagerGameTicks==r.AdditionalVoyagerGameTicks && p.UserConfirmationRequired && !string.IsNullOrEmpty(p.ConfirmationDigest); }
        /// <summary>
        /// LastPhysicsTick starts at the source tick, so the first tick ObserveUniverse can accept
        /// is source + 1.
        /// </summary>
        public VoyagerSurfaceRecoveryPolicy(long sourceGameTick, DateTimeOffset startedUtc) { if(sourceGameTick<0||startedUtc==default(DateTimeOffset)) throw new ArgumentOutOfRangeException(nameof(sourceGameTick)); SourceGameTick=LastPhysicsTick=sourceGameTick; _lastUtc=StartedUtc=startedUtc; }
        /// <summary>
        /// Returns null on success, otherwise the latched failure code. The tick must be exactly
        /// LastPhysicsTick + 1, so two universe ticks cannot pass without a physics step in
        /// between.
        /// </summary>
        public string ObserveUniverse(long tick, DateTimeOffset now, bool exactBinding) { if(Failure!=null) return Failure; if(Completed) return Reject("surface_recovery_already_completed"); if(!exactBinding || !ClockOpen(now) || !InitialBindingOpen(now) || LastPhysicsTick==long.MaxValue || tick!=LastPhysicsTick+1 || (LastUniverseTick.HasValue && tick<=LastUniverseTick.Value)) return Reject("surface_recovery_native151_binding_or_clock_unproved"); LastUniverseTick=tick; _lastUtc=now; return null; }
        /// <summary>
        /// The checks run in a fixed order, and the first that fails decides the code.
        /// LastUniverseTick must equal this tick, so ObserveUniverse for the same tick has to come
        /// first. Example: source tick 1000, so tick 1599 can still continue and tick 1600 (600
        /// elapsed) fails as work exhausted. The idle ground-contact blocker is tolerated for
        /// Continue but prevents Complete.
        /// </summary>
        public VoyagerSurfaceRecoveryStep ObservePhysics(VoyagerSurfaceRecoveryFacts f) { if(Failure!=null) return VoyagerSurfaceRecoveryStep.Rejected; if(Completed) { Reject("surface_recovery_already_completed"); return VoyagerSurfaceRecoveryStep.Rejected; } var r=f==null?"surface_recovery_facts_missing": (!f.ExactSourceWorldAndScene||!f.NativeModesCostsAndOrderProved)?"surface_recovery_native_binding_unproved": (f.NativeModeBlocker!=null&&f.NativeModeBlocker!="remote_idle_ground_contact_unproved")?"surface_recovery_native_mode_unproved": (!f.CurrentTerrainSupportProved&&!f.NativeUnlandedMotionProved)?"surface_recovery_surface_unproved": (!ClockOpen(f.NowUtc)||!InitialBindingOpen(f.NowUtc))?"surface_recovery_wall_exhausted": (LastPhysicsTick==long.MaxValue||f.GameTick!=LastPhysicsTick+1||LastUniverseTick!=f.GameTick)?"surface_recovery_native151_501_sequence_unproved": ((decimal)f.GameTick-SourceGameTick>=MaximumWorkGameTicks)?"surface_recovery_work_exhausted": (!Known(f.DistanceFromSourceMeters)||!Known(f.DistanceToTargetMeters))?"surface_recovery_displacement_unproved": !OriginalReserveAllows(f)?"surface_recovery_original_reserve_unproved":null; if(r!=null) {Reject(r);return VoyagerSurfaceRecoveryStep.Rejected;} LastPhysicsTick=f.GameTick; _lastUtc=f.NowUtc; if(f.NativeModeBlocker==null && f.CurrentTerrainSupportProved && f.StrictGroundedWalkWithZeroTail && f.OriginalOrderAbsent) {Completed=true;return VoyagerSurfaceRecoveryStep.Complete;} return VoyagerSurfaceRecoveryStep.Continue; }
        /// <summary>
        /// The whole run has less than 20 s from StartedUtc. Until the first physics tick is
        /// accepted, LastPhysicsTick still equals the source tick and the tighter 2 s binding limit
        /// applies.
        /// </summary>
        private bool ClockOpen(DateTimeOffset now)=>now!=default(DateTimeOffset)&&now>=_lastUtc&&now>=StartedUtc&&(now-StartedUtc).TotalSeconds<MaximumWallSeconds; private bool InitialBindingOpen(DateTimeOffset now)=>LastPhysicsTick!=SourceGameTick || (now-StartedUtc).TotalSeconds<MaximumInitialBindingWallSeconds;
        /// <summary>
        /// Uses the original journey's deadline. A missing journey gives the default time, but
        /// ReserveAllows then returns false anyway.
        /// </summary>
        public static bool OriginalReserveAllows(VoyagerSurfaceRecoveryFacts f) => ReserveAllows(f, f.OriginalJourney?.JourneyDeadlineUtc??default(DateTimeOffset));
        internal static bool ProspectiveWindowReserveAllows(VoyagerSurfaceRecoveryFacts f,DateTimeOffset proposedDeadlineUtc)=>ReserveAllows(f,proposedDeadlineUtc);
        /// <summary>
        /// The remaining time must exceed the return reserve plus patience plus one tick. Example:
        /// 3600 reserve ticks (60 s) and 1 s patience need more than about 61.017 s. Spend adds the
        /// ticks already spent, the ticks since landing, 1 work tick, 13 tail ticks and the
        /// reserve. Energy covers 14 ticks (1 work + 13 tail). Loaded energy must also cover the
        /// locked return floor plus that cost.
        /// </summary>
        private static bool ReserveAllows(VoyagerSurfaceRecoveryFacts f,DateTimeOffset deadlineUtc) { var j=f.OriginalJourney; if(j==null || !j.ExactRemoteBinding || j.NativePlayerIdle || j.CurrentGameTick!=f.GameTick || j.LastLandedGameTick==null || j.LastLandedGameTick<0 || j.CurrentGameTick<j.LastLandedGameTick || j.SpentGameTicks<0 || j.MaximumGameTicks<1 || j.ReturnReserveGameTicks<3600 || j.ReturnReserveGameTicks>108000 || j.WorkGameTicks!=1 || j.TailGameTicks!=13 || j.OriginalExtraWarperReserve<0 || j.OriginalExtraWarperReserve>100 || j.NativeWarperCount==null || j.NativeWarperCount<1+j.OriginalExtraWarperReserve || j.NowUtc!=f.NowUtc || !Known(f.StopWallPatienceSeconds) || f.StopWallPatienceSeconds<1 || f.StopWallPatienceSeconds>5 || (deadlineUtc-f.NowUtc).TotalSeconds<=j.ReturnReserveGameTicks/60.0+f.StopWallPatienceSeconds+1/60.0 || !Known(f.CoreEnergyJoules) || !Known(f.PerNativeTickEnergyJoules) || !Known(j.AvailableLoadedEnergyJoules) || !Known(j.LockedReturnFloorJoules)) return false; decimal spend=(decimal)j.SpentGameTicks+j.CurrentGameTick-j.LastLandedGameTick.Value+1+13+j.ReturnReserveGameTicks; double cost=f.PerNativeTickEnergyJoules.Value*14, floor=j.LockedReturnFloorJoules.Value+cost; return spend<=j.MaximumGameTicks && Known(cost) && Known(floor) && f.CoreEnergyJoules>0 && f.CoreEnergyJoules.Value>=cost && j.AvailableLoadedEnergyJoules.Value>=floor; }
        /// <summary>
        /// Failure ?? code keeps the first code. Known accepts only finite, non-negative values,
        /// and a null nullable counts as unknown.
        /// </summary>
        private string Reject(string code){return Failure=Failure??code;} private static bool Known(double v)=>Finite(v)&&v>=0; private static bool Known(double? v)=>v.HasValue&&Known(v.Value); private static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v);
    }
}
