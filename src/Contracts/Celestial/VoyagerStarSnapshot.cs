/*
 * Reports what is known about a star's resources: the observe level required, the scope,
 * visibility and completeness of the summary, whether a scan is ready, and a resource list that
 * may be null.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;

    public sealed class VoyagerStarSnapshot
    {
        public int RequiredObserveLevel { get; set; }
        public bool ResourceSummaryComplete { get; set; }
        public string ResourceSummaryScope { get; set; }
        public string ResourceVisibility { get; set; }
        public List<VoyagerResourceSummary>? Resources { get; set; }
        public bool ScanReady { get; set; }
    }
}
