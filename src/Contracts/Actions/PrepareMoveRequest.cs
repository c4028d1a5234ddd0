/*
 * Requests a move on a planet toward an optional target by native navigation or walking. It sets
 * an arrival tolerance, whether passive drift is allowed, and optional walking preview points and
 * an expected geometry hash.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class PrepareMoveRequest
    {
        public bool AllowPassiveDrift { get; set; }
        public double ArrivalTolerance { get; set; }
        public string? ExpectedWalkingGeometryHash { get; set; }
        public int PlanetId { get; set; }
        public bool PreviewWalkingRoute { get; set; }
        public Vector3Snapshot? Target { get; set; }
        public bool UseNativeNavigation { get; set; }
        public List<Vector3Snapshot>? WalkingPreviewPoints { get; set; }
    }
}
