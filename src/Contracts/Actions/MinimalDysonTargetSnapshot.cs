/*
 * Identifies an existing Dyson layer, node prototype and radius at one star. It also holds flags
 * for exact layer binding, empty-structure coverage, equator latitude and whether the prototype is
 * already loaded.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class MinimalDysonTargetSnapshot
    {
        public bool CompleteEmptyStructureCoverage { get; set; }
        public string ConfigurationStateHash { get; set; }
        public int EvidenceVersion { get; set; }
        public bool ExactExistingLayerBinding { get; set; }
        public int LayerId { get; set; }
        public bool NativeLatitudeAllowsEquator { get; set; }
        public bool NativePrototypeAlreadyLoaded { get; set; }
        public int NodePrototypeId { get; set; }
        public float Radius { get; set; }
        public int StarId { get; set; }
    }
}
