/*
 * Progress record for one object in a blueprint build: its Index, entity and prebuild ids, a State
 * label, an optional submission tick, and optional inventory counts and hashes taken before and
 * after.
 */
namespace Norretro.Bridge.Core.Factory
{
    public sealed class BlueprintBuildObjectState
    {
        public string? AfterInventoryHash { get; set; }
        public string? BeforeInventoryHash { get; set; }
        public int EntityId { get; set; }
        public int Index { get; set; }
        public int? InventoryAfter { get; set; }
        public int? InventoryBefore { get; set; }
        public int PrebuildId { get; set; }
        public string State { get; set; }
        public long? SubmittedAtGameTick { get; set; }
    }
}
