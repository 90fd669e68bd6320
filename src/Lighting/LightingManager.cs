/*
 * Computes per-chunk bounce lighting, and ray lighting through BuildRayChunk, reading all chunk
 * data through an IChunkFacade. The constructor builds the ray tables once. Bounce rays are short
 * offsets in a 24-wide grid, traced along randomly jittered sphere directions. Sun rays are int
 * offsets in a 56-wide grid, kept only for directions at or above the horizon and cut off past 24
 * tiles. BuildBounce1Chunk copies a chunk and its 26 neighbours into the 24 by 24 by 24 buffers of
 * a ComputeState. It then marks tiles near non-open tiles as active and ray-casts only the active,
 * non-solid tiles of the centre chunk. Each call overwrites the ComputeState, so one instance must
 * not serve two calls at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Trace;
using Dornenor.WorldGen;

namespace Dornenor.Lighting {
	public sealed partial class LightingManager {
		/// <summary>
		/// Chunk reads keyed by chunk; PrefetchChunk is called only when SupportsPrefetching
		/// returns true.
		/// </summary>
		public interface IChunkFacade {
			bool PrefetchChunk(ChunkKey key);
			void ReadTiles(ChunkKey key, Tile[] tiles);
			void ReadRayLighting(ChunkKey key, TileSun[] lighting);
			unsafe void ReadSolid(ChunkKey key, bool* buffer, int offset, int zstride, int ystride);
			bool SupportsPrefetching();
			void ReadTiles(ChunkKey key, Tile[] tiles, int offset, int zstride, int ystride);
			bool ReadTile(Vector3I position, out Tile tile);
		}

		/// <summary>
		/// One bounce ray: its start in _boundRaysData, its start in _bounceRayLenghts, and its
		/// step count.
		/// </summary>
		private struct RayEntry {
			public readonly int Offset;
			public readonly int DataStartOffset;
			public readonly int Length;

			public RayEntry(int offset, int dataStartOffset, int length) {
				Offset = offset;
				DataStartOffset = dataStartOffset;
				Length = length;
			}
		}

		public struct RaySum {
			public float NegativeX;
			public float NegativeY;
			public float NegativeZ;
			public float PositiveX;
			public float PositiveY;
			public float PositiveZ;

			public void Zero() {
				NegativeX = 0f;
				NegativeY = 0f;
				NegativeZ = 0f;
				PositiveX = 0f;
				PositiveY = 0f;
				PositiveZ = 0f;
			}
		}

		public const int Bounce1RayChunkRadius = 1;
		public const int SunLightSolidChunksRadius = 3;

		private const float RayLightMinRange = 16f;
		private const float RayLightMaxRange = 24f;
		private const float PrimaryLightRatio = 1f;
		private const float SecondaryLightRatio = 4f;
		private const float EmissiveLightRatio = 0.25f;
		private readonly float _bounceRaysFactor;
		private readonly RayEntry[] _bounceRays;
		private readonly Lyst<short> _boundRaysData;
		private readonly float[] _bounceRayLenghts;

		private readonly float _sunRayFactor;
		private readonly Wrapper<float[]>[] _sunRayLengths;
		private readonly KeyValuePair<int, int>[] _sunRays;
		private readonly Lyst<int> _sunRaysData;

		/// <summary>
		/// Boxes in tiles: ray lighting spans 3 chunks in X and Z and 0 to 3 chunks upward in Y;
		/// bounce lighting spans 1 chunk on every axis.
		/// </summary>
		public static ChunkGenerationLevelDependencyBox RayLightedChunkRegion = new ChunkGenerationLevelDependencyBox(new Vector3I(-3, 0, -3) * 8, new Vector3I(3, 3, 3) * 8);
		public static ChunkGenerationLevelDependencyBox BounceLightedChunkRegion = new ChunkGenerationLevelDependencyBox(new Vector3I(-1, -1, -1) * 8, new Vector3I(1, 1, 1) * 8);

		private const int SunRayLengthMax = 24;
		private const int BouncRayLengthMax = 8;

		/// <summary>
		/// A chunk is 8 tiles on a side, the bounce grid is three chunks (24) per side, and 576 is
		/// one 24 by 24 layer.
		/// </summary>
		private const int cl = 8; // chunk length
		private const int width = 3;
		private const int rcl = 8;
		private const int drcl = 24; // rcl * 3;
		private const int drcldrcl = 576;

		public LightingManager() {
			// Seeding from the clock makes the jitter, and so the bounce ray paths, differ between
			// runs.
			var rayDirections = SphereMaker.BuildPointSphere(3);
			_boundRaysData = new Lyst<short>();

			var numbers = new DeterministicRandom();
			numbers.Reseed(Environment.TickCount);

			var rayEntries = new List<RayEntry>();
			var data = new Lyst<float>();
			var rayPath = new Lyst<Vector3I>();
			Vector3D halfOffset;
			Vector3D randomOffset;
			Vector3D direction;
			Func<int, int, int, short> toIndex;
			short[] rayData;
			float[] rayLenghts;

			foreach (var directionV in rayDirections) {
				direction = new Vector3D(directionV);
				// Both ends of each path are jittered by a point in a sphere scaled by 0.5, around
				// the tile centre.
				randomOffset = numbers.NextVector3DInSphere() * 0.5;
				halfOffset = numbers.NextVector3DInSphere() * 0.5;

				rayPath.ClearDontZero();
				RayPath.SingleStepLine(new Vector3D(0.5) + randomOffset, direction * BouncRayLengthMax + new Vector3D(0.5) + halfOffset, false, rayPath);

				// Converts a step relative to the start tile into a grid offset x + 24z + 576y;
				// (1, 2, -1) gives 1 - 24 + 1152 = 1129. Offsets may be negative because they are
				// added to the caster's own index.
				toIndex = (x, y, z) => {
					var indc = x + z * drcl + y * drcldrcl;
					if (indc < short.MinValue || indc > short.MaxValue) {
						throw new Exception();
					}
					return (short)indc;
				};

				rayData = new short[rayPath.Count];
				rayLenghts = new float[rayPath.Count];
				for (var i = 0; i < rayData.Length; i++) {
					rayData[i] = toIndex(rayPath[i].X, rayPath[i].Y, rayPath[i].Z);
					// Every step weighs 1, so emissive light gathered along a bounce ray does not
					// fall off with distance.
					rayLenghts[i] = 1f;
				}
				var offset = _boundRaysData.Count;
				_boundRaysData.AddAll(rayData);

				var dataOffset = data.Count;
				data.AddAll(rayLenghts);
				rayEntries.Add(new RayEntry(offset, dataOffset, rayData.Length));
			}
			// The list's backing array; rays reach it only through DataStartOffset and Length.
			_bounceRayLenghts = data.Internal;
			_bounceRays = rayEntries.ToArray();
			// Keeps the averaging factor finite when no directions were produced.
			if(rayEntries.Count > 0) {
			_bounceRaysFactor = 1f / rayEntries.Count;
			} else {
				_bounceRaysFactor = 1f;
			}

			_sunRaysData = new Lyst<int>();
			var sunVectors = SphereMaker.BuildPointSphere(2);
			// Sorted by descending Y, so the sun tables start with the most upward directions.
			sunVectors.Sort((a, b) => -a.Y.CompareTo(b.Y));
			var values = new List<KeyValuePair<int, int>>();
			var lengths = new List<Wrapper<float[]>>();
			var rayPos = new Lyst<Vector3I>();
			foreach (var sunVector in sunVectors) {
				// Adding 0.7 to Y before normalising tilts every direction upward; those still
				// below the horizon are dropped.
				var sunDirection = new Vector3D(sunVector.X, sunVector.Y + 0.7, sunVector.Z).Normalized();
				if (sunDirection.Y < 0.0) {
					continue;
				}

				var end = sunDirection * SunRayLengthMax;
				rayPos.ClearDontZero();
				RayPath.SingleStepLine(new Vector3D(0.5), end + new Vector3D(0.5), false, rayPos);

				var count = 0;
				// Keeps the leading steps within 24 tiles of the origin and stops at the first one
				// beyond.
				for (var i = 0; i < rayPos.Count; i++) {
					if (rayPos[i].ToVector3F().Length() > RayLightMaxRange) {
						break;
					}
					count = i + 1;
				}

				Func<int, int, int, int> toSunIndex = (x, y, z) => x + z * 56 + y * 56 * 56;

				var sunRayData = new int[count];
				var sunRayLengths = new float[count];
				for (var i = 0; i < count; i++) {
					sunRayData[i] = toSunIndex(rayPos[i].X, rayPos[i].Y, rayPos[i].Z);
					// Unlike bounce rays, each sun step stores its true distance from the start.
					sunRayLengths[i] = rayPos[i].ToVector3F().Length();
				}

				var offset = _sunRaysData.Count;
				_sunRaysData.AddAll(sunRayData);
				values.Add(new KeyValuePair<int, int>(offset, sunRayData.Length));
				lengths.Add(new Wrapper<float[]>(sunRayLengths));
			}

			_sunRayFactor = 1f / values.Count;
			_sunRays = values.ToArray();
			_sunRayLengths = lengths.ToArray();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		private static int Bounce1ChunkSourceIdx(int y, int z) {
			return rcl + ((rcl + z) * drcl) + ((rcl + y) * drcldrcl);
		}

		private unsafe Pair<TileLight[], TileLight[]> BuildBounce1Chunk(ComputeState state, ChunkKey key, IChunkFacade facade) {
			using (new TraceScope(TraceKeys.LightingManagerBuildBounce1Chunk)) {
				var sc = state.BounceSolid;
				var tsc = state.BounceSolids;
				var tsro = state.BounceOpen;
				var tsa = state.BounceActiveRegion;
				var tsl = state.BounceLightLevels;
				var tsca = state.BounceTileColors;
				var esca = state.BounceTileEmissives;
				var dt = state.BounceTiles;
				var dl = state.BounceLighting;
				var et = state.BounceEmittingTile;

				// Solid flags are read as x fastest, then z by 8, then y by 64. If no tile is
				// open, nothing is computed and both arrays come back null.
				var allSolid = true;
				fixed (bool* scp = sc) {
					facade.ReadSolid(key, scp, 0, rcl, cl * cl);
				}
				for (var i = 0; i < sc.Length; i++) {
					if (!sc[i]) {
						allSolid = false;
						break;
					}
				}

				if (allSolid) {
					return default(Pair<TileLight[], TileLight[]>);
				}

				var worldOffset = key.Vector3I();

				// Loop variables are crossed: z steps world X and x steps world Z, matching the
				// index math below.
				if (facade.SupportsPrefetching()) {
					for (var y = -1; y <= 1; y++) {
						for (var x = -1; x <= 1; x++) {
							for (var z = -1; z <= 1; z++) {
								var pos = worldOffset;
								pos.X += z * 8;
								pos.Y += y * 8;
								pos.Z += x * 8;
								var prefetchKey = new ChunkKey(pos);
								facade.PrefetchChunk(prefetchKey);
							}
						}
					}
				}

				for (var y = -1; y <= 1; y++) {
					for (var x = -1; x <= 1; x++) {
						for (var z = -1; z <= 1; z++) {
							var pos = worldOffset;
							pos.X += z * 8;
							pos.Y += y * 8;
							pos.Z += x * 8;
							var chunkKey = new ChunkKey(pos);
							var value = chunkKey.ToWorldCoordinate(0);
							facade.ReadTiles(chunkKey, dt);

							for (var i = 0; i < 8; i++) {
								for (var j = 0; j < 8; j++) {
									// Neighbour (x, y, z) lands 8 tiles per step from the centre
									// block; ztileidx reads the source chunk in the same x, z, y
									// order.
									var idx = ((z * 8) + Bounce1ChunkSourceIdx((y * 8) + i, (x * 8) + j));
									var ztileidx = (j * 8) + (i * 8 * 8);

									for (var k = 0; k < 8; k++) {
										var idz = k + idx;

										var conf = dt[k + ztileidx].Configuration;
										// A compound filler takes the lighting configuration of
										// the tile its offset points to, found by world position.
										// If ReadTile returns false, the filler's own
										// configuration stays.
										if (conf.CompoundFiller) {
											var off = conf.CompoundOffset(dt[k + ztileidx]);
											off.X += k + value.X;
											off.Y += i + value.Y;
											off.Z += j + value.Z;

											Tile par;
											if (facade.ReadTile(off, out par)) {
												conf = par.Configuration.LightingConfiguration(par, dt[k + ztileidx]);
											}
										}

										tsc[idz] = conf.Solid;
										tsro[idz] = conf.Open;
										et[idz] = conf.LightEmitter;
										tsca[idz] = conf.LightingColor;
										esca[idz] = conf.EmissiveColorPreLighted;
									}
								}
							}
							facade.ReadRayLighting(chunkKey, dl);

							// A row of 8 x values is contiguous in both layouts, so it is copied
							// as eight consecutive TileSun values.
							fixed (TileSun* tslp = tsl) {
								fixed (TileSun* dlp = dl) {
									for (var i = 0; i < 8; i++) {
										for (var j = 0; j < 8; j++) {
											var writeidx = ((z * 8) + Bounce1ChunkSourceIdx((y * 8) + i, (x * 8) + j));
											var readidx = (j * 8) + (i * 8 * 8);
											var trpdst = &tslp[writeidx];
											var trpsrc = &dlp[readidx];
											
											*trpdst = *trpsrc;
											trpdst[1] = trpsrc[1];
											trpdst[2] = trpsrc[2];
											trpdst[3] = trpsrc[3];
											trpdst[4] = trpsrc[4];
											trpdst[5] = trpsrc[5];
											trpdst[6] = trpsrc[6];
											trpdst[7] = trpsrc[7];
										}
									}
								}
							}
						}
					}
				}

				TileLight[] emiiveTileLights = null;
				// Cleared, so solid tiles, which are skipped below, keep zero lighting.
				var lighting = Allocator.TileLightAllocator.AllocateCleared();
				fixed (TileSun* tslp = tsl) {
					fixed (bool* etp = et) {
						fixed (bool* tscp = tsc) {
							fixed (Vector4F* tscap = tsca) {
								fixed (Vector4F* tescap = esca) {
									fixed (bool* tsap = tsa) {
										fixed (bool* tsrop = tsro) {
											fixed (short* br = _boundRaysData.Internal) {
												// The emissive array exists only if some tile
												// anywhere in the 24-cube emits; otherwise null is
												// returned in its place.
												for (var g = et.Length; --g >= 0;) {
													if (etp[g]) {
														emiiveTileLights = Allocator.TileLightAllocator.AllocateCleared();
														break;
													}
												}

												// Covers the centre chunk plus a one-tile shell. A
												// tile is active when any of its 27 neighbours,
												// itself included, is not open. Here i is Y, j is Z
												// and k is X, and ±24 in the index is a Z step.
												for (var i = -1; i <= 8; i++) {
													for (var j = -1; j <= 8; j++) {
														// 24 == rcl * 3
														var baseIdx = Bounce1ChunkSourceIdx(i, j);
														for (var k = -1; k <= 8; k++) {
															var idz = k + baseIdx;
															var active = false;
															for (var m = 0 - 1; m <= 0 + 1; m++) {
																var ahead = k + Bounce1ChunkSourceIdx(i + m, j);
																active |= !tsrop[ahead - rcl * 3 - 1] || !tsrop[ahead - rcl * 3] || !tsrop[ahead - rcl * 3 + 1] || !tsrop[ahead - 1] || !tsrop[ahead] || !tsrop[ahead + 1] ||
																		 !tsrop[ahead + rcl * 3 - 1] || !tsrop[ahead + rcl * 3] || !tsrop[ahead + rcl * 3 + 1];
															}
															tsap[idz] = active;
														}
													}
												}

												for (var j = 0; j < 8; j++) {
													for (var k = 0; k < 8; k++) {
														var baseIdx = Bounce1ChunkSourceIdx(j, k);
														var idz = k * 8 + j * 8 * 8;
														for (var l = 0; l < 8; l++) {
															var lid = l + baseIdx;
															if (tscp[lid]) {
																continue;
															}

															var idx = l + idz;
															var sunLevel = tslp[lid];
															// An inactive tile has only open tiles around it, so
															// it takes its sun ray value directly instead of
															// casting rays.
															if (!tsap[lid]) {
																lighting[idx].Lighting = ColorMath.FromRayColorToRootedColor(sunLevel.Lighting);
																continue;
															}

															var solidpas = &tscp[lid];
															var slevel = &tslp[lid];
															// The pointers sit at the tile's own grid entry, so
															// relative ray offsets index around it. Results go
															// out in x + 8z + 64y order.
															lighting[idx].Lighting = RayCast(lid, solidpas, slevel, br, tscap);
															if (emiiveTileLights != null) {
																var emitting = &etp[lid];
																emiiveTileLights[idx].Lighting = RayCastEmissive(lid, solidpas, emitting, br, tescap);
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}

				return new Pair<TileLight[], TileLight[]>(lighting, emiiveTileLights);
			}
		}

		/// <summary>
		/// Walks each bounce ray, adding the emissive colour of each emitting tile passed times its
		/// step weight. A ray stops after its first solid tile, which still counts. The sum is
		/// averaged over all rays, the tile's own emission is added if it emits, and the total is
		/// scaled by 0.25.
		/// </summary>
		private unsafe RootedColor RayCastEmissive(int sidx, bool* solidsp, bool* emittingTilep, short* raybase, Vector4F* tileEmisiiveColors) {
			var rays = _bounceRays;
			var factor = _bounceRaysFactor;
			var lenghts = _bounceRayLenghts;
			var len = rays.Length;
			var r = 0f;
			var g = 0f;
			var b = 0f;
			for (var i = 0; i < len; ++i) {
				var ray = rays[i];
				var steps = ray.Length;
				var offset = &raybase[ray.Offset];
				for (var j = 0; j < steps; ++j) {
					var index = offset[j];
					if (emittingTilep[index]) {
						// Flags are read relative to the tile but colours through the grid base,
						// so the absolute index is rebuilt here.
						var tilePosition = sidx + offset[j];
						var color = tileEmisiiveColors[tilePosition] * lenghts[ray.DataStartOffset + j];
						r += color.X;
						g += color.Y;
						b += color.Z;
					}

					if (solidsp[index]) {
						break;
					}
				}
			}
			r *= factor;
			g *= factor;
			b *= factor;
			if (*emittingTilep) {
				var ec = tileEmisiiveColors[sidx];
				r += ec.X;
				g += ec.Y;
				b += ec.Z;
			}
			r *= EmissiveLightRatio;
			g *= EmissiveLightRatio;
			b *= EmissiveLightRatio;
			return ColorMath.NormalizeWithColorBleedFromLinearFloatToRootedColorExplicitAlpha(r, g, b, 0);
		}

		public Pair<TileLight[], TileLight[]> DetermineBounceLighting(ComputeState state, ChunkKey key, IChunkFacade facade) {
			return BuildBounce1Chunk(state, key, facade);
		}

		public TileSun[] DetermineRayValues(ComputeState state, ChunkKey key, IChunkFacade facade) {
			return BuildRayChunk(state, key, facade);
		}

		/// <summary>
		/// Puts each ray value in the A channel of a TileLight and returns the TileSun array to its
		/// allocator. All 512 entries are written, so a dirty allocation is enough. Null from
		/// BuildRayChunk passes through.
		/// </summary>
		public TileLight[] DetermineRayLighting(ComputeState state, ChunkKey key, IChunkFacade facade) {
			var chunk = BuildRayChunk(state, key, facade);
			if (chunk == null) {
				return null;
			}
			var list = Allocator.TileLightAllocator.AllocateDirty();
			for (var i = 0; i < 512; i++) {
				var tileLight = default(TileLight);
				tileLight.Lighting.A = chunk[i].Lighting;
				list[i] = tileLight;
			}
			Allocator.TileSunAllocator.Release(ref chunk);
			return list;
		}

		/// <summary>
		/// 13824 entries hold the 24-cube bounce grid and 512 entries a single chunk. Callers must
		/// copy results out before reusing the instance.
		/// </summary>
		public sealed class ComputeState {
			public readonly bool[] BounceActiveRegion;
			public readonly bool[] BounceEmittingTile;
			public readonly TileSun[] BounceLightLevels;
			public readonly TileSun[] BounceLighting;
			public readonly bool[] BounceSolid;
			public readonly bool[] BounceSolids;
			public readonly bool[] BounceOpen;
			public readonly Vector4F[] BounceTileColors;
			public readonly Vector4F[] BounceTileEmissives;
			public readonly Tile[] BounceTiles;
			public readonly bool[] RaySolid;
			public readonly bool[] RaySolids;
			public readonly bool[] RayStop;
			public readonly Tile[] RayTiles;
			public readonly float[] Totals;
			public readonly byte[] CellRayLength;

			public ComputeState() {
				RaySolids = new bool[100352];
				RayStop = new bool[512];
				RaySolid = new bool[512];
				RayTiles = new Tile[100352];
				BounceSolid = new bool[512];
				BounceSolids = new bool[13824];
				BounceOpen = new bool[13824];
				BounceActiveRegion = new bool[13824];
				BounceLightLevels = new TileSun[13824];
				BounceTileColors = new Vector4F[13824];
				BounceTileEmissives = new Vector4F[13824];
				BounceTiles = new Tile[512];
				BounceLighting = new TileSun[512];
				BounceEmittingTile = new bool[13824];
				Totals = new float[512];
				CellRayLength = new byte[512];
			}
		}
	}
}
