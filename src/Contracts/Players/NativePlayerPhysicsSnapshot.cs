/*
 * Player physics reading that nests a ground-contact reading and holds several velocities as
 * Vector3Snapshot values. Engine settings are nullable, so an unread value differs from false or
 * zero, while QueuedOrderCount is a plain int that reads zero when unset.
 */
namespace Norretro.Contracts.Players
{
    using Norretro.Contracts.Factory;

    public sealed class NativePlayerPhysicsSnapshot
    {
        public bool? AutoSimulation { get; set; }
        public bool? AutoSyncTransforms { get; set; }
        public bool? CollidersComplete { get; set; }
        public bool? CollidersTruncated { get; set; }
        public string? CollisionDetectionMode { get; set; }
        public string? Constraints { get; set; }
        public string ControllerMovementStateInFrame { get; set; }
        public float? ControllerVerticalSpeed { get; set; }
        public bool? CurrentOrderPresent { get; set; }
        public bool? DetectCollisions { get; set; }
        /// <summary>
        /// The five velocity members are not initialized and stay null until assigned, even though
        /// their type is non-nullable.
        /// </summary>
        public Vector3Snapshot DriftManualVelocity { get; set; }
        public Vector3Snapshot DriftRtsVelocity { get; set; }
        public float? FixedDeltaTimeSeconds { get; set; }
        /// <summary>
        /// Nested contact reading, which is null when none was captured.
        /// </summary>
        public NativePlayerGroundContactSnapshot? GroundContact { get; set; }
        public bool? IsKinematic { get; set; }
        public int QueuedOrderCount { get; set; }
        public bool? SameDefaultPhysicsScene { get; set; }
        public string SimulationMode { get; set; }
        public string State { get; set; }
        public bool? UseGravity { get; set; }
        public Vector3Snapshot Velocity { get; set; }
        public Vector3Snapshot WalkManualVelocity { get; set; }
        public Vector3Snapshot WalkRtsVelocity { get; set; }
    }
}
