/*
 * Builds the per-tile world maps and packs them into a chunk-ordered array that callers query by
 * world position. GenerateHeightMap stamps random ellipses into a land mask, gives water tiles
 * negative depth and land tiles noise, normalises the result, and picks the spawn.
 * GenerateMountain then raises one disk away from spawn and villages, and AntiAliasHeightMapV2
 * smooths heights. GenerateBiomeMap, AdjustBiomeMap, GenerateColourationMap and
 * GenerateOccupationIndexMap fill the other working arrays. PackWorldMap reads all of them into
 * WorldMap, so it must run before Cleanup drops them; GenerateMountain and GenerateBiomeMap need
 * the height map and spawn from GenerateHeightMap first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;

namespace Dornenor.WorldGen {
	public partial class WorldGenConfiguration {
		/// <summary>
		/// Rounds each side up to a multiple of 8, so Size.X = 100 gives 104 and 13 chunks across.
		/// It then copies every row-major working-map entry into its 8x8 chunk slot. Padding slots
		/// keep default values. Every working map must still be non-null here.
		/// </summary>
		private void PackWorldMap() {
			Vector2I size = Size;
			if (size.X % 8 != 0) {
				size.X += 8 - size.X % 8;
			}
			if (size.Y % 8 != 0) {
				size.Y += 8 - size.Y % 8;
			}
			WorldMap = new WorldGenConfiguration.MapData[size.X * size.Y];
			_horizontalChunkCount = size.X / 8;
			for (int i = 0; i < _maxMapLength; i++) {
				Vector2I position = To2D(i);
				int chunkIndex = To1DChunk(position.X, position.Y);
				WorldGenConfiguration.MapData value = WorldMap[chunkIndex];
				value.OccupiedIndex = _occupiedIndicesMap[i];
				// Height is stored in tiles, truncated to a short.
				value.Height = (short)HeightToTiles(_heightMap[i]);
				value.Biome = (WorldGenConfiguration.BiomeType)_biomeMap[i];
				WorldGenConfiguration.SurfaceAltType surfaceAltType = WorldGenConfiguration.SurfaceAltType.Normal;
				// Grass and Dirt are separate thresholds, so a tile below both gets both flags.
				if (_surfaceAltMap[i] < SurfaceAltGrass) {
					surfaceAltType |= WorldGenConfiguration.SurfaceAltType.Grass;
				}
				if (_surfaceAltMap[i] < SurfaceAltDirt) {
					surfaceAltType |= WorldGenConfiguration.SurfaceAltType.Dirt;
				}
				value.Path = _pathMap[i];
				value.SurfaceAlt = surfaceAltType;
				value.BiomeStipple = _biomeStippleMap[i];
				// Each element is read, changed and stored back. The read-modify-write on a
				// never-assigned array element works only because MapData is a value type, so the
				// copy must be written back.
				WorldMap[chunkIndex] = value;
			}
		}

		/// <summary>
		/// Releases every working map once WorldMap holds the packed data. Anything that reads
		/// these fields afterwards, including PackWorldMap, would see null.
		/// </summary>
		private void Cleanup() {
			_occupiedIndicesMap = null;
			_heightMap = null;
			_biomeMap = null;
			_pathMap = null;
			_surfaceAltMap = null;
			_biomeStippleMap = null;
			_randomIndices = null;
			_biomeUnionIndices = null;
		}

		public bool TryGetMapData(Vector2I location, out WorldGenConfiguration.MapData data) {
			return TryGetMapData(location.X, location.Y, out data);
		}

		/// <summary>
		/// Takes world coordinates and returns false with default data outside the bounds checked
		/// by Contains. Otherwise it subtracts Offset to get map-local coordinates before the chunk
		/// lookup.
		/// </summary>
		public bool TryGetMapData(int locationX, int locationZ, out WorldGenConfiguration.MapData data) {
			if (!Contains(locationX, locationZ)) {
				data = default(WorldGenConfiguration.MapData);
				return false;
			}
			locationX -= Offset.X;
			locationZ -= Offset.Y;
			data = WorldMap[To1DChunk(locationX, locationZ)];
			return true;
		}

		/// <summary>
		/// Chunk row is y&gt;&gt;3 and chunk column is x&gt;&gt;3. Each chunk takes IndicesPerChunk
		/// slots and is row-major inside. For x = 10, y = 3 and 13 chunks across: chunk 1, then
		/// (3&lt;&lt;3) + 2 = 26, giving IndicesPerChunk + 26. It relies on _horizontalChunkCount,
		/// which PackWorldMap sets.
		/// </summary>
		private int To1DChunk(int indexX, int indexY) {
			return ((indexY >> 3) * _horizontalChunkCount + (indexX >> 3)) * IndicesPerChunk + ((indexY & 7) << 3) + (indexX & 7);
		}

		/// <summary>
		/// Folds the sample to its magnitude and doubles magnitudes above 0.1, so -0.3 gives 0.6
		/// and 0.05 stays 0.05.
		/// </summary>
		private static float Noise(Simplex.NoiseSource source, int x, int y) {
			float value = source.Generate(x, y);
			float magnitude = Math.Abs(value);
			if (magnitude > 0.1f) {
				return magnitude + magnitude;
			}
			return magnitude;
		}

		/// <summary>
		/// Shifts and halves the sample, so -1 maps to 0, 0 to 0.5 and 1 to 1.
		/// </summary>
		private static float MountainNoise(Simplex.NoiseSource source, int x, int y) {
			float value = source.Generate(x, y);
			return (value + 1f) * 0.5f;
		}

		/// <summary>
		/// Rejects a range whose first component exceeds its second and names the parameter in the
		/// message. Equal bounds pass.
		/// </summary>
		private static Vector2F AsRange(Vector2F range, string paramName) {
			if (range.X > range.Y) {
				throw new Exception(paramName + " Min value in range is greater than the Max value");
			}
			return range;
		}

		private static Vector2I AsRange(Vector2I range, string paramName) {
			if (range.X > range.Y) {
				throw new Exception(paramName + " Min value in range is greater than the Max value");
			}
			return range;
		}

		/// <summary>
		/// The land mask gets one cosine-falloff ellipse per shape. Interior values are rounded to
		/// tenths, while beach-band values keep their fraction. Tiles the mask leaves at zero
		/// become water with depth from the nearest ellipse, and land is multiplied by noise. One
		/// ellipse becomes the spawn and is removed, and the rest return with the noise offset and
		/// the "mountain" blob for GenerateMountain.
		/// </summary>
		private Tuple<List<WorldGenConfiguration.EllipseData>, Vector2F, Blob> GenerateHeightMap(Blob config) {
			float amplitude = (float)config.GetDouble("amplitude", 1.0);
			float frequency = (float)config.GetDouble("frequency", 1.0);
			int octaves = (int)config.GetLong("octaves", 1L);
			int shapeCount = (int)config.GetLong("shapes", 1L);
			// Shape radii scale with WorldSize. Beach radii are used as read.
			Vector2F shapeRadiusRange = AsRange(config.FetchBlob("shapeRadiusRange").GetVector2F(), "shapeRadiusRange") * WorldSize;
			Vector2F beachRadiusRange = AsRange(config.FetchBlob("beachRadiusRange").GetVector2F(), "beachRadiusRange");
			Vector2I maxHeightRange = AsRange(config.FetchBlob("maxHeightRange").GetVector2I(), "maxHeightRange");
			if (config.Contains("maxHeightRangeIncrease")) {
				Vector2I maxHeightRangeIncrease = AsRange(config.FetchBlob("maxHeightRangeIncrease").GetVector2I(), "maxHeightRangeIncrease");
				// The increase is scaled by WorldSize per component and added to both ends of the
				// height range.
				maxHeightRange += new Vector2I((int)(maxHeightRangeIncrease.X * WorldSize), (int)(maxHeightRangeIncrease.Y * WorldSize));
			}
			// Keeping the largest radius within half of each side keeps the origin range in the
			// NextLong calls below non-empty.
			if (shapeRadiusRange.Y > Size.X / 2 || shapeRadiusRange.Y > Size.Y / 2) {
				throw new Exception("shapeRadiusRange max should not exceed half the Size shapeRadiusRange:" + shapeRadiusRange.Y + " size:" + Size);
			}
			float[] heights;
			List<WorldGenConfiguration.EllipseData> ellipses;
			float[] landMask;
			// Allocation failure is rewrapped so the message carries the requested buffer length.
			try {
				heights = new float[_maxMapLength];
				ellipses = new List<WorldGenConfiguration.EllipseData>(shapeCount);
				landMask = new float[_maxMapLength];
			} catch (Exception innerException) {
				throw new Exception("Failed to allocate buffers of size: " + _maxMapLength, innerException);
			}
			for (int i = 0; i < shapeCount; i++) {
				WorldGenConfiguration.EllipseData ellipse = new WorldGenConfiguration.EllipseData {
					Radius = {
						X = _random.NextFloat(shapeRadiusRange.X, shapeRadiusRange.Y),
						Y = _random.NextFloat(shapeRadiusRange.X, shapeRadiusRange.Y)
					}
				};
				ellipse.Ratio = ellipse.Radius.X / ellipse.Radius.Y;
				// The origin is drawn at least one radius from each edge, so most of the ellipse
				// lands inside the map.
				ellipse.Origin.X = _random.NextLong((long)ellipse.Radius.X, Size.X - (long)ellipse.Radius.X);
				ellipse.Origin.Y = _random.NextLong((long)ellipse.Radius.Y, Size.Y - (long)ellipse.Radius.Y);
				// Row-major index with Size.X as the stride, the same layout To2D and To1D use.
				ellipse.HeightmapIndex = (int)ellipse.Origin.Y * Size.X + (int)ellipse.Origin.X;
				ellipses.Add(ellipse);
				float beachRadius = _random.NextFloat(beachRadiusRange.X, beachRadiusRange.Y);
				long radiusX = (long)ellipse.Radius.X;
				long radiusY = (long)ellipse.Radius.Y;
				for (long offsetY = -radiusY; offsetY <= radiusY; offsetY++) {
					for (long offsetX = -radiusX; offsetX <= radiusX; offsetX++) {
						// Integer form of x²/rx² + y²/ry² <= 1, multiplied through by rx²ry² to
						// avoid division. It uses the truncated radii.
						if (offsetX * offsetX * radiusY * radiusY + offsetY * offsetY * radiusX * radiusX > radiusY * radiusY * radiusX * radiusX) {
							continue;
						}
						long pointX = offsetX + (long)ellipse.Origin.X;
						long pointY = offsetY + (long)ellipse.Origin.Y;
						if (pointX < 0L || pointX >= Size.X || pointY < 0L || pointY >= Size.Y) {
							continue;
						}
						EllipseCircumferenceFromPoint(pointX, pointY, ellipse, out double cX, out double cY);
						double edgeDistance = Distance(ellipse.Origin.X, ellipse.Origin.Y, cX, cY);
						double pointDistance = Distance(ellipse.Origin.X, ellipse.Origin.Y, pointX, pointY);
						// A point is beach when its remaining distance to the rim along the ray
						// from the origin is under beachRadius.
						bool nearEdge = beachRadius > edgeDistance - pointDistance;
						// Cosine falloff is 1 at the origin and 0 on the rim. A point halfway to
						// the rim gets cos(π/4) ≈ 0.707.
						double falloff = Math.Cos(pointDistance / edgeDistance * Math.PI * 0.5);
						double landValue = Math.Min(1.0, falloff);
						long index = To1D(pointX, pointY);
						// Overlapping ellipses average with the stored value but never lower it.
						// Stored 0.4 with new 0.8 gives 0.6; stored 0.8 with new 0.2 keeps 0.8.
						landValue = Math.Max((landMask[index] + landValue) * 0.5, landMask[index]);
						if (nearEdge) {
							landMask[index] = (float)landValue;
							continue;
						}
						// Interior tiles are rounded to one decimal with a floor of 0.1, so they
						// never read as water.
						landMask[index] = Math.Max((float)Math.Round(landValue, 1), 0.1f);
					}
				}
			}
			float maxValue = 0f;
			Vector2F noiseOffset = new Vector2F(_random.NextFloat(-Size.X, Size.X), _random.NextFloat(-Size.Y, Size.Y));
			Simplex.NoiseSource source = new Simplex.NoiseSource(noiseOffset.X, noiseOffset.Y, noiseOffset.X, amplitude, frequency, octaves);
			for (int j = 0; j < _maxMapLength; j++) {
				Vector2I position = To2D(j);
				// Only tiles no ellipse touched stay at zero. The nearest ellipse is chosen by
				// origin distance, starting from the first one.
				if (landMask[j] <= 0f) {
					int nearest = 0;
					Vector2I origin = To2D(ellipses[nearest].HeightmapIndex);
					double nearestDistance = Distance(position, origin);
					for (int k = 1; k < ellipses.Count; k++) {
						origin = To2D(ellipses[k].HeightmapIndex);
						double distance = Distance(position, origin);
						if (distance < nearestDistance) {
							nearestDistance = distance;
							nearest = k;
						}
					}
					WorldGenConfiguration.EllipseData ellipse = ellipses[nearest];
					EllipseCircumferenceFromPoint(position.X, position.Y, ellipse, out double cX, out double cY);
					double edgeDistance = Distance(ellipse.Origin.X, ellipse.Origin.Y, cX, cY);
					double pointDistance = Distance(ellipse.Origin.X, ellipse.Origin.Y, position.X, position.Y);
					// Outside the ellipse edge/point is below 1, so depth is -0.5 × cos(ratio·π/2)
					// clamped to [0,1]. At twice the rim distance the ratio is 0.5, giving about
					// -0.354; further away it approaches -0.5, and next to the rim about 0.
					heights[j] = -Math.Min(1f, (float)Math.Max(0.0, Math.Cos(edgeDistance / pointDistance * Math.PI * 0.5))) * 0.5f;
				} else {
					// Noise is shifted, halved and rounded to tenths before scaling the mask
					// value.
					float noise = (float)Math.Round((Noise(source, position.X, position.Y) + 1f) * 0.5f, 1);
					heights[j] = landMask[j] * noise;
				}
				if (maxValue < heights[j]) {
					maxValue = heights[j];
				}
			}
			// Dividing by the largest value makes the highest land tile exactly 1. Water depths
			// are scaled by the same factor.
			for (int l = 0; l < _maxMapLength; l++) {
				heights[l] /= maxValue;
			}
			int spawnIndex;
			// The chosen ellipse is removed so it cannot also be picked as the mountain centre.
			// With no ellipses, spawn falls back to the middle index.
			if (ellipses.Count <= 0) {
				spawnIndex = _maxMapLength / 2;
			} else {
				int choice = _random.Next(ellipses.Count);
				spawnIndex = ellipses[choice].HeightmapIndex;
				ellipses.RemoveAt(choice);
			}
			MaxHeight = _random.Next(maxHeightRange.X, maxHeightRange.Y);
			_defaultSpawnIndex = To2D(spawnIndex);
			int x = _defaultSpawnIndex.X + Offset.X;
			// Spawn height is the normalised height times MaxHeight, rounded up, plus the spawn
			// offset. X and Z get Offset added to become world coordinates.
			double y = Math.Ceiling(heights[spawnIndex] * MaxHeight) + Constants.DefaultSpawnOffset;
			int z = _defaultSpawnIndex.Y + Offset.Y;
			_defaultSpawn = new Vector3D(x, y, z);
			_heightMap = heights;
			// The path map starts empty here, and PackWorldMap copies it.
			_pathMap = new WorldGenConfiguration.PathMask[_maxMapLength];
			return new Tuple<List<WorldGenConfiguration.EllipseData>, Vector2F, Blob>(ellipses, noiseOffset, config.GetBlob("mountain"));
		}

		private static void EllipseCircumferenceFromPoint(double pointX, double pointY, WorldGenConfiguration.EllipseData data, out double cx, out double cy) {
			EllipseCircumferenceFromPoint(pointX, pointY, data.Origin.X, data.Origin.Y, data.Radius.X, data.Radius.Y, data.Ratio, out cx, out cy);
		}

		/// <summary>
		/// Multiplying dy by ratio = rx/ry maps the ellipse to a circle before atan2, so the angle
		/// is the ellipse parameter. For a point along (rx cos t, ry sin t) it returns t, which
		/// gives the exact rim point on the ray from the origin through the point.
		/// </summary>
		private static void EllipseCircumferenceFromPoint(double pointX, double pointY, double originX, double originY, double radiusX, double radiusY, double ratio, out double cx, out double cy) {
			double angle = Math.Atan2((pointY - originY) * ratio, pointX - originX);
			cx = originX + Math.Cos(angle) * radiusX;
			cy = originY + Math.Sin(angle) * radiusY;
		}

		/// <summary>
		/// Centres the mountain on the remaining ellipse origin furthest from spawn. If spawn falls
		/// inside the disk, the centre moves away so spawn sits on its rim. It then steps the
		/// centre away from each overlapping village in turn and adds noise with linear falloff
		/// over the disk, leaving impassable tiles alone.
		/// </summary>
		private void GenerateMountain(IReadOnlyList<WorldGenConfiguration.EllipseData> spawnChoices, Vector2F noiseOffset, Pair<WorldGenConfiguration.StructureGen?, Vector2I> spawnCentre, Blob config, HashSet<Vector2I> impassable) {
			if (spawnChoices.Count <= 0) {
				return;
			}
			float amplitude = (float)config.GetDouble("amplitude", 1.0);
			float frequency = (float)config.GetDouble("frequency", 1.0);
			int octaves = (int)config.GetLong("octaves", 1L);
			Vector2I radiusRange = AsRange(config.GetBlob("radiusRange").GetVector2I(), "radiusRange");
			double furthestDistance = 0.0;
			Vector2I centre = To2D(spawnChoices[0].HeightmapIndex);
			foreach (WorldGenConfiguration.EllipseData spawnChoice in spawnChoices) {
				Vector2I candidate = To2D(spawnChoice.HeightmapIndex);
				double candidateDistance = Distance(_defaultSpawnIndex.X, _defaultSpawnIndex.Y, candidate.X, candidate.Y);
				// Only a strictly greater distance replaces the choice, so ties keep the earlier
				// ellipse.
				if (!(candidateDistance <= furthestDistance)) {
					furthestDistance = candidateDistance;
					centre = candidate;
				}
			}
			long radius = _random.Next(radiusRange.X, radiusRange.Y);
			double distance = Distance(centre.X, centre.Y, _defaultSpawnIndex.X, _defaultSpawnIndex.Y);
			// With radius 50 and distance 30, the centre moves 20 more tiles along the
			// spawn-to-centre direction, ending 50 away. Coincident points give atan2(0,0) = 0,
			// which pushes along +X.
			if (distance < radius) {
				distance = radius - distance;
				double angle = Math.Atan2(centre.Y - _defaultSpawnIndex.Y, centre.X - _defaultSpawnIndex.X);
				centre += new Vector2I((int)(distance * Math.Cos(angle)), (int)(distance * Math.Sin(angle)));
			}
			WorldGenConfiguration.OccupiedRegion[] villageLocations = _villageLocations;
			for (int i = 0; i < villageLocations.Length; i++) {
				WorldGenConfiguration.OccupiedRegion village = villageLocations[i];
				// Village regions are in world coordinates; subtracting Offset puts them in
				// map-local space like centre.
				Vector2I villageMin = ToVector2I(village.Min) - Offset;
				Vector2I villageMax = ToVector2I(village.Max) - Offset;
				// When a spawn-centre structure exists, its transformed footprint corners are
				// ordered and combined with the village box. The avoidance test then also covers
				// that structure.
				if (spawnCentre.A.HasValue) {
					WorldGenConfiguration.StructureGen centreStructure = spawnCentre.A.Value;
					Vector2I centreMin = ToVector2I(centreStructure.MapTransform.ApplyW1(Vector3I.Zero));
					Vector2I centreMax = ToVector2I(centreStructure.MapTransform.ApplyW1(centreStructure.Dimensions - Vector3I.One));
					GetRectBounds(centreMin, centreMax, out centreMin, out centreMax);
					GetRectBounds(villageMin, centreMin, out villageMin, out centreMin);
					GetRectBounds(villageMax, centreMax, out _, out villageMax);
				}
				Vector2I villageCentre = (villageMax - villageMin) / 2 + villageMin;
				distance = Distance(centre.X, centre.Y, villageCentre.X, villageCentre.Y);
				// Villages the disk does not touch leave the centre unchanged.
				if (!CircleInterects(centre, radius, villageMin, villageMax)) {
					continue;
				}
				double angle = Math.Atan2(centre.Y - villageCentre.Y, centre.X - villageCentre.X);
				Vector2D direction = new Vector2D(Math.Cos(angle), Math.Sin(angle));
				// The first push is |radius − distance| along the village-to-centre direction. It
				// then grows one unit per loop until the disk clears the box; components are
				// truncated to ints.
				Vector2D push = direction * Math.Abs(radius - distance);
				while (CircleInterects(centre + new Vector2I((int)push.X, (int)push.Y), radius, villageMin, villageMax)) {
					push += direction;
				}
				centre += new Vector2I((int)push.X, (int)push.Y);
			}
			Simplex.NoiseSource source = new Simplex.NoiseSource(noiseOffset.X, noiseOffset.Y, noiseOffset.X, amplitude, frequency, octaves);
			for (long offsetY = -radius; offsetY <= radius; offsetY++) {
				for (long offsetX = -radius; offsetX <= radius; offsetX++) {
					if (offsetX * offsetX + offsetY * offsetY > radius * radius) {
						continue;
					}
					Vector2I point = new Vector2I {
						X = (int)offsetX + centre.X,
						Y = (int)offsetY + centre.Y
					};
					// Skips tiles outside the map and any in the impassable set, so those heights
					// stay untouched.
					if (point.X < 0 || point.X >= Size.X || point.Y < 0 || point.Y >= Size.Y || impassable.Contains(point)) {
						continue;
					}
					distance = Distance(centre.X, centre.Y, point.X, point.Y);
					// Falloff is 1 at the centre and 0 at the rim. Noise 0.7 at half the radius
					// adds round(1.4 × 0.5, 1) = 0.7.
					double falloff = 1.0 - distance / radius;
					float noise = MountainNoise(source, point.X, point.Y);
					long index = To1D(point.X, point.Y);
					_heightMap[index] += (float)Math.Round((noise + noise) * falloff, 1);
				}
			}
		}

		/// <summary>
		/// Circle-rectangle test using the distance from the circle centre to the box centre, with
		/// half-sizes in integer division. Beyond half-size plus radius on an axis it reports no
		/// hit. Within half-size on an axis it reports a hit. Otherwise it compares the distance to
		/// the nearest corner with the radius.
		/// </summary>
		private static bool CircleInterects(Vector2I location, long radius, Vector2I minRect, Vector2I maxRect) {
			Vector2I size = maxRect - minRect;
			Vector2I halfSize = size / 2;
			Vector2I delta = CoreExtensions.Abs(location - (minRect + halfSize));
			if (delta.AnyFactorGreaterThen(halfSize + new Vector2I((int)radius))) {
				return false;
			}
			if (delta.X <= halfSize.X || delta.Y <= halfSize.Y) {
				return true;
			}
			return (delta - halfSize).LengthSquared() <= radius * radius;
		}

		/// <summary>
		/// Walks 3x3 blocks centred on odd coordinates and replaces each passable cell with the
		/// mean of the block's passable cells. Blocks share their even rows and columns, so a later
		/// block overwrites shared cells. Blocks are clipped at the far edges. An all-impassable
		/// block divides zero by zero but writes nothing.
		/// </summary>
		private void AntiAliasHeightMapV2(HashSet<Vector2I> impassable) {
			for (int y = 1; y < Size.Y; y += 2) {
				for (int x = 1; x < Size.X; x += 2) {
					float count = 0f;
					float sum = 0f;
					for (int sampleY = y - 1; sampleY <= y + 1 && sampleY < Size.Y; sampleY++) {
						for (int sampleX = x - 1; sampleX <= x + 1 && sampleX < Size.X; sampleX++) {
							if (impassable.Contains(new Vector2I(sampleX, sampleY))) {
								continue;
							}
							sum += _heightMap[To1D(sampleX, sampleY)];
							count += 1f;
						}
					}
					sum /= count;
					for (int cellY = y - 1; cellY <= y + 1 && cellY < Size.Y; cellY++) {
						for (int cellX = x - 1; cellX <= x + 1 && cellX < Size.X; cellX++) {
							if (!impassable.Contains(new Vector2I(cellX, cellY))) {
								_heightMap[To1D(cellX, cellY)] = sum;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Samples a noise biome per tile (1, 2 or 0) at world coordinates, then lets height
		/// override it. Below 0 gives 3, 0 to 3 gives 4, and above MaxHeight gives 5. Heights from
		/// 4 to MaxHeight keep the noise biome, so height 2 becomes 4. The stipple flag is sampled
		/// from the same noise source.
		/// </summary>
		private void GenerateBiomeMap(Blob config) {
			_biomeMap = new byte[_maxMapLength];
			_biomeStippleMap = new bool[_maxMapLength];
			float amplitude = (float)config.GetDouble("amplitude", 1.0);
			float frequency = (float)config.GetDouble("frequency", 1.0);
			int octaves = (int)config.GetLong("octaves", 1L);
			Vector2F noiseOffset = new Vector2F {
				X = _random.NextFloat(Math.Min(-Offset.X, Offset.X), Math.Max(-Offset.X, Offset.X)),
				Y = _random.NextFloat(Math.Min(-Offset.Y, Offset.Y), Math.Max(-Offset.Y, Offset.Y))
			};
			Simplex.NoiseSource noiseSource = new Simplex.NoiseSource(noiseOffset.X, noiseOffset.Y, noiseOffset.X, amplitude, frequency, octaves);
			for (int i = 0; i < _biomeMap.Length; i++) {
				Vector2I position = To2D(i, Size.X) + Offset;
				// Values are tested in order, so a tile that passes IsForestV1 is never tested as
				// meadow.
				_biomeMap[i] = (byte)(IsForestV1(noiseSource, position.X, position.Y) ? 1 : (IsMeadowV1(noiseSource, position.X, position.Y) ? 2 : 0));
				int height = HeightToTiles(_heightMap[i]);
				if (height < 0) {
					_biomeMap[i] = 3;
				} else if (height == 0) {
					_biomeMap[i] = 4;
				} else if (height <= 3) {
					_biomeMap[i] = 4;
				} else if (height > MaxHeight) {
					_biomeMap[i] = 5;
				}
				_biomeStippleMap[i] = IsBiomeAllowedStippleV1(noiseSource, position.X, position.Y);
			}
		}

		/// <summary>
		/// Clears biome and stipple around villages that disallow biome generation, and clears
		/// stipple on tiles whose chunk lies inside a structure. Village outcomes that continue
		/// skip the structure check; only the full clear falls through to it.
		/// </summary>
		public void AdjustBiomeMap() {
			Vector3I margin = new Vector3I(4);
			for (int i = 0; i < _biomeMap.Length; i++) {
				// Default-biome tiles that are not stippled are skipped, since they have
				// nothing to clear.
				if (!_biomeStippleMap[i] && _biomeMap[i] == 0) {
					continue;
				}
				Vector2I position = To2D(i, Size.X) + Offset;
				Vector3I tile = new Vector3I(position.X, HeightToTiles(_heightMap[i]), position.Y);
				if (TryGetVillageRegion(tile, out var region)) {
					if (region.AllowBiomeGeneration) {
						continue;
					}
					ChunkKey chunkKey = new ChunkKey(tile);
					Vector3I bottomCorner = chunkKey.Vector3I();
					Vector3I min = bottomCorner - margin;
					// Box is the tile's 8-wide chunk grown by 4 on each side, so a corner at
					// (16,·,32) gives 12..28 by 28..44.
					Vector3I max = bottomCorner + new Vector3I(8) + margin;
					WorldGenConfiguration.IntersectType intersection = IntersectsRegion(min, max, region.Min, region.Max, WorldGenConfiguration.IntersectPlane.Horizontal);
					if (intersection == WorldGenConfiguration.IntersectType.None) {
						continue;
					}
					// A partial overlap clears only the biome of unstippled tiles and leaves
					// stippled tiles as they are. Any other non-None result clears both.
					if (intersection == WorldGenConfiguration.IntersectType.Intersect) {
						if (!_biomeStippleMap[i]) {
							_biomeMap[i] = 0;
						}
						continue;
					}
					_biomeMap[i] = 0;
					_biomeStippleMap[i] = false;
				}
				if (!TryGetStructureRegion(tile, out region)) {
					continue;
				}
				ChunkKey structureChunkKey = new ChunkKey(tile);
				Vector3I structureCorner = structureChunkKey.Vector3I();
				Vector3I structureMax = structureCorner + new Vector3I(8);
				// Stipple is cleared only when the whole chunk lies inside the structure, not on
				// partial overlap.
				if (IntersectsRegion(structureCorner, structureMax, region.Min, region.Max, WorldGenConfiguration.IntersectPlane.Horizontal) == WorldGenConfiguration.IntersectType.Inside) {
					_biomeStippleMap[i] = false;
				}
			}
		}

		/// <summary>
		/// Shifts and halves noise, then normalises so the largest sample is 1. The result goes
		/// into _surfaceAltMap, which PackWorldMap compares against the grass and dirt thresholds.
		/// </summary>
		private void GenerateColourationMap(Blob config) {
			float amplitude = (float)config.GetDouble("amplitude", 1.0);
			float frequency = (float)config.GetDouble("frequency", 1.0);
			int octaves = (int)config.GetLong("octaves", 1L);
			Vector2F noiseOffset = new Vector2F(_random.NextFloat(-Size.X, Size.X), _random.NextFloat(-Size.Y, Size.Y));
			Simplex.NoiseSource source = new Simplex.NoiseSource(noiseOffset.X, noiseOffset.Y, noiseOffset.X, amplitude, frequency, octaves);
			float maxValue = 0f;
			float[] values = new float[_maxMapLength];
			for (int i = 0; i < values.Length; i++) {
				Vector2I position = To2D(i);
				float value = (source.Generate(position.X, position.Y) + 1f) * 0.5f;
				values[i] = value;
				if (maxValue < value) {
					maxValue = value;
				}
			}
			for (int j = 0; j < values.Length; j++) {
				values[j] /= maxValue;
			}
			_surfaceAltMap = values;
		}

		/// <summary>
		/// Path width is at least 1 (default 2) and lightpost spacing at least 2 (default 15). Each
		/// feature entry expands into count specifications that share one PoolConfig, or into the
		/// picks of a uniquePool when it names no template, pool or offmap.
		/// </summary>
		private IList<WorldGenConfiguration.FeatureSpecification> GetFeaturePools(Blob config) {
			_pathWidth = (int)Math.Max(1L, config.GetLong("pathWidth", 2L));
			_tilesPerLightpost = (int)Math.Max(2L, config.GetLong("tilesPerLightpost", 15L));
			IEnumerable<WorldGenConfiguration.FeatureSpecification> featureSpecifications = config.FetchList("features").SelectMany<BlobEntry, WorldGenConfiguration.FeatureSpecification>(entry => {
				Blob feature = entry.Blob();
				StructureTemplate template = feature.Contains("template") ? ServerContext.StructureDatabase.GetTemplate(feature.GetString("template")) : null;
				StructurePool pool = feature.Contains("pool") ? ServerContext.StructureDatabase.GetStructurePool(feature.GetString("pool")) : null;
				OffmapTemplate offmap = feature.Contains("offmap") ? ServerContext.StructureDatabase.GetOffmapTemplate(feature.GetString("offmap")) : null;
				WorldGenConfiguration.PlacementConstraints? constraints = null;
				if (feature.Contains("constraints")) {
					constraints = new WorldGenConfiguration.PlacementConstraints(feature.GetBlob("constraints"));
				}
				bool allowSurfaceAlts = feature.GetBool("allowSurfaceAlts", false);
				bool allowGatherables = feature.GetBool("allowGatherables", AllowGatherablesDefault);
				bool tryPlace = feature.GetBool("tryPlace", false);
				WorldGenConfiguration.StructureKind kind = (WorldGenConfiguration.StructureKind)Enum.Parse(typeof(WorldGenConfiguration.StructureKind), feature.GetString("kind"), true);
				int count = (int)feature.GetLong("count", 1L);
				// Offmap features default to one copy, but a countRange read afterwards still
				// replaces it.
				if (kind == WorldGenConfiguration.StructureKind.FeatureOffmap) {
					count = 1;
				}
				if (feature.Contains("countRange")) {
					Vector2I countRange = AsRange(feature.GetBlob("countRange").GetVector2I(), "countRange");
					// The drawn count is floored at 1.
					count = Math.Max(_random.Next(countRange.X, countRange.Y), 1);
				}
				if (template != null || pool != null || offmap != null) {
					List<WorldGenConfiguration.FeatureSpecification> specifications = new List<WorldGenConfiguration.FeatureSpecification>(count);
					for (int i = 0; i < count; i++) {
						specifications.Add(new WorldGenConfiguration.FeatureSpecification {
							Kind = kind,
							Pool = new WorldGenConfiguration.PoolConfig(template, pool, offmap, constraints, false, allowSurfaceAlts, allowGatherables, tryPlace)
						});
					}
					return specifications;
				}
				if (!feature.Contains("uniquePool")) {
					throw new Exception("World generation feature must contain a template, a pool, or a uniquePool");
				}
				WorldGenConfiguration.UniqueStructurePool uniquePool = new WorldGenConfiguration.UniqueStructurePool(new WorldGenConfiguration.PoolConfig(null, null, null, constraints, false, allowSurfaceAlts, allowGatherables, tryPlace), feature.GetList("uniquePool"), count);
				return uniquePool.PickAll(_random).Select(poolConfig => new WorldGenConfiguration.FeatureSpecification {
					Kind = kind,
					Pool = poolConfig
				});
			});
			// The SelectMany lambda runs only when enumerated, so ToList is where random draws and
			// configuration exceptions happen.
			return featureSpecifications as IList<WorldGenConfiguration.FeatureSpecification> ?? featureSpecifications.ToList();
		}

		/// <summary>
		/// Each village entry yields its building pools, with count copies or uniquePool picks per
		/// building, and a required centre from a template or pool. Extra and gatherable generation
		/// default to allowed; biome generation defaults to disallowed.
		/// </summary>
		private IList<WorldGenConfiguration.VillageSpecification> GetVillagePools(Blob config) {
			IEnumerable<WorldGenConfiguration.VillageSpecification> villageSpecifications = config.FetchList("villages").Select<BlobEntry, WorldGenConfiguration.VillageSpecification>(entry => {
				Blob village = entry.Blob();
				List<WorldGenConfiguration.PoolConfig> buildingPools = new List<WorldGenConfiguration.PoolConfig>();
				foreach (BlobEntry buildingEntry in village.FetchList("buildings")) {
					Blob building = buildingEntry.Blob();
					StructureTemplate template = building.Contains("template") ? ServerContext.StructureDatabase.GetTemplate(building.GetString("template")) : null;
					StructurePool pool = building.Contains("pool") ? ServerContext.StructureDatabase.GetStructurePool(building.GetString("pool")) : null;
					bool important = building.GetBool("important", false);
					bool allowSurfaceAlts = building.GetBool("allowSurfaceAlts", false);
					bool allowGatherables = building.GetBool("allowGatherables", AllowGatherablesDefault);
					bool tryPlace = building.GetBool("tryPlace", false);
					int count = (int)building.GetLong("count", 1L);
					if (building.Contains("countRange")) {
						Vector2I countRange = AsRange(building.GetBlob("countRange").GetVector2I(), "countRange");
						count = Math.Max(_random.Next(countRange.X, countRange.Y), 1);
					}
					if (template != null || pool != null) {
						for (int i = 0; i < count; i++) {
							buildingPools.Add(new WorldGenConfiguration.PoolConfig(template, pool, null, null, important, allowSurfaceAlts, allowGatherables, tryPlace));
						}
					} else {
						if (!building.Contains("uniquePool")) {
							throw new Exception("World generation village building must contain a template, a pool, or a uniquePool");
						}
						WorldGenConfiguration.UniqueStructurePool uniquePool = new WorldGenConfiguration.UniqueStructurePool(new WorldGenConfiguration.PoolConfig(null, null, null, null, important, allowSurfaceAlts, allowGatherables, tryPlace), building.GetList("uniquePool"), count);
						buildingPools.AddRange(uniquePool.PickAll(_random));
					}
				}
				Blob centre = village.GetBlob("villageCentre");
				StructureTemplate centreTemplate = centre.Contains("template") ? ServerContext.StructureDatabase.GetTemplate(centre.GetString("template")) : null;
				StructurePool centrePool = centre.Contains("pool") ? ServerContext.StructureDatabase.GetStructurePool(centre.GetString("pool")) : null;
				if (centreTemplate == null && centrePool == null) {
					throw new Exception("World generation village centre must contain a template or a pool");
				}
				bool centreAllowSurfaceAlts = centre.GetBool("allowSurfaceAlts", false);
				bool centreAllowGatherables = centre.GetBool("allowGatherables", AllowGatherablesDefault);
				bool centreTryPlace = centre.GetBool("tryPlace", false);
				return new WorldGenConfiguration.VillageSpecification {
					Kind = (WorldGenConfiguration.VillageKind)Enum.Parse(typeof(WorldGenConfiguration.VillageKind), village.GetString("kind"), true),
					CentrePool = new WorldGenConfiguration.PoolConfig(centreTemplate, centrePool, null, null, false, centreAllowSurfaceAlts, centreAllowGatherables, centreTryPlace),
					BuildingPools = buildingPools,
					AllowExtraGeneration = village.GetBool("allowExtraGeneration", true),
					AllowBiomeGeneration = village.GetBool("allowBiomeGeneration", false),
					AllowGatherableGeneration = village.GetBool("allowGatherableGeneration", true)
				};
			});
			// ToList runs the lambda, so building counts and unique picks are drawn during this
			// call.
			return villageSpecifications as IList<WorldGenConfiguration.VillageSpecification> ?? villageSpecifications.ToList();
		}

		/// <summary>
		/// Starts every tile as empty, then marks villages and then structures by their array index
		/// over the X/Z footprint in map-local coordinates. Structures are marked second, so where
		/// regions overlap their marking runs after the village's.
		/// </summary>
		private void GenerateOccupationIndexMap(WorldGenConfiguration.OccupiedRegion[] villages, WorldGenConfiguration.OccupiedRegion[] structures) {
			_occupiedIndicesMap = new uint[_maxMapLength];
			for (int i = 0; i < _occupiedIndicesMap.Length; i++) {
				_occupiedIndicesMap[i] = OccupiedEmptyMask;
			}
			for (int villageIndex = 0; villageIndex < villages.Length; villageIndex++) {
				WorldGenConfiguration.OccupiedRegion village = villages[villageIndex];
				Vector3I size = village.Max - village.Min;
				Vector2I corner = new Vector2I(village.Min.X - Offset.X, village.Min.Z - Offset.Y);
				MarkRegionOccupied(true, villageIndex, corner.X, corner.Y, size.X, size.Z);
			}
			for (int structureIndex = 0; structureIndex < structures.Length; structureIndex++) {
				WorldGenConfiguration.OccupiedRegion structure = structures[structureIndex];
				Vector3I structureSize = structure.Max - structure.Min;
				Vector2I structureCorner = new Vector2I(structure.Min.X - Offset.X, structure.Min.Z - Offset.Y);
				MarkRegionOccupied(false, structureIndex, structureCorner.X, structureCorner.Y, structureSize.X, structureSize.Z);
			}
		}
	}
}
