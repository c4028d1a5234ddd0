/*
 * Collects the geometry for a move on one planet: origin, effective target, radius, body shapes
 * and colliders, together with a completeness flag, a state and any blockers.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class MovementGeometrySnapshot
    {
        /// <summary>
        /// Starts empty so blockers can be added without a null check; Body and Colliders have no
        /// initializer and may be null.
        /// </summary>
        public List<string> Blockers { get; set; } = new();
        public List<MovementBodyShapeSnapshot> Body { get; set; }
        public List<WalkingColliderSnapshot> Colliders { get; set; }
        public bool Complete { get; set; }
        public Vector3Snapshot EffectiveTarget { get; set; }
        public int EvidenceVersion { get; set; }
        public Vector3Snapshot Origin { get; set; }
        public int PlanetId { get; set; }
        public double RadiusMetres { get; set; }
        public string SessionId { get; set; }
        public string State { get; set; }
    }
}
