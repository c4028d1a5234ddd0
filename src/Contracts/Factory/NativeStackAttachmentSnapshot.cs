/*
 * An attached entity with the object id of its parent.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class NativeStackAttachmentSnapshot
    {
        public FactoryEntitySnapshot Entity { get; set; }
        public int ParentObjectId { get; set; }
    }
}
