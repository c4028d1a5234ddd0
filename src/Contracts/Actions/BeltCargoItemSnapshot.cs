namespace Norretro.Contracts.Actions
{
    public sealed class BeltCargoItemSnapshot
    {
        public int Count { get; set; }
        public int Inc { get; set; }
        public int ItemId { get; set; }
    }
}
