/*
 * Decides whether a parentless root pose is a pure uniform shrink about the origin and, if so,
 * returns that scale factor. Any other pose gives null, so callers cannot act on a pose that is
 * only partly understood.
 */
using System;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    public static class NativeLocalWalkRootPosePolicy
    {
        /// <summary>
        /// Returns the shared scale when it lies in (0, 1) and is within about 5.8e-6 of 1. It
        /// returns null for a parented root, any missing value, an offset, a rotation other than
        /// identity, or a matrix that does not match. A null pose throws.
        /// </summary>
        public static float? UniformContractionScale(NativePlanetTerrainPhysicsSnapshot pose)
        {
            if (pose == null) throw new ArgumentNullException("pose");
            var scale = pose.RootLocalScale;
            var worldScale = pose.RootWorldLossyScale;
            var matrix = pose.RootLocalToWorldMatrix;
            // Tests are exact float comparisons with no tolerance. A root whose parent state is
            // unknown (null) is rejected, as is one with a parent.
            if (pose.RootHasParent != false || scale == null || worldScale == null ||
                pose.RootLocalPosition == null || pose.RootWorldPosition == null ||
                pose.RootLocalPosition.X != 0f || pose.RootLocalPosition.Y != 0f ||
                pose.RootLocalPosition.Z != 0f || pose.RootWorldPosition.X != 0f ||
                pose.RootWorldPosition.Y != 0f || pose.RootWorldPosition.Z != 0f ||
                pose.RootLocalRotation == null || pose.RootWorldRotation == null ||
                pose.RootLocalRotation.X != 0f || pose.RootLocalRotation.Y != 0f ||
                pose.RootLocalRotation.Z != 0f || pose.RootLocalRotation.W != 1f ||
                pose.RootWorldRotation.X != 0f || pose.RootWorldRotation.Y != 0f ||
                pose.RootWorldRotation.Z != 0f || pose.RootWorldRotation.W != 1f ||
                scale.X <= 0f || scale.X >= 1f ||
                scale.Y != scale.X || scale.Z != scale.X ||
                worldScale.X != scale.X || worldScale.Y != scale.X || worldScale.Z != scale.X ||
                matrix == null || matrix.Count != 16) return null;
            var d = scale.X - 1f;
            var squaredResidual = d * d;
            // For scale 0.999999, d is -1e-6 and 3·d² is 3e-12, which is accepted. For 0.9999,
            // 3·d² is 3e-8, which is rejected.
            if (!(squaredResidual + squaredResidual + squaredResidual < 9.9999994E-11f)) return null;
            for (var i = 0; i < 16; i++)
            {
                // The matrix must be diagonal: entries 0, 5 and 10 equal the scale, entry 15 is 1
                // and every other entry is 0. This holds in either row-major or column-major
                // order.
                var expected = i == 0 || i == 5 || i == 10 ? scale.X :
                    i == 15 ? 1f : 0f;
                if (matrix[i] != expected) return null;
            }
            return scale.X;
        }
    }
}
