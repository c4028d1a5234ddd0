/*
 * Immutable double-precision vector for route geometry. It builds from and converts back to
 * Vector3Snapshot and offers dot and cross products and component-wise arithmetic.
 * default(MovementVector) is the zero vector.
 */
namespace Norretro.Bridge.Core.Safety;

using System;
using Norretro.Contracts.Factory;

/// <summary>
/// Double-precision vector for route geometry. The unit of a zero vector is zero, so callers can
/// detect a degenerate direction by its length.
/// </summary>
public readonly struct MovementVector
{
    public MovementVector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Float components widen to double exactly; a null snapshot throws when its X is read.
    /// </summary>
    public MovementVector(Vector3Snapshot value) : this(value.X, value.Y, value.Z) { }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    /// <summary>
    /// For (3, 4, 0) LengthSquared is 25 and Length is 5, so Unit is (0.6, 0.8, 0).
    /// </summary>
    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSquared);
    public MovementVector Unit => Length > 0 ? this / Length : default;

    /// <summary>
    /// Narrows each component to float, so digits beyond float precision are rounded off and a
    /// round trip need not give back the same vector.
    /// </summary>
    public Vector3Snapshot Snapshot() => new() { X = (float)X, Y = (float)Y, Z = (float)Z };

    public static double Dot(MovementVector a, MovementVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed product: Cross((1, 0, 0), (0, 1, 0)) gives 0*0-0*1 = 0, 0*0-1*0 = 0 and 1*1-0*0
    /// = 1, which is (0, 0, 1).
    /// </summary>
    public static MovementVector Cross(MovementVector a, MovementVector b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static MovementVector operator +(MovementVector a, MovementVector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static MovementVector operator -(MovementVector a, MovementVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static MovementVector operator *(MovementVector a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    /// <summary>
    /// Dividing by zero gives infinite or NaN components in double arithmetic rather than an
    /// exception. Unit avoids this by checking Length first.
    /// </summary>
    public static MovementVector operator /(MovementVector a, double k) => new(a.X / k, a.Y / k, a.Z / k);
}
