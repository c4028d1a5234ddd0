/*
 * Cargo data holders. The immutable reference ties a cargo id to the path cell where it was
 * observed. The mutable sample records item id, stack count and inc for a cargo id.
 */
namespace Norretro.Bridge.Core.Factory
{
    public sealed class BeltCargoReference
    {
        public BeltCargoReference(int cargoId, int observedPathCell)
        {
            CargoId = cargoId;
            ObservedPathCell = observedPathCell;
        }

        public int CargoId { get; }
        public int ObservedPathCell { get; }
    }

    public sealed class BeltCargoSample
    {
        public int CargoId { get; set; }
        public int ItemId { get; set; }
        public int StackCount { get; set; }
        public int Inc { get; set; }
    }
}
