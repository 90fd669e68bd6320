using Plukit.Base;

namespace Dornenor.Core {
    /// <summary>
    /// Tables over the six faces. Rotations[r][a] is the face of an unrotated model that ends up
    /// facing world axis a once the tile is turned r quarter turns about Y (the turn that
    /// TileConfiguration.RotatePosition applies: rotation 1 takes +X to -Z). Axis.None maps to
    /// itself.
    /// </summary>
    public static class AxisHelper {
        /// <summary>The six faces in index order, 0..5.</summary>
        public static readonly Axis[] Values = {
            Axis.PositiveX, Axis.NegativeX, Axis.PositiveY, Axis.NegativeY, Axis.PositiveZ, Axis.NegativeZ
        };

        public static readonly Axis[][] Rotations = {
            new[] { Axis.PositiveX, Axis.NegativeX, Axis.PositiveY, Axis.NegativeY, Axis.PositiveZ, Axis.NegativeZ, Axis.None },
            new[] { Axis.PositiveZ, Axis.NegativeZ, Axis.PositiveY, Axis.NegativeY, Axis.NegativeX, Axis.PositiveX, Axis.None },
            new[] { Axis.NegativeX, Axis.PositiveX, Axis.PositiveY, Axis.NegativeY, Axis.NegativeZ, Axis.PositiveZ, Axis.None },
            new[] { Axis.NegativeZ, Axis.PositiveZ, Axis.PositiveY, Axis.NegativeY, Axis.PositiveX, Axis.NegativeX, Axis.None },
        };
    }
}
