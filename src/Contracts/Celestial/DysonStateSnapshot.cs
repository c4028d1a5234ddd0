/*
 * Pairs a Dyson design state hash with its layers; Layers has no initializer.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;

    public sealed class DysonStateSnapshot
    {
        public string DesignStateHash { get; set; }
        public List<DysonLayerSnapshot> Layers { get; set; }
    }
}
