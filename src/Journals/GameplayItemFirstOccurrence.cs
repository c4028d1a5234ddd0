/*
 * Immutable record of an item id, its observed count held as a long, and a kind string, all set
 * once at construction.
 */
namespace Norretro.Bridge.Core.Journals
{
    public sealed class GameplayItemFirstOccurrence
    {
        public GameplayItemFirstOccurrence(int itemId, long observedCount, string kind)
        {
            ItemId = itemId;
            ObservedCount = observedCount;
            Kind = kind;
        }

        public int ItemId { get; }
        public long ObservedCount { get; }
        public string Kind { get; }
    }
}
