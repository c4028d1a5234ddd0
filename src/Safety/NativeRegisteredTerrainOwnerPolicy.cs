/*
 * Validates physics snapshots of the current planet's terrain and of other registered terrain
 * owners, returning a reason code for the first failed check or null when every check passes. The
 * preflight checks expect layer 31 colliders, a ground sphere that does not hit, and foot contact
 * with both current and registered surfaces. The post-universe checks expect layer 9 bodies and a
 * ground sphere hit. The private predicates below require finite vectors, positive scales and
 * near-unit quaternions.
 */
using System;
using System.Linq;
using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety
{
 public static partial class NativeRegisteredTerrainOwnerPolicy
 {
  public const int MaximumRegisteredSimulators=16;
  public static string PreflightBlocker(NativePlanetTerrainPhysicsSnapshot s)
  {
   // When the foot check reports no blocker, null is returned at once and none of the
   // registered-terrain checks below run.
   if(NativeTerrainObservationPolicy.FootBlocker(s)==null)return null;
   var b=NativeTerrainObservationPolicy.Blocker(s,31);
   if(b!=null)return b;
   // The registered simulator count must lie in 1..16, while the owner list must hold 1..15
   // entries because Count >= 16 fails. The foot hit list must also match the overlap count
   // exactly.
   if(s.NativeGroundSphereHit!=false||s.GuideComplete!=true||s.FootOverlapComplete!=true||s.FootOverlapCount is null||s.FootOverlapCount<1||s.FootOverlapCount>NativeTerrainObservationPolicy.MaximumSurfaceColliders||s.RegisteredSimulatorCount is null||s.RegisteredSimulatorCount<1||s.RegisteredSimulatorCount>MaximumRegisteredSimulators||s.RegisteredTerrainOwnersComplete!=true||s.FootOverlapsCurrentOrRegisteredSurfaceOnly!=true||s.FootHits==null||s.FootHits.Count!=s.FootOverlapCount||s.RegisteredTerrainOwners==null||s.RegisteredTerrainOwners.Count<1||s.RegisteredTerrainOwners.Count>=MaximumRegisteredSimulators)return "remote_resume_registered_terrain_foot_unproved";
   // Owner ordinals must be unique; for example, ordinals {0,2,2} give a distinct count of 2
   // against 3 owners.
   if(s.RegisteredTerrainOwners.Any(o=>o==null)||s.RegisteredTerrainOwners.Select(o=>o.SimulatorOrdinal).Distinct().Count()!=s.RegisteredTerrainOwners.Count)return "remote_resume_registered_terrain_ambiguous";
   foreach(var owner in s.RegisteredTerrainOwners){var ownerBlocker=OwnerPreflightBlocker(owner,s.RegisteredSimulatorCount.Value);if(ownerBlocker!=null)return ownerBlocker;}
   var current=0;var registered=0;
   // Each hit must be classed as current or registered, or the method stops with a hit code.
   foreach(var h in s.FootHits)
   {
    if(h==null||h.State!="observed"||!Collider(h,31)||h.UnknownOwner!=false||h.RegisteredSurfaceReferenceMatchCount!=1)return "remote_resume_registered_terrain_hit_unproved";
    // A current hit needs a local surface index inside this snapshot's own collider list.
    if(h.IsCurrentSurface==true&&h.IsOtherRegisteredSurface==false&&h.UniqueSurfaceIndex is int localIndex&&localIndex>=0&&localIndex<s.SurfaceColliders.Count)current++;
    else if(h.IsCurrentSurface==false&&h.IsOtherRegisteredSurface==true&&h.UniqueRegisteredSimulatorOrdinal is int ordinal&&h.UniqueRegisteredSurfaceIndex is int remoteIndex&&remoteIndex>=0)
    {
     // SingleOrDefault cannot throw here because ordinals were proved unique above.
     var owner=s.RegisteredTerrainOwners.SingleOrDefault(o=>o.SimulatorOrdinal==ordinal);
     if(owner!=null&&remoteIndex<owner.Terrain.SurfaceColliders.Count)registered++;else return "remote_resume_registered_terrain_hit_unproved";
    }
    else return "remote_resume_registered_terrain_hit_unproved";
   }
   // Both hit kinds must occur, both tallies must match the reported counts, and every owner must
   // be touched; two owners with hits only on ordinal 0 fail.
   if(current<1||registered<1||current!=s.FootCurrentSurfaceHitCount||registered!=s.FootRegisteredSurfaceHitCount||s.RegisteredTerrainOwners.Any(o=>!s.FootHits.Any(h=>h.IsOtherRegisteredSurface==true&&h.UniqueRegisteredSimulatorOrdinal==o.SimulatorOrdinal)))return "remote_resume_registered_terrain_current_contact_unproved";
   return null;
  }
  public static string OwnerPreflightBlocker(NativeRegisteredTerrainOwnerPhysicsSnapshot owner,int registeredCount)
  {
    // The ordinal must index the registered set, so a count of 3 allows ordinals 0, 1 and 2. The
    // owner must be a loaded solid planet other than the current one.
    if(registeredCount<1||registeredCount>MaximumRegisteredSimulators||owner.SimulatorOrdinal<0||owner.SimulatorOrdinal>=registeredCount||owner.State!="observed"||owner.SameLocalStar!=true||owner.SlotMatchesPlanet!=true||owner.SimulatorMatchesPlanet!=true||owner.PlanetMeshArrayMatches!=true||owner.IsCurrentPlanet!=false||owner.IsSolid!=true||owner.Loaded!=true||owner.Loading!=false||owner.FactoryLoading!=false||owner.Terrain is null||NativeTerrainObservationPolicy.Blocker(owner.Terrain,31)!=null)return "remote_resume_registered_terrain_owner_unproved";
    // OceanPresent must be known: when it is true the ocean collider must pass, and when it is
    // false no ocean may be recorded.
    if(!Collider(owner.Sphere,"sphere",31,false,false)||!Finite(owner.SphereRadius)||owner.SphereRadius<=0||!Vector(owner.SphereCenter)||owner.OceanPresent==null||(owner.OceanPresent==true&&!Collider(owner.Ocean,null,31,null,true))||(owner.OceanPresent==false&&owner.Ocean!=null))return "remote_resume_registered_terrain_disable_branch_unproved";
   return null;
  }
  public static string PostUniverseFootBlocker(NativePlanetTerrainPhysicsSnapshot s)
  {
    var b=NativeTerrainObservationPolicy.Blocker(s,9);
    if(b!=null)return b;
    // After the universe step the ground sphere must hit and the foot may overlap only owned
    // surfaces, with 1..cap overlaps.
    return s.NativeGroundSphereHit!=true||s.GuideComplete!=true||s.FootOverlapComplete!=true||s.FootOverlapsOwnedSurfaceOnly!=true||s.FootOverlapCount is null||s.FootOverlapCount<1||s.FootOverlapCount>NativeTerrainObservationPolicy.MaximumSurfaceColliders?"remote_resume_registered_terrain_post_universe_contact_unproved":null;
  }
  public static string OwnerPostUniverseBlocker(NativeRegisteredTerrainOwnerPhysicsSnapshot owner,int registeredCount)
  {
    // Every post-universe owner terrain needs root layer 0, body layer 9, valid transforms, and
    // 1..cap mesh colliders on layer 9.
    if(registeredCount<1||registeredCount>MaximumRegisteredSimulators||owner.SimulatorOrdinal<0||owner.SimulatorOrdinal>=registeredCount||owner.State!="observed"||owner.SameLocalStar!=true||owner.SlotMatchesPlanet!=true||owner.SimulatorMatchesPlanet!=true||owner.PlanetMeshArrayMatches!=true||owner.IsCurrentPlanet!=false||owner.IsSolid!=true||owner.Loaded!=true||owner.Loading!=false||owner.FactoryLoading!=false||owner.PoseMatchesNativeAfterUniverse!=true||!(owner.Terrain is {State:"observed",Complete:true,Truncated:false} t)||t.RootLayer!=0||t.BodyLayer!=9||!Vector(t.RootWorldPosition)||!Rotation(t.RootWorldRotation)||!Scale(t.RootWorldLossyScale)||!Vector(t.BodyWorldPosition)||!Rotation(t.BodyWorldRotation)||!Scale(t.BodyWorldLossyScale)||t.SurfaceColliders==null||t.SurfaceColliders.Count<=0||t.SurfaceColliders.Count>NativeTerrainObservationPolicy.MaximumSurfaceColliders||t.SurfaceColliders.Any(c=>!Collider(c,"mesh",9,false,false)))return "remote_resume_registered_terrain_post_universe_owner_unproved";
    // The expected ocean layer must be 4 or 9, and the ocean's trigger flag must equal the
    // expected one.
    if(!Collider(owner.Sphere,"sphere",9,true,false)||!Finite(owner.SphereRadius)||owner.SphereRadius<=0||!Vector(owner.SphereCenter)||owner.SphereFootClearAfterUniverse!=true||owner.OceanPresent==null||(owner.OceanPresent==true&&(owner.ExpectedOceanLayerAfterUniverse is not (4 or 9)||owner.ExpectedOceanTriggerAfterUniverse==null||owner.Ocean?.IsTrigger!=owner.ExpectedOceanTriggerAfterUniverse||!Collider(owner.Ocean,null,owner.ExpectedOceanLayerAfterUniverse.Value,false,true)))||(owner.OceanPresent==false&&owner.Ocean!=null))return "remote_resume_registered_terrain_post_universe_disable_unproved";
    return null;
  }
  /// <summary>
  /// Accepts only an enabled, active, non-trigger mesh with a shared mesh, on the given layer, in
  /// the default scene, with a valid transform.
  /// </summary>
  static bool Collider(NativeTerrainFootHitPhysicsSnapshot c,int layer)=>c.Type=="mesh"&&c.Enabled==true&&c.ActiveInHierarchy==true&&c.Layer==layer&&c.IsTrigger==false&&c.SharedMeshPresent==true&&c.SameDefaultPhysicsScene==true&&Vector(c.WorldPosition)&&Rotation(c.WorldRotation)&&Scale(c.WorldLossyScale);
  static bool Finite(float? v)=>v!=null&&!float.IsNaN(v.Value)&&!float.IsInfinity(v.Value);
  static bool Vector(Norretro.Contracts.Factory.Vector3Snapshot v)=>v!=null&&Finite(v.X)&&Finite(v.Y)&&Finite(v.Z);
  static bool Scale(Norretro.Contracts.Factory.Vector3Snapshot v)=>Vector(v)&&v.X>0&&v.Y>0&&v.Z>0;
  static bool Rotation(Norretro.Contracts.Factory.QuaternionSnapshot q)
  {
   if(q==null||!Finite(q.X)||!Finite(q.Y)||!Finite(q.Z)||!Finite(q.W))return false;
   // n is the squared norm; (0,0,0,1) gives 1 and passes, while (0,0,0,0.9) gives 0.81 and fails.
   var n=q.X*q.X+q.Y*q.Y+q.Z*q.Z+q.W*q.W;return n>.99f&&n<1.01f;
  }
 }
}
