/*
 * Player state at one game tick: life and movement flags, position and speed, core energy, queues
 * and buffers of untyped entries, and optional nested readings for drones, energy, physics and
 * space transit. A nullable StateHash sits beside an int StateHashVersion, which reads zero when
 * unset.
 */
namespace Norretro.Contracts.Players
{
    using System.Collections.Generic;
    using Norretro.Contracts.Factory;

    public sealed class PlayerStateSnapshot
    {
        public bool AutoManageResearchItems { get; set; }
        public long CapturedAtGameTick { get; set; }
        public ConstructionDroneSnapshot ConstructionDrones { get; set; }
        public double CoreEnergy { get; set; }
        /// <summary>
        /// HandcraftQueue and MechaResearchItemBuffer start as empty lists, so they can be
        /// enumerated without a null check unless they are replaced with null.
        /// </summary>
        public List<object> HandcraftQueue { get; set; } = new();
        /// <summary>
        /// Untyped and nullable, so readers must test both for null and for the runtime type.
        /// </summary>
        public object? InHandItem { get; set; }
        public bool IsAlive { get; set; }
        public bool IsFlying { get; set; }
        public bool IsOnPlanet { get; set; }
        public bool IsSailing { get; set; }
        public List<object> MechaResearchItemBuffer { get; set; } = new();
        public string MovementState { get; set; }
        public NativeLocalControlEnergySnapshot? NativeLocalControlEnergy { get; set; }
        public NativePlayerPhysicsSnapshot? NativePhysics { get; set; }
        public int PlanetId { get; set; }
        public Vector3Snapshot Position { get; set; }
        public string? SessionId { get; set; }
        public NativeSpaceTransitSnapshot? SpaceTransit { get; set; }
        public float Speed { get; set; }
        public string? StateHash { get; set; }
        public int StateHashVersion { get; set; }
    }
}
