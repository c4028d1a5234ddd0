/*
 * Plans configuring storage for one item on a target object within a stack of layers, noting
 * whether other layers are preserved; the attachment list may be null.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class NativeStorageConfigurationPlanSnapshot
    {
        public List<int>? AttachmentObjectIds { get; set; }
        public int EvidenceVersion { get; set; }
        public List<int> LayerObjectIds { get; set; }
        public bool PreservesOtherLayers { get; set; }
        public int RootObjectId { get; set; }
        public int SelectedObjectId { get; set; }
        public int StorageItemId { get; set; }
        public int TargetObjectId { get; set; }
    }
}
