/*
 * Describes a Dyson structure by kind, layer and prototype, with node endpoints, an optional
 * boundary node list, an optional local position, and Euler and preview-only flags.
 */
namespace Norretro.Contracts.Celestial
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class DysonStructureRequest
    {
        public string Kind { get; set; }
        public int LayerId { get; set; }
        public int PrototypeId { get; set; }
        public int NodeAId { get; set; }
        public int NodeBId { get; set; }
        public List<int>? BoundaryNodeIds { get; set; }
        public Vector3Snapshot? LocalPosition { get; set; }
        public bool Euler { get; set; }
        public bool PreviewOnly { get; set; }

        /// <summary>
        /// The boundary list is copied too, so rewriting the copy leaves this request unchanged.
        /// </summary>
        public DysonStructureRequest Copy()
        {
            // MemberwiseClone copies every field shallowly, so any reference-typed member other
            // than the boundary list stays shared with the original.
            var copy = (DysonStructureRequest)MemberwiseClone();
            // A null list stays null in the copy rather than becoming empty.
            copy.BoundaryNodeIds = BoundaryNodeIds == null ? null : new List<int>(BoundaryNodeIds);
            return copy;
        }
    }
}
