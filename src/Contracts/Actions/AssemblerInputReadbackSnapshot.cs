/*
 * Captures one entity's input buffer and package stock before and after a change at one game tick.
 * It also holds the requested count and flags for conservation, exact native binding and
 * preservation of other buffers and stock.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class AssemblerInputReadbackSnapshot
    {
        public long CapturedAtGameTick { get; set; }
        public bool ConservationVerified { get; set; }
        public int EntityId { get; set; }
        public int EvidenceVersion { get; set; }
        public bool ExactNativeBindingVerified { get; set; }
        public int InputCountAfter { get; set; }
        /// <summary>
        /// The paired Before/After fields let the change be recomputed from the snapshot alone:
        /// InputCountBefore 3 and InputCountAfter 8 give a rise of 5.
        /// </summary>
        public int InputCountBefore { get; set; }
        public int InputIncAfter { get; set; }
        public int InputIncBefore { get; set; }
        public int ItemId { get; set; }
        public bool OtherBuffersPreserved { get; set; }
        public bool OtherPackageStockPreserved { get; set; }
        public int PackageCountAfter { get; set; }
        public int PackageCountBefore { get; set; }
        public int PackageIncAfter { get; set; }
        public int PackageIncBefore { get; set; }
        public int RecipeId { get; set; }
        public int RequestedCount { get; set; }
    }
}
