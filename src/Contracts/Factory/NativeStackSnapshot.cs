/*
 * Describes a native stack from root to top: its layers as entity snapshots, attachments, the
 * selected object, a completeness flag and a state.
 */
namespace Norretro.Contracts.Factory
{
    using System.Collections.Generic;

    public sealed class NativeStackSnapshot
    {
        public List<NativeStackAttachmentSnapshot> Attachments { get; set; }
        public bool Complete { get; set; }
        public int EvidenceVersion { get; set; }
        public List<FactoryEntitySnapshot> Layers { get; set; }
        public int RootObjectId { get; set; }
        public int SelectedObjectId { get; set; }
        public string State { get; set; }
        public int TopObjectId { get; set; }
    }
}
