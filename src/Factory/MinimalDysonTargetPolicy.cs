/*
 * Checks configure-building requests that bind an empty silo to an existing Dyson layer. Validate
 * requires exclusive parameters first, then an empty, fully covered silo with entity, planet and
 * item matching the request. It then requires target evidence whose stored hash equals both a
 * fresh Hash of entity and target and the request's expected hash. ConfirmsPreparedEcho repeats
 * the target field checks on the prepared action's echo but compares only the stored hash.
 */
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
namespace Norretro.Bridge.Core.Factory {
public static class MinimalDysonTargetPolicy { public const string Mode="dyson-minimal-receiving-node";
 public static bool ConfirmsPreparedEcho(PrepareConfigureBuildingRequest r,PreparedNormalAction p)=>r.Mode==Mode&&r.RecipeId==0&&p!=null&&p.Prepared&&p.CommitAllowedNow&&p.PlannedMinimalDysonTarget is {} s&&!string.IsNullOrEmpty(p.PlanToken)&&p.ActionKind=="configure-building"&&s.EvidenceVersion==1&&s.LayerId==1&&s.NodePrototypeId==0&&s.StarId>0&&s.Radius>0&&!float.IsInfinity(s.Radius)&&!float.IsNaN(s.Radius)&&s.ExactExistingLayerBinding&&s.CompleteEmptyStructureCoverage&&s.NativePrototypeAlreadyLoaded&&s.NativeLatitudeAllowsEquator&&!string.IsNullOrEmpty(r.ExpectedFactoryStateHash)&&s.ConfigurationStateHash==r.ExpectedFactoryStateHash;
 /// <summary>
 /// The hash covers the silo's placement (planet, object, item, silo component, position, rotation)
 /// and every target field, so moving the silo or changing any evidence yields a new value.
 /// </summary>
 public static string Hash(FactoryEntitySnapshot entity,MinimalDysonTargetSnapshot s)=>CanonicalStateHash.Combine("minimal-native-dyson-target-v1",entity.PlanetId,entity.ObjectId,entity.ItemId,entity.Silo?.SiloComponentId,entity.Position.X,entity.Position.Y,entity.Position.Z,entity.Rotation.X,entity.Rotation.Y,entity.Rotation.Z,entity.Rotation.W,s.StarId,s.LayerId,s.Radius,s.NodePrototypeId,s.ExactExistingLayerBinding,s.CompleteEmptyStructureCoverage,s.NativePrototypeAlreadyLoaded,s.NativeLatitudeAllowsEquator);
 public static string Validate(PrepareConfigureBuildingRequest r,FactoryEntitySnapshot e,MinimalDysonTargetSnapshot target){if(r.Mode!=Mode||r.RecipeId!=0||r.TechId!=0||r.FilterItemId!=0||r.EjectorOrbitId!=-1||!string.IsNullOrEmpty(r.StorageOperation)||r.StorageBannedGridCount!=-1||r.StationStorageIndex!=-1||r.StationBeltSlotIndex!=-1||r.StationBeltStorageIndex!=-1||r.StationItemId!=0||r.StationMaximumCount!=0||r.StationMaximumChargePowerWatts!=0||r.StationVesselDeliveryMinimumPercent!=-1||r.StationLocalLogic!="none"||r.StationRemoteLogic!="none"||!string.IsNullOrEmpty(r.ExpectedStationConfigurationStateHash))return "minimal_target_exclusive_parameters_required";
 // The silo must hold no stored, queued or in-flight rockets and no inc points, and must be the
 // only silo on its star. A null node or rocket list fails here, because null != 0 is true for the
 // ?.Count comparison.
 if(e.ObjectKind!="entity"||e.ItemId!=2312||e.ComponentKind!="silo"||e.ObjectId!=r.EntityId||e.PlanetId!=r.PlanetId||e.Silo is not {} s||!s.NativeBindingVerified||!s.SphereAvailable||!s.NodeCoverageComplete||!s.RocketCoverageComplete||s.InFlightRocketCount!=0||s.RocketCount!=0||s.RocketIncPoints!=0||!s.StarSiloCoverageComplete||s.StarSiloCount!=1||s.Nodes?.Count!=0||s.Rockets?.Count!=0)return "minimal_target_exact_empty_silo_and_star_required";
 // The target must sit on the silo's own star, use layer 1 and node prototype 0, and have a finite
 // positive radius.
 if(target==null||target.EvidenceVersion!=1||target.StarId!=s.StarId||target.StarId<=0||target.LayerId!=1||target.NodePrototypeId!=0||!target.ExactExistingLayerBinding||!target.CompleteEmptyStructureCoverage||!target.NativePrototypeAlreadyLoaded||!target.NativeLatitudeAllowsEquator||float.IsNaN(target.Radius)||float.IsInfinity(target.Radius)||target.Radius<=0||target.ConfigurationStateHash!=Hash(e,target)||r.ExpectedFactoryStateHash!=target.ConfigurationStateHash)return "minimal_target_existing_native_layer_or_hash_unproved";
 return null;}}}
