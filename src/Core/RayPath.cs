using System;
using Plukit.Base;

namespace Dornenor.Core {
    /// <summary>
    /// Lists the tiles that a line segment passes through.
    /// </summary>
    public static class RayPath {
        /// <summary>
        /// Appends to path every tile the segment from start to end crosses, in order, so that
        /// each tile shares a face with the one before it (one axis changes by one per step). The
        /// tile holding start is appended first only when includeStart is set; the tile holding
        /// end is always the last. Where the segment passes exactly through an edge or corner, X
        /// is stepped before Y before Z.
        /// </summary>
        public static void SingleStepLine(Vector3D start, Vector3D end, bool includeStart, Lyst<Vector3I> path) {
            var x = (int)Math.Floor(start.X);
            var y = (int)Math.Floor(start.Y);
            var z = (int)Math.Floor(start.Z);
            var endX = (int)Math.Floor(end.X);
            var endY = (int)Math.Floor(end.Y);
            var endZ = (int)Math.Floor(end.Z);

            if (includeStart) {
                path.Add(new Vector3I(x, y, z));
            }

            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var dz = end.Z - start.Z;

            var stepX = Math.Sign(dx);
            var stepY = Math.Sign(dy);
            var stepZ = Math.Sign(dz);

            // Fraction of the segment to travel to cross one whole tile on each axis, and the
            // fraction at which the next tile boundary on that axis is crossed.
            var deltaX = stepX != 0 ? Math.Abs(1.0 / dx) : double.PositiveInfinity;
            var deltaY = stepY != 0 ? Math.Abs(1.0 / dy) : double.PositiveInfinity;
            var deltaZ = stepZ != 0 ? Math.Abs(1.0 / dz) : double.PositiveInfinity;
            var nextX = stepX > 0 ? (x + 1 - start.X) * deltaX : stepX < 0 ? (start.X - x) * deltaX : double.PositiveInfinity;
            var nextY = stepY > 0 ? (y + 1 - start.Y) * deltaY : stepY < 0 ? (start.Y - y) * deltaY : double.PositiveInfinity;
            var nextZ = stepZ > 0 ? (z + 1 - start.Z) * deltaZ : stepZ < 0 ? (start.Z - z) * deltaZ : double.PositiveInfinity;

            var remaining = Math.Abs(endX - x) + Math.Abs(endY - y) + Math.Abs(endZ - z);
            while (remaining > 0) {
                if (nextX <= nextY && nextX <= nextZ && x != endX) {
                    x += stepX;
                    nextX += deltaX;
                } else if (nextY <= nextZ && y != endY) {
                    y += stepY;
                    nextY += deltaY;
                } else if (z != endZ) {
                    z += stepZ;
                    nextZ += deltaZ;
                } else if (x != endX) {
                    x += stepX;
                    nextX += deltaX;
                } else {
                    y += stepY;
                    nextY += deltaY;
                }
                path.Add(new Vector3I(x, y, z));
                remaining--;
            }
        }
    }
}
