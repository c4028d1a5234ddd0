/*
 * Data shapes for belt build occupancy checks. An obstacle pairs an object id with its position. A
 * failure records a reason, the index of the planned element involved and the object id.
 */
namespace Norretro.Bridge.Core.Factory
{
    public readonly struct BeltBuildObstacle
    {
        public BeltBuildObstacle(
            int objectId,
            Contracts.Factory.Vector3Snapshot position)
        {
            ObjectId = objectId;
            Position = position;
        }

        public int ObjectId { get; }
        public Contracts.Factory.Vector3Snapshot Position { get; }
    }

    public sealed class BeltBuildOccupancyFailure
    {
        /// <summary>
        /// Internal constructor, so code outside this assembly can read failures but can't create
        /// them.
        /// </summary>
        internal BeltBuildOccupancyFailure(
            string reason,
            int plannedIndex,
            int objectId)
        {
            Reason = reason;
            PlannedIndex = plannedIndex;
            ObjectId = objectId;
        }

        public string Reason { get; }
        public int PlannedIndex { get; }
        public int ObjectId { get; }
    }
}
