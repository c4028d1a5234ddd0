/*
 * Describes one factory object on a planet: ids, kinds, item, model, recipe, position, rotation,
 * buffers and connections, with optional ejector, silo and stack state. NativeStackSnapshot and
 * NativeStackAttachmentSnapshot hold this type in turn, so snapshots can nest through a stack.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class FactoryEntitySnapshot
    {
        public List<FactoryBufferSnapshot> Buffers { get; set; }
        public string ComponentKind { get; set; }
        public List<FactoryConnectionSnapshot> Connections { get; set; }
        public EjectorStateSnapshot? Ejector { get; set; }
        public int ItemId { get; set; }
        public int ModelIndex { get; set; }
        public int ObjectId { get; set; }
        public string ObjectKind { get; set; }
        public int PlanetId { get; set; }
        public Vector3Snapshot Position { get; set; }
        public int RecipeId { get; set; }
        public QuaternionSnapshot Rotation { get; set; }
        public SiloStateSnapshot? Silo { get; set; }
        public NativeStackSnapshot? Stack { get; set; }
    }
}
