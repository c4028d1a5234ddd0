using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety
{
 public static partial class NativeRegisteredTerrainOwnerPolicy
 {
  /// <summary>
  /// An enabled, active collider on the layer in the default physics scene with a finite pose.
  /// A null type or trigger flag accepts any. Ocean skips the trigger check; only the
  /// post-universe caller checks the ocean's trigger flag itself. Only a mesh needs its shared mesh.
  /// </summary>
  static bool Collider(NativeTerrainFootHitPhysicsSnapshot c,string? type,int layer,bool? trigger,bool ocean)=>c!=null&&(type==null||c.Type==type)&&c.Enabled==true&&c.ActiveInHierarchy==true&&c.Layer==layer&&(ocean||trigger==null||c.IsTrigger==trigger)&&(c.Type!="mesh"||c.SharedMeshPresent==true)&&c.SameDefaultPhysicsScene==true&&Vector(c.WorldPosition)&&Rotation(c.WorldRotation)&&Scale(c.WorldLossyScale);
 }
}
