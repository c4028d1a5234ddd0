/*
 * Input and output shapes for remote idle admission: the facts gathered about a native capture,
 * and the resulting decision.
 */
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety {
 public sealed class VoyagerRemoteIdleAdmissionFacts{public string NativeBlockerCode{get;set;} public VoyagerLocalWalkReserve MovementReserve{get;set;} public double? CoreEnergyJoules{get;set;} public VoyagerLocalActionBudgetFacts JourneyBudget{get;set;} public VoyagerReturnOnlyIdleBudgetFacts ReturnOnlyBudget{get;set;}}
 /// <summary>
 /// Holds a blocker code, the capture stage and exception type, and a copied failure snapshot when
 /// one was produced.
 /// </summary>
 public sealed class VoyagerRemoteIdleAdmissionDecision{public bool Proved{get;internal set;} public string BlockerCode{get;internal set;} public string CaptureStage{get;internal set;} public string CaptureExceptionType{get;internal set;} public NativeResumeFailureSnapshot FailureEvidence{get;internal set;}}
}
