/*
 * Computes a padded per-tick energy ceiling for one landing tick from nullable facts, and
 * separately decides whether a loaded planet's terrain snapshot allows a solid-contact probe.
 * Evaluate returns null unless every gate passes, then adds walk, side, vertical, drift, other,
 * independent and jump terms, most of them scaled by the consumption ratio. MayProbe is a pure
 * predicate over the snapshot and its foot hits.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text;using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety
{
 public sealed class NativeLandingTickEnergyFacts
 {
  public bool OwnedOrderAndNoManualInput{get;set;}
  public bool JumpAndGuideExcluded{get;set;}
  public double? WalkSpeed{get;set;}
  public double? ObservedRtsSpeed{get;set;}
  public double? WalkPower{get;set;}
  public double? OtherWorkPower{get;set;}
  public double? ThrustPowerPerAcceleration{get;set;}
  public double? ConsumptionRatio{get;set;}
  public double? GravityUpper{get;set;}
  public double? VerticalSpeed{get;set;}
  public double? IndependentEnergyPerTick{get;set;}
  public double? PotentialJumpEnergy{get;set;}
 }
 public static class NativeLandingTickEnergyPolicy
 {
  public static double? Evaluate(NativeLandingTickEnergyFacts f)
  {
   // VerticalSpeed may be negative but must be finite; the other listed facts must be finite and
   // non-negative, WalkSpeed must lie in 1..60, observed speed must be at most 1e7, and the ratio
   // must be positive.
   if(!f.OwnedOrderAndNoManualInput||!f.JumpAndGuideExcluded||new[]{f.WalkSpeed,f.ObservedRtsSpeed,f.WalkPower,f.OtherWorkPower,f.ThrustPowerPerAcceleration,f.ConsumptionRatio,f.GravityUpper,f.IndependentEnergyPerTick,f.PotentialJumpEnergy}.Any(v=>!IsFiniteNonNegative(v))||!f.VerticalSpeed.HasValue||double.IsNaN(f.VerticalSpeed.Value)||double.IsInfinity(f.VerticalSpeed.Value)||f.WalkSpeed is < 1 or > 60||f.ObservedRtsSpeed>1e7||f.ConsumptionRatio<=0)return default;
   // The speed used is at least 2.5 times walk speed and is padded slightly. For example, w=6 and
   // observed 10 give o = 15 × 1.00001 + 0.01 ≈ 15.01, and then o/w and o/6 are both about 2.5. A
   // vertical speed of -24 doubles the thrust term through |v|/12.
   double k=f.ConsumptionRatio.Value,w=f.WalkSpeed.Value,o=Math.Max(f.ObservedRtsSpeed.Value,2.5*w)*1.00001+.01,hiVelocity=f.WalkPower.Value/60*(o/w)*Math.Max(1,o/6)*k,sideDecimation=o/(2.5*w)*1.25,lowVelocity=f.WalkPower.Value/60*sideDecimation*sideDecimation*Math.Max(1,o/6)*k,thrust=f.ThrustPowerPerAcceleration.Value*k/60*(6000+f.GravityUpper.Value),vertical=thrust*Math.Max(1,Math.Abs(f.VerticalSpeed.Value)/12),other=f.OtherWorkPower.Value*k/60;
   // A null drift bound from this helper also makes the whole result null.
   var drift=VoyagerLocalWalkReservePolicy.CalculatePotentialDriftPowerUpperBound(f.ThrustPowerPerAcceleration,f.GravityUpper,f.ConsumptionRatio);if(drift==null)return default;
   double total=hiVelocity+lowVelocity+vertical+drift.Value/60+other+f.IndependentEnergyPerTick.Value+f.PotentialJumpEnergy.Value*k;
   // A non-finite or non-positive sum gives null; otherwise the sum is padded, so 100 becomes
   // 101.000001.
   return !double.IsNaN(total)&&!double.IsInfinity(total)&&total>0?total*1.00000001+1:null;
  }
  internal static bool IsFiniteNonNegative(double? v)=>v.HasValue&&v>=0&&!double.IsNaN(v.Value)&&!double.IsInfinity(v.Value);
 }
 public static class NativeLoadedSolidContactRoutePolicy
 {
  /// <summary>
  /// The native ground sphere must report no hit. The foot hit count must equal an overlap count
  /// between 1 and the collider cap, at least one hit must be solid, and every hit must be either
  /// solid or ocean.
  /// </summary>
  public static bool MayProbe(NativePlanetTerrainPhysicsSnapshot s)=>s.State=="observed"&&s.Complete&&!s.Truncated&&s.NativeGroundSphereHit==false&&s.RootLayer==31&&s.BodyLayer==31&&s.FootOverlapComplete==true&&s.FootHitDetailsComplete==true&&s.FootOverlapCount is > 0 and <= NativeTerrainObservationPolicy.MaximumSurfaceColliders&&s.FootHits!=null&&s.FootHits.Count==s.FootOverlapCount&&s.FootHits.Any(Solid)&&s.FootHits.All(h=>Solid(h)||Ocean(h));
  /// <summary>
  /// Checks shared by both hit kinds: observed, enabled, active, on layer 31, in the default
  /// physics scene, with a known owner.
  /// </summary>
  static bool Common(NativeTerrainFootHitPhysicsSnapshot h)=>h.State=="observed"&&h.Enabled==true&&h.ActiveInHierarchy==true&&h.Layer==31&&h.SameDefaultPhysicsScene==true&&h.UnknownOwner==false;
  static bool Solid(NativeTerrainFootHitPhysicsSnapshot h)=>Common(h)&&h.Type=="mesh"&&h.IsTrigger==false&&h.IsCurrentSurface==true&&h.CurrentSurfaceUnityMatchCount==1&&h.UniqueSurfaceIndex is >=0&&h.SharedMeshPresent==true;
  static bool Ocean(NativeTerrainFootHitPhysicsSnapshot h)=>Common(h)&&h.Type=="sphere"&&h.IsTrigger==true&&h.SameCurrentOcean==true&&h.SameCurrentOceanUnity==true&&h.IsCurrentSurface==false;
 }
}
