namespace Norretro.Contracts.Factory
{
    public sealed class NativeStackLayerSnapshot
    {
        public int ItemId { get; set; }
        public int ObjectId { get; set; }
    }
}
