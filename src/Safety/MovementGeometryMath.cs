namespace Norretro.Bridge.Core.Safety;

using System;
using System.Linq;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;

public static class MovementGeometryMath
{
    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool ValidPoint(Vector3Snapshot? point) =>
        point is not null && Finite(point.X) && Finite(point.Y) && Finite(point.Z);

    public static double Clamp(double value, double minimum, double maximum) =>
        Math.Min(maximum, Math.Max(minimum, value));

    /// <summary>
    /// Every shape needs finite extents (the planner reads them for all shapes; a capsule's
    /// half-axis, a box's half-sizes) and a finite non-negative radius; a box also needs a
    /// non-zero finite rotation.
    /// </summary>
    public static bool ValidCollider(WalkingColliderSnapshot collider) =>
        collider is not null && collider.Shape is "sphere" or "capsule" or "box" &&
        ValidPoint(collider.Centre) && ValidPoint(collider.Extents) && Finite(collider.Radius) && collider.Radius >= 0 &&
        (collider.Shape != "box" || collider.Rotation is { } q &&
            Finite(q.W) && Finite(q.X) && Finite(q.Y) && Finite(q.Z) &&
            q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z > 0);

    /// <summary>
    /// Rotates by the normalised quaternion, or by its inverse.
    /// </summary>
    public static MovementVector Rotate(MovementVector vector, QuaternionSnapshot rotation, bool inverse)
    {
        var q = new MovementVector(rotation.X, rotation.Y, rotation.Z);
        var norm = Math.Sqrt(rotation.W * rotation.W + q.LengthSquared);
        var w = rotation.W / norm;
        q = (inverse ? q * -1 : q) / norm;
        var t = MovementVector.Cross(q, vector) * 2;
        return vector + t * w + MovementVector.Cross(q, t);
    }

    public static double SegmentPointDistance(MovementVector start, MovementVector end, MovementVector point)
    {
        var line = end - start;
        var t = line.LengthSquared > 0 ? Clamp(MovementVector.Dot(point - start, line) / line.LengthSquared, 0, 1) : 0;
        return (start + line * t - point).Length;
    }

    /// <summary>
    /// Smallest gap between the walker's body shapes, each a capsule along the local up at the
    /// position, and the collider; negative where they overlap.
    /// </summary>
    public static double BodyClearance(MovementGeometrySnapshot geometry, MovementVector position,
        WalkingColliderSnapshot obstacle)
    {
        var up = position.Unit;
        return geometry.Body.Min(shape => SegmentDistance(position + up * shape.LowerCentreHeight,
            position + up * shape.UpperCentreHeight, obstacle) - shape.Radius - obstacle.Radius);
    }

    /// <summary>
    /// The distance to each shape's core is convex along a segment, so a ternary search over the
    /// segment finds its minimum.
    /// </summary>
    private static double SegmentDistance(MovementVector start, MovementVector end, WalkingColliderSnapshot collider)
    {
        double low = 0, high = 1;
        for (var step = 0; step < 100; step++)
        {
            var a = low + (high - low) / 3;
            var b = high - (high - low) / 3;
            if (CoreDistance(start + (end - start) * a, collider) <= CoreDistance(start + (end - start) * b, collider))
                high = b;
            else
                low = a;
        }
        return CoreDistance(start + (end - start) * ((low + high) / 2), collider);
    }

    private static double CoreDistance(MovementVector point, WalkingColliderSnapshot collider)
    {
        var centre = new MovementVector(collider.Centre);
        if (collider.Shape == "sphere") return (point - centre).Length;
        var extent = new MovementVector(collider.Extents);
        if (collider.Shape == "capsule") return SegmentPointDistance(centre - extent, centre + extent, point);
        var local = Rotate(point - centre, collider.Rotation, true);
        return new MovementVector(Math.Max(Math.Abs(local.X) - extent.X, 0), Math.Max(Math.Abs(local.Y) - extent.Y, 0),
            Math.Max(Math.Abs(local.Z) - extent.Z, 0)).Length;
    }
}
