/*
 * One connection from this object's slot to another object's slot, marked as output or not.
 */
namespace Norretro.Contracts.Factory
{
    public sealed class FactoryConnectionSnapshot
    {
        public bool IsOutput { get; set; }
        public int OtherObjectId { get; set; }
        public int OtherSlot { get; set; }
        public int Slot { get; set; }
    }
}
