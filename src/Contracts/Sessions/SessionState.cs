/*
 * Session status: load and ownership flags, optional tick, version, planet, save and session
 * identity, mode strings, a revision counter and the write-health fields.
 */
namespace Norretro.Contracts.Sessions
{
    using System.Collections.Generic;

    public sealed class SessionState
    {
        public bool AccessRestricted { get; set; }
        public bool CurrentSessionLoadedFromFlightCheckpoint { get; set; }
        public bool GameLoaded { get; set; }
        public long? GameTick { get; set; }
        public string? GameVersion { get; set; }
        public long LastOwnedSaveGameTick { get; set; }
        public int? LocalPlanetId { get; set; }
        public bool OwnedByNorretro { get; set; }
        public string PeacefulMode { get; set; }
        public float? ResourceMultiplier { get; set; }
        public int Revision { get; set; }
        public string SandboxMode { get; set; }
        public string? SaveName { get; set; }
        public string? SessionId { get; set; }
        /// <summary>
        /// Starts as an empty list, so an unassigned state reports no blockers.
        /// </summary>
        public List<WriteBlocker> WriteBlockers { get; set; } = new();
        public string WriteHealth { get; set; }
        public string WriteQuarantineActionId { get; set; }
        /// <summary>
        /// WritesAllowed is stored independently of WriteBlockers and WriteHealth. Nothing here
        /// derives one from the others.
        /// </summary>
        public bool WritesAllowed { get; set; }
    }
}
