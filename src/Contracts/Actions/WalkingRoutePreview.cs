/*
 * Previews a walking route as waypoints and segments, with its length, safety margin, sampled
 * terrain points, coverage flag, state, blockers and optional geometry.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class WalkingRoutePreview
    {
        /// <summary>
        /// Blockers and Segments start empty, while TerrainPoints has no initializer and may be
        /// null.
        /// </summary>
        public List<string> Blockers { get; set; } = new();
        public int EvidenceVersion { get; set; }
        public MovementGeometrySnapshot? Geometry { get; set; }
        public double LengthMetres { get; set; }
        public double SafetyMarginMetres { get; set; }
        public List<WalkingRouteSegment> Segments { get; set; } = new();
        public string State { get; set; }
        public bool TerrainCoverageComplete { get; set; }
        public List<WalkingTerrainPoint> TerrainPoints { get; set; }
        public List<Vector3Snapshot>? Waypoints { get; set; }
    }
}
