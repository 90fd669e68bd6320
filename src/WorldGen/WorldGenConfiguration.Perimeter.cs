using System;
using Plukit.Base;
using Simplex;

namespace Dornenor.WorldGen {
	public partial class WorldGenConfiguration {
		/// <summary>
		/// Generation-time bits above the four stored path flags. MapData keeps only the low
		/// nibble of a PathMask, so these never reach the saved map. A perimeter cell lies on the
		/// ring around a structure footprint; a closed one is hemmed in on both sides and is left
		/// as it is; the direction bits index PerimeterDirections and point from the ring toward
		/// the footprint.
		/// </summary>
		internal const PathMask PerimeterFlag = (PathMask)0x10;
		internal const PathMask ClosedPerimeterFlag = (PathMask)0x20;
		internal const int PerimeterDirectionShift = 6;
		internal const PathMask PerimeterDirectionMask = (PathMask)0xc0;

		internal static readonly Vector2I[] PerimeterDirections = { new Vector2I(0, -1), new Vector2I(1, 0), new Vector2I(0, 1), new Vector2I(-1, 0) };

		static bool IsClosedPerimeter(PathMask pathCell) {
			return (pathCell & ClosedPerimeterFlag) == ClosedPerimeterFlag;
		}

		static bool IsInnerPerimeter(PathMask pathCell) {
			return (pathCell & PerimeterFlag) == PerimeterFlag && !IsClosedPerimeter(pathCell);
		}

		/// <summary>
		/// Walks from location along direction while the next cell is still on a perimeter and
		/// on the map, and returns the last perimeter cell: where the ring meets the footprint.
		/// A zero direction returns location.
		/// </summary>
		Vector2I FindPerimeterStart(Vector2I location, Vector2I direction) {
			if (direction == Vector2I.Zero) {
				return location;
			}

			var maxSteps = Math.Max(Size.X, Size.Y);

			for (var i = 0; i < maxSteps; ++i) {
				var next = location + direction;

				if (next.X < 0 || next.Y < 0 || next.X >= Size.X || next.Y >= Size.Y) {
					break;
				}

				if ((_pathMap[To1DSafe(next)] & PerimeterFlag) != PerimeterFlag) {
					break;
				}

				location = next;
			}

			return location;
		}

		/// <summary>
		/// Sets index to height, then ramps the terrain beyond it, in the direction leading from
		/// origin to index, back to the existing heights (see GetSmoothTargetIndex and
		/// WalkSmoothToTarget). The handler can stop the ramp before a cell is written. When
		/// origin and index are the same cell only index is set.
		/// </summary>
		void SmoothToTarget(Vector2I origin, Vector2I index, float height, NoiseSource heightJitterSource, SmoothToTargetHandler stepHandler) {
			_heightMap[To1DSafe(index)] = height;

			var direction = new Vector2I(Math.Sign(index.X - origin.X), Math.Sign(index.Y - origin.Y));

			if (direction == Vector2I.Zero) {
				return;
			}

			var target = GetSmoothTargetIndex(index, direction);
			target = target.Clamp(Vector2I.Zero, Size - Vector2I.One);

			// The clamp can leave the target off the line from index; then there is nothing to walk.
			var offset = target - index;
			if (Math.Sign(offset.X) != direction.X || Math.Sign(offset.Y) != direction.Y) {
				return;
			}
			if (direction.X != 0 && direction.Y != 0 && Math.Abs(offset.X) != Math.Abs(offset.Y)) {
				return;
			}

			WalkSmoothToTarget(index, target, direction, height, heightJitterSource, stepHandler);
		}
	}

	public static class PathMaskExtensions {
		/// <summary>
		/// The unit step, from a perimeter cell toward its structure footprint, held in the
		/// direction bits of the mask.
		/// </summary>
		public static Vector2I ToPerimeterDirection(this WorldGenConfiguration.PathMask pathCell) {
			var index = ((int)(pathCell & WorldGenConfiguration.PerimeterDirectionMask)) >> WorldGenConfiguration.PerimeterDirectionShift;
			return WorldGenConfiguration.PerimeterDirections[index];
		}
	}
}
