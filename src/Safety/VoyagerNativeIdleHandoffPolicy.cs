/*
 * Decides whether the player body counts as physically at rest, as one boolean test over two walk
 * flags and several motion readings.
 */
using System;

namespace Norretro.Bridge.Core.Safety;

public static class VoyagerNativeIdleHandoffPolicy
{
    public const double MaximumResidualSpeed = 1.0e-5;
    /// <summary>
    /// Equals about MaximumResidualSpeed squared. TinySquared also rejects negative squared inputs.
    /// </summary>
    private const double MaximumResidualSquared = 1.0000000000000002e-10;

    private static bool TinySquared(double value) => value >= 0 && value <= MaximumResidualSquared;

    public static bool PhysicallyAtRest(
        bool actualWalk,
        bool frameWalk,
        double speed,
        double controllerVelocitySquared,
        double rigidVelocitySquared,
        double angularVelocitySquared,
        double verticalSpeed,
        double walkRtsVelocitySquared,
        double driftRtsVelocitySquared)
    {
        // (double)0.1f is slightly above 0.1, so a speed of exactly 0.1 passes. Vertical speed is
        // checked by absolute value, and the RTS squares must be exactly zero.
        return actualWalk && frameWalk &&
            speed >= 0 && speed <= (double)0.1f &&
            TinySquared(controllerVelocitySquared) &&
            TinySquared(rigidVelocitySquared) &&
            TinySquared(angularVelocitySquared) &&
            Math.Abs(verticalSpeed) <= MaximumResidualSpeed &&
            walkRtsVelocitySquared == 0 && driftRtsVelocitySquared == 0;
    }
}
