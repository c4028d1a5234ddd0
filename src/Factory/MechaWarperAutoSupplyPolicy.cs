/*
 * Gates a request to turn on automatic warper replenishment for the player's mecha at three
 * points: Validate before preparing, ConfirmsEcho on the prepared action, and VerifyReadback after
 * commit. All three reuse ValidateParameters, and Validate and VerifyReadback also reuse
 * ValidFacts, so the exclusive-mode rule and the chamber shape are checked at every stage.
 */
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Factory { public static class MechaWarperAutoSupplyPolicy {
 public static string ValidateParameters(PrepareConfigureBuildingRequest r){if(r.Mode!="enable-mecha-warper-auto-supply"||r.EntityId!=0||r.RecipeId!=0||r.TechId!=0||r.FilterItemId!=0||r.EjectorOrbitId!=-1||!string.IsNullOrEmpty(r.StorageOperation)||r.StorageBannedGridCount!=-1||r.StationStorageIndex!=-1||r.StationBeltSlotIndex!=-1||r.StationBeltStorageIndex!=-1||r.StationItemId!=0||r.StationMaximumCount!=0||r.StationMaximumChargePowerWatts!=0||r.StationVesselDeliveryMinimumPercent!=-1||r.StationLocalLogic!="none"||r.StationRemoteLogic!="none"||!string.IsNullOrEmpty(r.ExpectedStationConfigurationStateHash))return "warper_auto_supply_requires_exclusive_parameters"; return null;}
 /// <summary>
 /// Checks run in order and the first failure wins: parameters, then binding to this exact player
 /// snapshot (hash version 1, same planet, expected hash equal to a recomputed snapshot hash), then
 /// a grounded idle player (walking, speed 0 to 0.1, positive core energy, nothing queued or
 /// building). A flag that is already on is refused, not treated as success.
 /// </summary>
 public static string Validate(PrepareConfigureBuildingRequest r, PlayerStateSnapshot p, MechaWarperSupplyFacts f){string q=ValidateParameters(r);if(q!=null)return q;if(r.StateHashVersion!=1||p.StateHashVersion!=1||r.PlanetId!=p.PlanetId||string.IsNullOrEmpty(p.SessionId)||string.IsNullOrEmpty(p.StateHash)||r.ExpectedFactoryStateHash!=p.StateHash||p.StateHash!=CanonicalStateHash.PlayerAction(p))return "warper_auto_supply_player_changed";if(!p.IsAlive||!p.IsOnPlanet||p.MovementState!="Walk"||p.IsFlying||p.IsSailing||float.IsNaN(p.Speed)||float.IsInfinity(p.Speed)||p.Speed<0||p.Speed>.1f||!(p.CoreEnergy>0)||p.HandcraftQueue.Count!=0||p.ConstructionDrones.Working!=0||!ValidFacts(f))return "warper_auto_supply_native_grounded_idle_binding_required";return f.AutoReplenishWarper?"warper_auto_supply_already_enabled":null;}
 public static bool ConfirmsEcho(PrepareConfigureBuildingRequest r, PreparedNormalAction q)=>ValidateParameters(r)==null&&q!=null&&q.Prepared&&q.CommitAllowedNow&&q.ActionKind=="configure-building"&&q.PlannedMechaWarperAutoSupplyEnabled is true&&!string.IsNullOrEmpty(q.PlanToken);
 /// <summary>
 /// Success means only the flag moved: package and chamber counts and inc values must be identical
 /// before and after. For example, chamber count 5 before and 6 after fails even though the flag
 /// flipped.
 /// </summary>
 public static bool VerifyReadback(MechaWarperSupplyFacts before,MechaWarperSupplyFacts after,bool wholePackagePreserved)=>ValidFacts(before)&&ValidFacts(after)&&!before.AutoReplenishWarper&&after.AutoReplenishWarper&&wholePackagePreserved&&before.PackageCount==after.PackageCount&&before.PackageInc==after.PackageInc&&before.ChamberCount==after.ChamberCount&&before.ChamberInc==after.ChamberInc;
 /// <summary>
 /// The chamber must be one filtered slot of one grid holding item 1210, with stack size 20, no
 /// banned grids, and a count from 0 to 20.
 /// </summary>
 static bool ValidFacts(MechaWarperSupplyFacts f)=>f.OwnedBindingVerified&&f.CurrentPlanetVerified&&f.PlayerStateHashFresh&&f.IsAlive&&f.IsGrounded&&f.ControllerEnabled&&!f.NativeGuideRunning&&f.IsIdle&&f.ChamberIsFiltered&&f.ChamberSlotCount==1&&f.ChamberGridCount==1&&f.ChamberBannedGridCount==0&&f.ChamberItemId==1210&&f.ChamberFilterItemId==1210&&f.ChamberStackSize==20&&f.PackageCount>=0&&f.PackageInc>=0&&f.ChamberCount>=0&&f.ChamberCount<=20&&f.ChamberInc>=0;
}}
