using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Lighting {
	public sealed partial class LightingManager {
		/// <summary>
		/// The sun grid: 7 chunks (56 tiles) in X and Z, 4 chunks (32 tiles) in Y, the lit chunk
		/// at the bottom centre (tiles 24..31 in X and Z, 0..7 in Y), as the sun rays were laid
		/// out in the constructor.
		/// </summary>
		private const int SunGridWidth = 56;
		private const int SunGridLayer = 56 * 56;
		private const int SunGridChunksY = 4;

		/// <summary>
		/// Sun level of every tile of a chunk, from how many of the sun rays leave it unblocked:
		/// a ray blocked within RayLightMinRange gives nothing, one blocked between the min and
		/// max range gives the share of that span it got through, one that gets out gives all.
		/// Solid tiles get 0. Null when the whole chunk is solid.
		/// </summary>
		private unsafe TileSun[] BuildRayChunk(ComputeState state, ChunkKey key, IChunkFacade facade) {
			var solid = state.RaySolid;
			fixed (bool* solidp = solid) {
				facade.ReadSolid(key, solidp, 0, cl, cl * cl);
			}
			var allSolid = true;
			for (var i = 0; i < solid.Length; i++) {
				if (!solid[i]) {
					allSolid = false;
					break;
				}
			}
			if (allSolid) {
				return null;
			}

			var origin = key.Vector3I();
			var solids = state.RaySolids;
			var radius = SunLightSolidChunksRadius;
			if (facade.SupportsPrefetching()) {
				for (var cy = 0; cy < SunGridChunksY; cy++) {
					for (var cz = -radius; cz <= radius; cz++) {
						for (var cx = -radius; cx <= radius; cx++) {
							facade.PrefetchChunk(new ChunkKey(origin + new Vector3I(cx * cl, cy * cl, cz * cl)));
						}
					}
				}
			}
			fixed (bool* solidsp = solids) {
				for (var cy = 0; cy < SunGridChunksY; cy++) {
					for (var cz = -radius; cz <= radius; cz++) {
						for (var cx = -radius; cx <= radius; cx++) {
							var offset = (cx + radius) * cl + (cz + radius) * cl * SunGridWidth + cy * cl * SunGridLayer;
							facade.ReadSolid(new ChunkKey(origin + new Vector3I(cx * cl, cy * cl, cz * cl)), solidsp, offset, SunGridWidth, SunGridLayer);
						}
					}
				}
			}

			var result = Allocator.TileSunAllocator.AllocateDirty();
			var span = RayLightMaxRange - RayLightMinRange;
			var data = _sunRaysData.Internal;
			for (var y = 0; y < cl; y++) {
				for (var z = 0; z < cl; z++) {
					for (var x = 0; x < cl; x++) {
						var tile = x + z * cl + y * cl * cl;
						if (solid[tile]) {
							result[tile].Lighting = 0;
							continue;
						}
						var source = (x + radius * cl) + (z + radius * cl) * SunGridWidth + y * SunGridLayer;
						var total = 0f;
						for (var r = 0; r < _sunRays.Length; r++) {
							var ray = _sunRays[r];
							var lengths = _sunRayLengths[r].Value;
							var reach = 1f;
							for (var step = 0; step < ray.Value; step++) {
								var index = source + data[ray.Key + step];
								if (index < 0 || index >= solids.Length) {
									break;
								}
								if (solids[index]) {
									var distance = lengths[step];
									reach = distance <= RayLightMinRange ? 0f : Math.Min(1f, (distance - RayLightMinRange) / span);
									break;
								}
							}
							total += reach;
						}
						var level = total * _sunRayFactor;
						result[tile].Lighting = (byte)Math.Max(0, Math.Min(255, (int)(level * 255f + 0.5f)));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Bounce light of one tile: its own sun light, plus, for every bounce ray that hits a
		/// solid tile, the sun light in front of that tile tinted by its colour, averaged over all
		/// rays and weakened by SecondaryLightRatio. The tile's sun level goes into alpha.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		private unsafe RootedColor RayCast(int sidx, bool* solidsp, TileSun* sunp, short* raybase, Vector4F* tileColors) {
			var rays = _bounceRays;
			var lenghts = _bounceRayLenghts;
			var r = 0f;
			var g = 0f;
			var b = 0f;
			for (var i = 0; i < rays.Length; ++i) {
				var ray = rays[i];
				var offset = &raybase[ray.Offset];
				var previous = 0;
				for (var j = 0; j < ray.Length; ++j) {
					var index = offset[j];
					if (solidsp[index]) {
						var light = ColorMath.ColorByteToPreLinearFloat[sunp[previous].Lighting] * lenghts[ray.DataStartOffset + j];
						var color = tileColors[sidx + index];
						r += light * color.X;
						g += light * color.Y;
						b += light * color.Z;
						break;
					}
					previous = index;
				}
			}
			var bounce = _bounceRaysFactor / SecondaryLightRatio;
			var own = ColorMath.ColorByteToPreLinearFloat[sunp->Lighting] * PrimaryLightRatio;
			return ColorMath.NormalizeWithColorBleedFromLinearFloatToRootedColorExplicitAlpha(
				own + r * bounce,
				own + g * bounce,
				own + b * bounce,
				sunp->Lighting);
		}
	}
}
