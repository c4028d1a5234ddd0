/*
 * Defines an operator-confirmed recovery window for continuing a finite voyager task, and the
 * checks that gate resuming or charging inside it. A proposal carries the deadline, scope, charge
 * caps, extra tick allowance and an optional surface target. An authorization binds a proposal to
 * a resume action, a fingerprint and a confirmation time. ProposalBlocker validates a proposal,
 * ChargeBudgetBlocker validates sampled journey facts, and ChargeBlocker validates energy and tick
 * arithmetic, each returning null or one blocker code. Conversions divide ticks by 60 to get
 * seconds. ConservedSpent picks which spent-tick count carries over after a recovery.
 */
using System;
using System.Linq;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety {
 public sealed class VoyagerRecoveryWindowProposal{
  /// <summary>
  /// The surface target is copied through the recovery policy on the way in, so later changes to
  /// the caller's snapshot object do not reach the stored proposal.
  /// </summary>
  public VoyagerRecoveryWindowProposal(DateTimeOffset deadlineUtc,string scope,long maximumChargeGameTicks,double maximumChargeWallSeconds,long additionalVoyagerGameTicks=0,Vector3Snapshot surfaceRecoveryTarget=null){DeadlineUtc=deadlineUtc;Scope=scope;MaximumChargeGameTicks=maximumChargeGameTicks;MaximumChargeWallSeconds=maximumChargeWallSeconds;AdditionalVoyagerGameTicks=additionalVoyagerGameTicks;_surfaceRecoveryTarget=VoyagerSurfaceRecoveryPolicy.CopyTarget(surfaceRecoveryTarget);}
  public DateTimeOffset DeadlineUtc{get;}
  public string Scope{get;}
  public long MaximumChargeGameTicks{get;}
  public double MaximumChargeWallSeconds{get;}
  public long AdditionalVoyagerGameTicks{get;}
  readonly Vector3Snapshot _surfaceRecoveryTarget;
  /// <summary>
  /// Each read returns a fresh copy of the stored target, so callers cannot change the proposal
  /// through the property.
  /// </summary>
  public Vector3Snapshot SurfaceRecoveryTarget=>VoyagerSurfaceRecoveryPolicy.CopyTarget(_surfaceRecoveryTarget);
  /// <summary>
  /// The object cast forces a reference comparison with null, even if the snapshot type overloads
  /// its equality operator.
  /// </summary>
  public bool ShouldSerializeSurfaceRecoveryTarget()=>(object)_surfaceRecoveryTarget!=null;
  public bool ShouldSerializeAdditionalVoyagerGameTicks()=>AdditionalVoyagerGameTicks!=0;
  public const string TaskScope="continue_original_finite_task";
 }
 public sealed class VoyagerRecoveryAuthorization{
  public VoyagerRecoveryAuthorization(string resumeActionId,string evidenceFingerprint,string confirmationDigest,DateTimeOffset confirmedAtUtc,VoyagerRecoveryWindowProposal proposal,string priorConsumedResumeTokenHash=null,DateTimeOffset? inheritedWindowConfirmedAtUtc=null){ResumeActionId=resumeActionId;EvidenceFingerprint=evidenceFingerprint;ConfirmationDigest=confirmationDigest;ConfirmedAtUtc=confirmedAtUtc;Proposal=proposal;PriorConsumedResumeTokenHash=priorConsumedResumeTokenHash;InheritedWindowConfirmedAtUtc=inheritedWindowConfirmedAtUtc;}
  public string ResumeActionId{get;}
  public string EvidenceFingerprint{get;}
  public string ConfirmationDigest{get;}
  public DateTimeOffset ConfirmedAtUtc{get;}
  public VoyagerRecoveryWindowProposal Proposal{get;}
  public string PriorConsumedResumeTokenHash{get;}
  public DateTimeOffset? InheritedWindowConfirmedAtUtc{get;}
  /// <summary>
  /// An inherited confirmation time takes precedence, so a renewed authorization keeps the original
  /// window origin instead of starting a new 24 hour window.
  /// </summary>
  public DateTimeOffset WindowOriginUtc()=>InheritedWindowConfirmedAtUtc??ConfirmedAtUtc;
  public bool ShouldSerializePriorConsumedResumeTokenHash()=>PriorConsumedResumeTokenHash!=null;
  public bool ShouldSerializeInheritedWindowConfirmedAtUtc()=>InheritedWindowConfirmedAtUtc.HasValue;
 }
 public static class VoyagerRecoveryWindowPolicy{
  public static readonly TimeSpan MaximumConfirmedWindow=TimeSpan.FromHours(24);
  public const string ChargingPending="remote_resume_charging_pending";
  /// <summary>
  /// At 60 ticks per second this equals 86,400 seconds, the same 24 hours as
  /// MaximumConfirmedWindow.
  /// </summary>
  public const long MaximumAdditionalVoyagerGameTicks=5_184_000;
  /// <summary>
  /// Returns the original maximum plus the proposal's extra ticks, or null when the original is
  /// below 1, the extra is out of range, or the sum would overflow. A null proposal adds 0.
  /// Example: original 216000 with 3600 extra gives 219600.
  /// </summary>
  public static long? EffectiveMaximumGameTicks(long originalMaximum,VoyagerRecoveryWindowProposal proposal){
   long additional=proposal?.AdditionalVoyagerGameTicks??0;
   return originalMaximum<1||additional<0||additional>MaximumAdditionalVoyagerGameTicks||originalMaximum>long.MaxValue-additional?(long?)null:originalMaximum+additional;
  }
  public static string ChargeBudgetBlocker(VoyagerLocalActionBudgetFacts f,DateTimeOffset now,DateTimeOffset effectiveDeadline,NativeResumeDecisionEvidence evidence=null){
   // Null facts are rejected alone first, because every later tuple argument dereferences f. The
   // label picks either saved-anchor or landing check names, depending on which anchor the budget
   // policy used. Each anchor test also requires HasValue, so an unknown anchor fails. The sample
   // must be no more than 2 seconds old and not from the future. Its deadline must equal the
   // effective deadline exactly.
   if(!Req(evidence,("charge_journey_observed",f!=null)))return "remote_resume_charge_original_budget_unproved";long? anchor=VoyagerLocalActionBudgetPolicy.AccountingAnchorGameTick(f);string label=f.SavedLandingSourceBindingProved?"charge_saved_anchor":"charge_landing";if(!Req(evidence,("charge_journey_binding",f.ExactRemoteBinding),("charge_actual_idle",f.NativePlayerIdle),(label+"_known",anchor.HasValue),(label+"_nonnegative",anchor.GetValueOrDefault()>=0&&anchor.HasValue),((f.SavedLandingSourceBindingProved?"charge_after_saved_anchor":"charge_after_landing"),f.CurrentGameTick>=anchor.GetValueOrDefault()&&anchor.HasValue),("charge_spent_valid",f.SpentGameTicks>=0),("charge_maximum_valid",f.MaximumGameTicks>=1),("charge_return_minimum",f.ReturnReserveGameTicks>=3600),("charge_return_maximum",f.ReturnReserveGameTicks<=108000),("charge_current_work",f.WorkGameTicks==1),("charge_original_tail",f.TailGameTicks==13),("charge_extra_warpers_minimum",f.OriginalExtraWarperReserve>=0),("charge_extra_warpers_maximum",f.OriginalExtraWarperReserve<=100),("charge_sample_clock_known",f.NowUtc!=default(DateTimeOffset)),("charge_sample_not_future",now>=f.NowUtc),("charge_sample_fresh",now-f.NowUtc<=TimeSpan.FromSeconds(2)),("charge_deadline_bound",f.JourneyDeadlineUtc==effectiveDeadline),("charge_loaded_known",f.AvailableLoadedEnergyJoules.HasValue&&Finite(f.AvailableLoadedEnergyJoules.Value)),("charge_floor_known",f.LockedReturnFloorJoules.HasValue&&Finite(f.LockedReturnFloorJoules.Value)),("charge_work_power_known",f.WorkPowerUpperWatts.HasValue&&Finite(f.WorkPowerUpperWatts.Value)),("charge_tail_cost_known",Finite(f.TailAndNextTickEnergyJoules))))return "remote_resume_charge_original_budget_unproved";
   // The ship must keep one warper plus the original extra reserve. Example: a reserve of 2 needs
   // at least 3 observed warpers, and an unobserved count fails.
   if(!Req(evidence,("charge_warpers_observed",f.NativeWarperCount.HasValue),("charge_original_warpers_retained",f.NativeWarperCount.GetValueOrDefault()>=1+f.OriginalExtraWarperReserve&&f.NativeWarperCount.HasValue)))return "remote_resume_charge_original_warper_reserve_insufficient";return null;
  }
  /// <summary>
  /// The window must end after now but within 24 hours. It must also leave more than the return
  /// time plus 1 second plus one tick. Example: 3600 return ticks gives 60 + 1 + 1/60, so more than
  /// about 61.017 seconds. Charging is capped at 18000 ticks and 300 wall seconds. The original
  /// issue and deadline are only checked for being set and in order.
  /// </summary>
  public static string ProposalBlocker(VoyagerRecoveryWindowProposal p,DateTimeOffset now,DateTimeOffset originalIssued,DateTimeOffset originalDeadline,long returnTicks){
   return p==null||p.AdditionalVoyagerGameTicks<0||p.AdditionalVoyagerGameTicks>MaximumAdditionalVoyagerGameTicks||p.Scope!=VoyagerRecoveryWindowProposal.TaskScope||now==default(DateTimeOffset)||originalIssued==default(DateTimeOffset)||originalDeadline<=originalIssued||p.DeadlineUtc<=now||p.DeadlineUtc-now>MaximumConfirmedWindow||returnTicks<3600||(p.DeadlineUtc-now).TotalSeconds<=returnTicks/60d+1+1d/60||p.MaximumChargeGameTicks<1||p.MaximumChargeGameTicks>18000||!Finite(p.MaximumChargeWallSeconds)||p.MaximumChargeWallSeconds<=0||p.MaximumChargeWallSeconds>300?"remote_resume_recovery_window_invalid":null;
  }
  /// <summary>
  /// Checks run in three ordered groups, and the first failing group sets the code: goal and cost
  /// sanity, then funding for the current tick plus one failure tick, then the finite tick and wall
  /// budgets.
  /// </summary>
  public static string ChargeBlocker(double core,double capacity,double loaded,double floor,double perTick,double returnCoreMinimum,long spent,long elapsed,long maximum,long returnTicks,long chargedTicks,long chargeTickCap,double chargedWall,double chargeWallCap,DateTimeOffset now,DateTimeOffset deadline,NativeResumeDecisionEvidence evidence=null){
   // The 13-tick stop cost and the original return core minimum must each fit within capacity. The
   // tick reserve is summed in decimal, so huge inputs cannot overflow. Example: spent 1000,
   // elapsed 500 and return 3600 give 5102 with the 2 spare ticks, which must not exceed maximum.
   evidence?.Number("core_j",core);evidence?.Number("core_capacity_j",capacity);evidence?.Number("loaded_j",loaded);evidence?.Number("return_floor_j",floor);evidence?.Number("per_tick_j",perTick);evidence?.Number("original_return_core_min_j",returnCoreMinimum);evidence?.Number("spent_ticks",spent);evidence?.Number("elapsed_ticks",elapsed);evidence?.Number("maximum_ticks",maximum);evidence?.Number("return_ticks",returnTicks);evidence?.Number("charge_ticks_used",chargedTicks);evidence?.Number("charge_tick_cap",chargeTickCap);evidence?.Number("charge_wall_used_s",chargedWall);evidence?.Number("charge_wall_cap_s",chargeWallCap);evidence?.Number("return_wall_seconds",(deadline-now).TotalSeconds);if(!Req(evidence,("charge_core_finite",Finite(core)),("charge_capacity_finite",Finite(capacity)),("charge_loaded_finite",Finite(loaded)),("charge_floor_finite",Finite(floor)),("charge_cost_finite",Finite(perTick)),("charge_cost_positive",perTick>0),("charge_return_core_finite",Finite(returnCoreMinimum)),("charge_stop_cost_finite",Finite(13d*perTick)),("charge_stop_goal_reachable",13d*perTick<=capacity),("charge_original_core_goal_reachable",returnCoreMinimum<=capacity)))return "remote_resume_charge_goal_or_cost_unproved";if(!Req(evidence,("charge_current_and_failure_core_funded",core>=2*perTick),("charge_current_and_failure_loaded_funded",loaded>=floor+2*perTick)))return "remote_resume_charge_current_and_failure_tick_unfunded";if(!Req(evidence,("charge_spent_nonnegative",spent>=0),("charge_elapsed_nonnegative",elapsed>=0),("charge_original_return_minimum",returnTicks>=3600),("charge_used_nonnegative",chargedTicks>=0),("charge_ticks_remaining",chargedTicks<chargeTickCap),("charge_wall_known",Finite(chargedWall)),("charge_wall_remaining",chargedWall<chargeWallCap),("charge_original_tick_reserve",(decimal)spent+elapsed+returnTicks+2m<=maximum),("charge_original_wall_reserve",(deadline-now).TotalSeconds>returnTicks/60d+1+1d/60)))return "remote_resume_charge_finite_budget_exhausted";return null;
  }
  /// <summary>
  /// Every check in the group is first marked not reached, and then they are required in order
  /// until the first failure. Checks after a failure stay not reached in the evidence. Without
  /// evidence only the booleans are tested.
  /// </summary>
  static bool Req(NativeResumeDecisionEvidence evidence,params (string Check,bool Passed)[] checks){evidence?.NotReached(checks.Select(c=>c.Check).ToArray());foreach(var c in checks)if(evidence==null?!c.Passed:!evidence.Require(c.Check,c.Passed))return false;return true;}
  /// <summary>
  /// Negative values count as not finite here too, so every quantity passed through this check must
  /// be zero or more.
  /// </summary>
  static bool Finite(double x)=>!double.IsNaN(x)&&!double.IsInfinity(x)&&x>=0;
 }
 public static class VoyagerRecoveryAccountingScopePolicy{
  /// <summary>
  /// A negative projection is null. Outside remote primary recovery the projection stands as is.
  /// Blank journey ids give null, and different ids keep the projection. For the same journey, an
  /// exact scope with a protected progress tick defers to the remote primary recovery policy, and
  /// any other case gives null.
  /// </summary>
  public static long? ConservedSpent(string currentJourneyId,string recoveredJourneyId,bool remotePrimaryRecovery,bool exactRecoveryScope,long projectedSpent,long recoveredSpent,long sourceGameTick,long? protectedProgressGameTick)=>projectedSpent<0?(long?)null:!remotePrimaryRecovery?projectedSpent:string.IsNullOrWhiteSpace(currentJourneyId)||string.IsNullOrWhiteSpace(recoveredJourneyId)?(long?)null:!string.Equals(currentJourneyId,recoveredJourneyId,StringComparison.Ordinal)?projectedSpent:exactRecoveryScope&&protectedProgressGameTick.HasValue?VoyagerRemotePrimaryRecoveryPolicy.ConservedSpent(projectedSpent,recoveredSpent,sourceGameTick,protectedProgressGameTick.Value):(long?)null;
 }
}
