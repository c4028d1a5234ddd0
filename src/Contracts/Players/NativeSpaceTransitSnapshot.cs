/*
 * Position and velocity in universe coordinates, each as three separate doubles, plus a scalar
 * speed, a star id, warp flags and a float warp state, with no behavior of its own.
 */
namespace Norretro.Contracts.Players
{
    public sealed class NativeSpaceTransitSnapshot
    {
        public bool NativePaused { get; set; }
        public double Speed { get; set; }
        public int StarId { get; set; }
        public double UniverseX { get; set; }
        public double UniverseY { get; set; }
        public double UniverseZ { get; set; }
        public double VelocityX { get; set; }
        public double VelocityY { get; set; }
        public double VelocityZ { get; set; }
        public bool WarpCommand { get; set; }
        public float WarpState { get; set; }
        public bool Warping { get; set; }
    }
}
