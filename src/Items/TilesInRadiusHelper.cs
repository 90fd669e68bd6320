/*
 * Yields every integer position whose squared distance from center is at most radius squared,
 * looping y, then z, then x. Radius 1 gives center and its six face neighbours, radius 0 gives
 * center only, and a negative radius yields nothing.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Items
{
	internal sealed class TilesInRadiusHelper
	{
		public static IEnumerable<Vector3I> TilesInRadius(Vector3I center, int radius)
		{
			var r2 = radius * radius;
			for (var y = -radius; y <= radius; ++y) {
				for (var z = -radius; z <= radius; ++z) {
					for (var x = -radius; x <= radius; ++x) {
						var p = new Vector3I(x, y, z);
						if (p.LengthSquared() <= r2) {
							yield return p + center;
						}
					}
				}
			}
		}
	}
}
