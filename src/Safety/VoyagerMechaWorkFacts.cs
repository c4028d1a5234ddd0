/*
 * Holds the observed mecha forge, technology queue, lab binding and research buffer state as plain
 * settable properties, with no checks or behaviour of its own.
 */
using System.Collections.Generic;

namespace Norretro.Bridge.Core.Safety
{
    public sealed class VoyagerMechaWorkFacts
    {
        public bool ForgeObserved { get; set; }
        public int ForgeTaskCount { get; set; }
        public bool HistoryObserved { get; set; }
        public int[] QueuedTechnologyIds { get; set; }
        public bool MechaLabBindingVerified { get; set; }
        public int[] ResearchBufferPointCounts { get; set; }
        public List<VoyagerQueuedResearchFacts> QueuedResearch { get; set; }
        public bool ResearchQueuePaused { get; set; }
    }
}
