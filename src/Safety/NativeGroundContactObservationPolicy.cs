/*
 * Runs one native ground probe in a fixed order and records the outcome in a snapshot. The
 * caller's context capture fills the query settings first, then the sphere check runs, and the
 * sphere cast runs only when that check does not hit. Each early exit or caught exception sets a
 * ReasonCode and leaves State unset; only a full pass marks the snapshot "observed".
 */
using System;
using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety
{
 public static class NativeGroundContactObservationPolicy
 {
  public static NativePlayerGroundContactSnapshot Capture(long tick,string stage,Action<NativePlayerGroundContactSnapshot> captureContext,Func<bool> checkSphere,Func<(bool Hit,float Distance,NativePlayerGroundColliderSnapshot Collider)> sphereCast)
  {
   var s=new NativePlayerGroundContactSnapshot{CapturedAtGameTick=tick,CaptureStage=stage};
   try
   {
    captureContext(s);
    if(s.AutoSyncTransforms is not bool||s.QueriesHitTriggers is not bool){s.ReasonCode="native_ground_query_context_unavailable";return s;}
    s.CheckSphereHit=checkSphere();
    if(s.CheckSphereHit==true){s.SphereCastAttempted=false;s.GroundDistance=0;}
    else
    {
     s.SphereCastAttempted=true;var cast=sphereCast();s.SphereCastHit=cast.Hit;
     if(cast.Hit)
     {
      // A cast hit counts only at a finite distance from 0 to 20; 25 returns here with
      // GroundDistance and HitCollider unset.
      if(float.IsNaN(cast.Distance)||float.IsInfinity(cast.Distance)||cast.Distance<0||cast.Distance>20){s.ReasonCode="native_ground_cast_distance_unproved";return s;}
      s.GroundDistance=cast.Distance;s.HitCollider=cast.Collider;
      if(cast.Collider==null){s.ReasonCode="native_ground_cast_collider_unavailable";return s;}
     }
    }
    s.State="observed";
   }
   catch(Exception ex){s.ReasonCode="native_ground_query_failed:"+ex.GetType().Name;}
   return s;
  }
 }
}
