using System;
using Plukit.Base;

namespace Dornenor.Core {
    public static class VectorHelper {
        /// <summary>
        /// Turns vec by rotation quarter turns about Y, as TileConfiguration.RotatePosition does:
        /// each step takes (x, z) to (z, -x).
        /// </summary>
        public static Vector3D RotatePosition(uint rotation, Vector3D vec) {
            switch (rotation) {
                case 0:
                    return vec;
                case 1:
                    return new Vector3D(vec.Z, vec.Y, -vec.X);
                case 2:
                    return new Vector3D(-vec.X, vec.Y, -vec.Z);
                case 3:
                    return new Vector3D(-vec.Z, vec.Y, vec.X);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }
    }
}
