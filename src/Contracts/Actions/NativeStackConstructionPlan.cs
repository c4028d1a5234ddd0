/*
 * Plans stacking a building onto an existing native stack. It names the anchor, root and selected
 * objects, the existing layers and attachments, the model and input slot range, and the height
 * limit kind.
 */
namespace Norretro.Contracts.Actions
{
    using System.Collections.Generic;

    public sealed class NativeStackConstructionPlan
    {
        public int AnchorObjectId { get; set; }
        public string? BeforeStackStateHash { get; set; }
        public string BuildToolKind { get; set; }
        public int BuildingItemId { get; set; }
        public int EvidenceVersion { get; set; }
        public List<int> ExistingAttachmentObjectIds { get; set; }
        public int ExistingLayerCount { get; set; }
        public List<int> ExistingObjectIds { get; set; }
        public string HeightLimitKind { get; set; }
        public int InputFromSlot { get; set; }
        public int InputToSlot { get; set; }
        /// <summary>
        /// Nullable, so a plan may carry no layer maximum at all.
        /// </summary>
        public int? MaximumLayers { get; set; }
        public int ModelIndex { get; set; }
        public int RootObjectId { get; set; }
        public int SelectedObjectId { get; set; }
    }
}
