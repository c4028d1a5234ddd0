/*
 * Plain settable record of a silo and the star around it, with counts, coverage and binding flags
 * and two untyped lists, and no behavior of its own.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class SiloStateSnapshot
    {
        public int InFlightRocketCount { get; set; }
        public bool NativeBindingVerified { get; set; }
        public bool NodeCoverageComplete { get; set; }
        /// <summary>
        /// Nodes and Rockets are untyped, nullable lists that stay null until assigned, so check
        /// them before enumerating.
        /// </summary>
        public List<object>? Nodes { get; set; }
        public int RocketCount { get; set; }
        public bool RocketCoverageComplete { get; set; }
        public int RocketIncPoints { get; set; }
        public List<object>? Rockets { get; set; }
        public int SiloComponentId { get; set; }
        public bool SphereAvailable { get; set; }
        public int StarId { get; set; }
        public int StarSiloCount { get; set; }
        public bool StarSiloCoverageComplete { get; set; }
    }
}
