/*
 * Builds and queries placement data for structures and villages on a finite map that sits at
 * Offset in world space and spans Size cells in X and Z. CreateStructurePlacementMaps turns each
 * StructureGen into a StructurePlacement and files it under every chunk its rotated template
 * covers, spread over five chunk maps picked by GetChunkMap; the public placement lookups read the
 * same maps back. Region lookups combine a packed per-cell index (from _occupiedIndicesMap or
 * MapData.OccupiedIndex, holding structure and village indices in separate bit fields) with the
 * boxes in _structureLocations and _villageLocations. Further helpers flatten the height map under
 * structures and convert between flat indices, map coordinates, world locations and 8-aligned
 * chunk origins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Plukit.Formats.Flux;
using Simplex;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;
using Constants=Dornenor.Core.Constants;
using Extensions=Plukit.Base.Extensions;

namespace Dornenor.WorldGen
{
public partial class WorldGenConfiguration
{
        /// <summary>
        /// Shared seeded generator used by Pick in TryGetBiomeOffsets and by Shuffle in
        /// SetupBiomeUnions, so the order of those calls changes which results come out.
        /// </summary>
        private readonly DeterministicRandom _random = new DeterministicRandom();
        /// <summary>
        /// Min and max bounds start inverted, every component of the min far above every component
        /// of the max, so all region lookups reject every location until these fields are changed.
        /// </summary>
        private Vector3I _locationsMinBound = new Vector3I(999999999);
        private Vector3I _locationsMaxBound = new Vector3I(-999999999);
        private Vector3D _defaultSpawn = Vector3D.Zero;
        private Vector2I _defaultSpawnIndex = Vector2I.Zero;
        private Heading _defaultHeading = Heading.Zero;
        /// <summary>
        /// One more than the border-smoothing jitter constant, which makes it usable as an
        /// exclusive upper limit.
        /// </summary>
        private readonly int _heightJitterLimit = Constants.StructureBorderSmoothHeightJitter + 1;

        /// <summary>
        /// Inverse of the per-chunk lookup: for each structure, every chunk touched by any cell of
        /// its transformed template gets a reference to the same StructurePlacement object. The
        /// work grows with the template volume, not its footprint.
        /// </summary>
        private void CreateStructurePlacementMaps(IList<StructureGen> structures)
        {
            // One set is reused across structures and cleared each time, so a structure is added
            // at most once to each chunk's list.
            var checkedChunkKeys = new ChunkKeySet();

            foreach (var structure in structures)
            {
                var generation = structure;
                var height = generation.GetHeight(this);
                // The map spawn index is shifted by Offset into world X/Z, and the normalised
                // height is turned into a tile Y. Height 0.5 with a MaxHeight of 256 gives Y 128.
                var spawnLocation = new Vector3I(generation.SpawnLocation.X + Offset.X, HeightToTiles(height), generation.SpawnLocation.Y + Offset.Y);

                var structurePlacement = new StructurePlacement
                {
                        Template = generation.Template,
                        Rotation = generation.Rotation,
                        Location = spawnLocation,
                        TryPlace = generation.TryPlace,
                };

                checkedChunkKeys.Clear();

                Vector3I minOffset, maxOffset, translation;
                Matrix4I transform;
                generation.Template.GetTransform(structurePlacement.Rotation, out minOffset, out transform, out maxOffset, out translation);
                // Rotation comes first, then the translation by the rotation's minimum offset, the
                // template's own offset and the world spawn location, so ApplyW1 below maps
                // template-local cells straight to world cells.
                transform = transform.Translate(new Vector4I(minOffset + generation.Template.Offset + spawnLocation, 0));

                var dimensions = generation.Template.Dimensions;

                for (var y = 0; y < dimensions.Y; y++)
                {
                    for (var z = 0; z < dimensions.Z; z++)
                    {
                        for (var x = 0; x < dimensions.X; x++)
                        {
                            // Each cell's world position becomes a chunk key; cells in the same
                            // chunk give the same key and the set drops the duplicates.
                            checkedChunkKeys.Add(new ChunkKey(transform.ApplyW1(new Vector3I(x, y, z))));
                        }
                    }
                }

                foreach (var key in checkedChunkKeys)
                {
                    // The map is picked per chunk, so one structure that spans two quadrants is
                    // filed in both maps.
                    var map = GetChunkMap(key);
                    List<StructurePlacement> placements;
                    if (map.TryGetValue(key, out placements))
                    {
                        placements.Add(structurePlacement);
                    }
                    else
                    {
                        map.Add(key, new List<StructurePlacement> { structurePlacement });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and a null list for chunks with no placement; on success the list is the
        /// stored one, not a copy.
        /// </summary>
        public bool TryGetStructurePlacements(ChunkKey key, out List<StructurePlacement> placements)
        {
            var map = GetChunkMap(key);
            return map.TryGetValue(key, out placements);
        }

        public bool HasStructurePlacements(ChunkKey key)
        {
            var map = GetChunkMap(key);
            return map.ContainsKey(key);
        }

        /// <summary>
        /// Chunks that are not fully inside the map go to bucket 4. The others split into four
        /// quadrants around the map centre in world X/Z: with Size (512,512) and Offset (0,0) the
        /// middle is (256,256), so a chunk at X=300, Z=100 goes to bucket 1 and one at X=10, Z=400
        /// to bucket 2.
        /// </summary>
        private ChunkKeyMap<List<StructurePlacement>> GetChunkMap(ChunkKey key)
        {
            if (!Contains(key)) return _structureMaps[4];

            var middle = Size / 2 + Offset;

            if ((key.X < middle.X && key.Z < middle.Y)) return _structureMaps[0];
            if ((key.X >= middle.X && key.Z < middle.Y)) return _structureMaps[1];
            if (key.X < middle.X && !(key.Z < middle.Y)) return _structureMaps[2];
            return _structureMaps[3];
        }

        /// <summary>
        /// Both loops are inclusive, so width and height give width+1 by height+1 cells starting at
        /// (xIndex, yIndex). To1DSafe clamps each cell, so parts that fall off the map overwrite
        /// the nearest edge cells instead of failing.
        /// </summary>
        private void FlattenArea(float flattenHeight, int xIndex, int yIndex, int width, int height)
        {
            for (var y = 0; y <= height; y++)
            {
                for (var x = 0; x <= width; x++)
                {
                    _heightMap[To1DSafe(xIndex + x, yIndex + y)] = flattenHeight;
                }
            }
        }

        /// <summary>
        /// Loops are inclusive like FlattenArea. The flat index is clamped to the array range
        /// instead of clamping X and Y, so an overflowing X wraps onto the next row rather than
        /// stopping at the edge.
        /// </summary>
        private void MarkRegionOccupied(bool village, int occupiedRegionIndex, int xIndex, int yIndex, int width, int height)
        {
            for (var y = 0; y <=  height; y++)
            {
                for (var x = 0; x <= width; x++)
                {
                    var index = To1D(xIndex + x, yIndex + y, Size.X).Clamp(0, _occupiedIndicesMap.Length - 1);
                    // Village indices are shifted into the village bit field and structure indices
                    // stay in the low bits. Each value is combined with the other field's mask and
                    // ANDed into the cell, so other bits already present are kept or cleared
                    // according to that result.
                    if (village)
                        _occupiedIndicesMap[index] &= (uint)(occupiedRegionIndex << OccupiedVillageShift) ^ OccupiedStructureMask;
                    else
                        _occupiedIndicesMap[index] &= (uint) (occupiedRegionIndex) ^ OccupiedVillageMask;
                }
            }
        }

        /// <summary>
        /// Off-map buildings leave the height map as it is. For the rest, every cell of the
        /// template's footprint box, or of its size-override box when present, is mapped through
        /// MapTransform to a map cell and set to the structure's height.
        /// </summary>
        private void FlattenArea(StructureGen structure)
        {
            if (structure.IsOffmapBuilding != null) return;

            var offset = structure.MapTransform;
            var height = structure.GetHeight(this);

            Vector3I dimensionsOffset, dimensionsOffsetMax;
            GetDimensionsOffset(structure.Template, out dimensionsOffset, out dimensionsOffsetMax);

            for (var z = dimensionsOffset.Z; z <= dimensionsOffsetMax.Z; z++)
            {
                for (var x = dimensionsOffset.X; x <= dimensionsOffsetMax.X; x++)
                {
                    // Y is 0 because only the X/Z footprint matters. The result is clamped into
                    // the map so rotated corners outside it land on the border.
                    var index = ToVector2I(offset.ApplyW1(new Vector3I(x, 0, z))).Clamp(Vector2I.Zero, Size - Vector2I.One);
                    _heightMap[To1DSafe(index.X, index.Y)] = height;
                }
            }
        }

        /// <summary>
        /// The rotation and planar outputs of CreateStructureTransform are not needed here; only
        /// the transform goes into the StructureGen.
        /// </summary>
        private static StructureGen CreateStructureGen(StructureTemplate template, Vector2I spawnIndex, uint rotation, bool allowSurfaceAlts, bool allowGatherables, bool isVillageBuilding = false, Vector3I? isOffmapBuilding = null, bool tryPlace = false)
        {
            Vector3I rotationOffset, planarDimensions, planarOffset;
            return new StructureGen(template, spawnIndex, rotation, CreateStructureTransform(template, spawnIndex, rotation, out rotationOffset , out planarDimensions, out planarOffset), allowSurfaceAlts, allowGatherables, isVillageBuilding, isOffmapBuilding, tryPlace);
        }

        /// <summary>
        /// Same composition as in CreateStructurePlacementMaps but in map index space: the spawn
        /// index's Y becomes the Z axis and the height is left at 0.
        /// </summary>
        private static Matrix4I CreateStructureTransform(StructureTemplate template, Vector2I spawnIndex, uint rotation, out Vector3I rotationOffset, out Vector3I rotatedDimensions, out Vector3I rotatedOffset)
        {
            Matrix4I transform;
            template.GetTransform(rotation, out rotationOffset, out transform, out rotatedDimensions, out rotatedOffset);
            return transform.Translate(new Vector4I(rotationOffset + template.Offset + new Vector3I(spawnIndex.X, 0, spawnIndex.Y), 0));
        }

        /// <summary>
        /// Orders two corners given in any order per axis, so min holds the smaller coordinate of
        /// each axis and max the larger.
        /// </summary>
        private static void GetRectBounds(Vector2I a, Vector2I b, out Vector2I min, out Vector2I max)
        {
            var minX = a.X < b.X ? a.X : b.X;
            var maxX = a.X < b.X ? b.X : a.X;
            var minY = a.Y < b.Y ? a.Y : b.Y;
            var maxY = a.Y < b.Y ? b.Y : a.Y;

            min = new Vector2I(minX, minY);
            max = new Vector2I(maxX, maxY);
        }

        /// <summary>
        /// Per-axis ordering as in GetRectBounds: (5,1,2) and (3,4,2) give min (3,1,2) and max
        /// (5,4,2). Out parameters may alias the inputs because all components are read first.
        /// </summary>
        public static void GetBoxBounds(Vector3I a, Vector3I b, out Vector3I min, out Vector3I max)
        {
            var minX = a.X < b.X ? a.X : b.X;
            var maxX = a.X < b.X ? b.X : a.X;
            var minY = a.Y < b.Y ? a.Y : b.Y;
            var maxY = a.Y < b.Y ? b.Y : a.Y;
            var minZ = a.Z < b.Z ? a.Z : b.Z;
            var maxZ = a.Z < b.Z ? b.Z : a.Z;

            min = new Vector3I(minX, minY, minZ);
            max = new Vector3I(maxX, maxY, maxZ);
        }

        private static double Distance(Vector2I a, Vector2I b)
        {
            return Distance(a.X, a.Y, b.X, b.Y);
        }

        /// <summary>
        /// Straight-line Euclidean distance, computed in double so large coordinates don't overflow
        /// int.
        /// </summary>
        private static double Distance(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 -y2));
        }

        /// <summary>
        /// Octile distance: the shorter axis costs sqrt(2)-1 extra per step on top of the longer
        /// axis. With dx 3 and dy 5 the result is 0.41421356237 * 3 + 5 ≈ 6.24.
        /// </summary>
        private static double OctileDistance(Vector2I start, Vector2I end)
        {
            var minus = (start - end).Abs();
            return minus.X < minus.Y ? 0.41421356237 * minus.X + minus.Y : 0.41421356237 * minus.Y + minus.X;
        }

        /// <summary>
        /// Drops the vertical axis; world Z becomes the map's second coordinate.
        /// </summary>
        private static Vector2I ToVector2I(Vector3I v)
        {
            return new Vector2I(v.X, v.Z);
        }

        private Vector2I To2D(int heightmapIndex)
        {
            return To2D(heightmapIndex, Size.X);
        }

        /// <summary>
        /// Row-major inverse of To1D: index 1030 with width 512 gives (6, 2).
        /// </summary>
        private static Vector2I To2D(int index, int width)
        {
            return new Vector2I(index % width, index / width);
        }

        /// <summary>
        /// Long arithmetic, so y * width cannot overflow int on large maps.
        /// </summary>
        private long To1D(long x, long y)
        {
            return y * Size.X + x;
        }

        /// <summary>
        /// Each axis is clamped separately before indexing, so any coordinate gives a valid cell on
        /// or inside the map border.
        /// </summary>
        private int To1DSafe(int x, int y)
        {
            return To1D(x.Clamp(0, Size.X - 1), y.Clamp(0, Size.Y - 1), Size.X);
        }

        private int To1DSafe(Vector2I v)
        {
            v = v.Clamp(Vector2I.Zero, Size - Vector2I.One);
            return To1D(v.X, v.Y, Size.X);
        }

        private static int To1D(int x, int y, int width)
        {
            return y * width + x;
        }

        public static Vector3I ChunkLocation(Vector3D location)
        {
            return ChunkLocation((int)Math.Floor(location.X), (int)Math.Floor(location.Y), (int)Math.Floor(location.Z));
        }

        public static Vector3I ChunkLocation(Vector3I location)
        {
            return ChunkLocation(location.X, location.Y, location.Z);
        }

        public static Vector3I ChunkLocation(int x, int y, int z)
        {
            return new Vector3I(Align(x), Align(y), Align(z));
        }

        /// <summary>
        /// Clears the low three bits, rounding down to a multiple of 8 in two's complement for
        /// negatives too: 13 becomes 8 and -3 becomes -8.
        /// </summary>
        private static int Align(int x)
        {
            return x ^ (x & 7);
        }

        /// <summary>
        /// Half-open test in world X/Z: the Offset edge is inside and Offset + Size is outside.
        /// </summary>
        public bool Contains(int locationX, int locationY)
        {
            return locationX >= Offset.X && locationY >= Offset.Y && locationX < Size.X + Offset.X && locationY < Size.Y + Offset.Y;
        }

        /// <summary>
        /// Same test as above for a world location, reading Z as the second map axis and ignoring
        /// Y.
        /// </summary>
        public bool Contains(Vector3I location)
        {
            return location.X >= Offset.X && location.Z >= Offset.Y && location.X < Size.X + Offset.X && location.Z < Size.Y + Offset.Y;
        }

        /// <summary>
        /// Stricter than the location test: the chunk's far corner, key + 8, must also be below the
        /// map's upper bound, so chunks that only partly overlap the map count as outside.
        /// </summary>
        public bool Contains(ChunkKey key)
        {
            return key.X >= Offset.X && key.Z >= Offset.Y && key.X + 8 < Size.X + Offset.X && key.Z + 8 < Size.Y + Offset.Y;
        }

        /// <summary>
        /// Older byte layout: any bit in the low nibble marks a path and any bit in the high nibble
        /// a waypoint.
        /// </summary>
        private static bool IsPathV0(byte pathCell)
        {
            return (pathCell & 15) != 0;
        }

        private static bool HasWaypointV0(byte pathCell)
        {
            return (pathCell & 240) != 0;
        }

        private static bool IsPathV1(PathMask pathCell)
        {
            return (pathCell & PathMask.IsPath) == PathMask.IsPath;
        }

        private static bool HasWaypointV1(PathMask pathCell)
        {
            return (pathCell & PathMask.HasWaypoint) == PathMask.HasWaypoint;
        }

        /// <summary>
        /// Public checks forward to the flag-based layout, so callers never see the byte layout.
        /// </summary>
        public static bool IsPath(PathMask pathCell)
        {
            return IsPathV1(pathCell);
        }
        public static bool HasWaypoint(PathMask pathCell)
        {
            return HasWaypointV1(pathCell);
        }

        public static bool HasLightpost(PathMask pathCell)
        {
            return (pathCell & PathMask.HasLightpost) == PathMask.HasLightpost;
        }

        private static bool HasProxyLightpost(PathMask pathCell)
        {
            return (pathCell & PathMask.HasProxyLightpost) == PathMask.HasProxyLightpost;
        }

        /// <summary>
        /// Inverse of HeightToTiles without the floor: tile 128 with a MaxHeight of 256 gives 0.5.
        /// </summary>
        public float NormaliseTileY(int y)
        {
            return (float)y / MaxHeight;
        }

        /// <summary>
        /// Floors, so a fractional tile height always rounds down, also for negative heights.
        /// </summary>
        public int HeightToTiles(float height)
        {
            return (int)Math.Floor(height * MaxHeight);
        }

        private static bool IsBiomeAllowedStippleV1(NoiseSource noiseSource, int x, int z)
        {
            // Samples at coordinates scaled by -0.1, which gives a smoother, mirrored pattern, and
            // accepts only values below -0.2.
            return noiseSource.Generate((float) x*-0.1f, (float) z*-0.1f) < -0.2f;
        }

        private static bool IsForestV1(NoiseSource noise, int x, int z)
        {
            // Forest and meadow use the same magnitude threshold but sample mirrored coordinates,
            // so one noise source gives two different patterns.
            return Math.Abs(noise.Generate(x, z)) > 0.1;
        }

        private static bool IsMeadowV1(NoiseSource noise, int x, int z)
        {
            return Math.Abs(noise.Generate(-x, -z)) > 0.1;
        }

        /// <summary>
        /// Uses the packed index the caller already has in mapData instead of reading
        /// _occupiedIndicesMap. A low field with all bits set means no structure. The stored
        /// region's box must also contain the location, so a cell can be tagged but still be
        /// rejected at the wrong height.
        /// </summary>
        public bool TryGetStructureRegion(Vector3I location, MapData mapData, out OccupiedRegion region)
        {
            if (location.AnyFactorSmallerThan(_locationsMinBound) || location.AnyFactorGreaterThan(_locationsMaxBound))
            {
                region = new OccupiedRegion();
                return false;
            }
            var occupiedIndex = mapData.OccupiedIndex & OccupiedStructureMask;
            if (occupiedIndex == OccupiedStructureMask || !_structureLocations[occupiedIndex].Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            region = _structureLocations[occupiedIndex];
            return true;
        }

        /// <summary>
        /// Like the public overload but reads the packed index from the map itself, after
        /// converting the world location to a map cell by subtracting Offset.
        /// </summary>
        private bool TryGetStructureRegion(Vector3I location, out OccupiedRegion region)
        {
            if (location.AnyFactorSmallerThan(_locationsMinBound) || location.AnyFactorGreaterThan(_locationsMaxBound))
            {
                region = new OccupiedRegion();
                return false;
            }

            if (!Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            var occupiedIndex = _occupiedIndicesMap[To1D(location.X - Offset.X, location.Z - Offset.Y, Size.X)] & OccupiedStructureMask;
            if (occupiedIndex == OccupiedStructureMask || !_structureLocations[occupiedIndex].Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            region = _structureLocations[occupiedIndex];
            return true;
        }

        /// <summary>
        /// Takes a map index instead of a world location. Y is set to the region's own Min.Y, so
        /// the box test is made at the region's floor rather than at Y 0.
        /// </summary>
        private bool TryGetStructureRegion(Vector2I mapIndex, out OccupiedRegion region)
        {
            var location = new Vector3I(mapIndex.X + Offset.X, 0, mapIndex.Y + Offset.Y);

            if (!Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            var occupiedIndex = _occupiedIndicesMap[To1D(mapIndex.X, mapIndex.Y, Size.X)] & OccupiedStructureMask;
            if (occupiedIndex == OccupiedStructureMask)
            {
                region = new OccupiedRegion();
                return false;
            }
            location.Y = _structureLocations[occupiedIndex].Min.Y;
            if (!_structureLocations[occupiedIndex].Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            region = _structureLocations[occupiedIndex];
            return true;
        }

        /// <summary>
        /// Village lookup from a caller's MapData: the village field is masked out, an all-ones
        /// field means none, and the field is shifted down to get the village array index.
        /// </summary>
        public bool TryGetVillageRegion(Vector3I location, MapData mapData, out OccupiedRegion region)
        {
            if (location.AnyFactorSmallerThan(_locationsMinBound) || location.AnyFactorGreaterThan(_locationsMaxBound))
            {
                region = new OccupiedRegion();
                return false;
            }
            var occupiedIndex = mapData.OccupiedIndex & OccupiedVillageMask;
            if (occupiedIndex == OccupiedVillageMask)
            {
                region = new OccupiedRegion();
                return false;
            }
            occupiedIndex >>= OccupiedVillageShift;
            if (!_villageLocations[occupiedIndex].Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            region = _villageLocations[occupiedIndex];
            return true;
        }

        /// <summary>
        /// Map-reading version of the village lookup, with the same bounds and Contains checks as
        /// the structure overload.
        /// </summary>
        private bool TryGetVillageRegion(Vector3I location, out OccupiedRegion region)
        {
            if (location.AnyFactorSmallerThan(_locationsMinBound) || location.AnyFactorGreaterThan(_locationsMaxBound))
            {
                region = new OccupiedRegion();
                return false;
            }
            if (!Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            var occupiedIndex = _occupiedIndicesMap[To1D(location.X - Offset.X, location.Z - Offset.Y, Size.X)] & OccupiedVillageMask;
            if (occupiedIndex == OccupiedVillageMask)
            {
                region = new OccupiedRegion();
                return false;
            }
            occupiedIndex >>= OccupiedVillageShift;
            if (!_villageLocations[occupiedIndex].Contains(location))
            {
                region = new OccupiedRegion();
                return false;
            }
            region = _villageLocations[occupiedIndex];
            return true;
        }

        /// <summary>
        /// Uses the template's override size when set, else its real size.
        /// </summary>
        private static Vector3I GetDimensionsOverride(StructureTemplate template)
        {
            return template.DimensionsOverride ?? template.Dimensions;
        }

        /// <summary>
        /// Without size-override markers the box is the whole template, from zero to Dimensions - 1
        /// inclusive. With markers, the first two points in the set's enumeration order are ordered
        /// into a min and max corner and written back into the same array.
        /// </summary>
        private static void GetDimensionsOffset(StructureTemplate template, out Vector3I minOffset, out Vector3I maxOffset)
        {
            HashSet<Vector3I> dimensionOverrideOffsets;
            if (!template.Markers.TryGetValue(StructureTemplate.Marker.SizeOverrideOffsets, out dimensionOverrideOffsets) || dimensionOverrideOffsets.Count <= 0)
            {
                minOffset = Vector3I.Zero;
                maxOffset = template.Dimensions - Vector3I.One;
                return;
            }
            var offsets = dimensionOverrideOffsets.ToArray();
            GetBoxBounds(offsets[0], offsets[1], out offsets[0], out offsets[1]);
            minOffset = offsets[0];
            maxOffset = offsets[1];
        }

        /// <summary>
        /// Needs both marker kinds to be non-empty. The anchor is a random pick from the anchor
        /// set, which advances _random, and the appendage set is returned as stored, not copied.
        /// </summary>
        private bool TryGetBiomeOffsets(StructureTemplate template, out Vector3I anchor, out HashSet<Vector3I> appendage)
        {
            anchor = Vector3I.Zero;
            appendage = null;

            HashSet<Vector3I> anchors;
            if (!template.Markers.TryGetValue(StructureTemplate.Marker.BiomeAnchor, out anchors) || anchors.Count <= 0)
            {
                return false;
            }

            HashSet<Vector3I> appendages;
            if (!template.Markers.TryGetValue(StructureTemplate.Marker.BiomeAppendages, out appendages) || appendages.Count <= 0)
            {
                return false;
            }

            anchor = _random.Pick(anchors.ToArray());
            appendage = appendages;
            return true;
        }

        /// <summary>
        /// For each biome pair (A, B) named in the constraints, collects map cells whose four
        /// neighbours include at least one A cell and at least one B cell, which marks cells on a
        /// border between the two biomes. Pairs already in the list are skipped, so repeated
        /// constraints reuse earlier results.
        /// </summary>
        private void SetupBiomeUnions(List<Pair<Pair<BiomeType, BiomeType>, List<int>>> biomeUnionIndices, int maxIndexCount, PlacementConstraints constraints)
        {
            var position = new Vector2I();
            foreach (var checkPair in constraints.Biomes)
            {
                foreach(var biomeB in checkPair.B)
                {
                    var biomePair = new Pair<BiomeType, BiomeType>(checkPair.A, biomeB);
                    if (biomeUnionIndices.Any(x => x.A.A == biomePair.A && x.A.B == biomePair.B))
                    {
                        continue;
                    }

                    var results = new List<int>(_maxMapLength);

                    // Scans only the interior, from 1 to Size - 2, so every neighbour is a real
                    // cell; To1DSafe is only a further guard.
                    for (position.Y = 1; position.Y < Size.Y - 1; position.Y++)
                    {
                        for (position.X = 1; position.X < Size.X - 1; position.X++)
                        {
                            var canTraverseA = false;
                            var canTraverseB = false;

                            var up = position + Up;
                            var down = position + Down;
                            var left = position + Left;
                            var right = position + Right;

                            TestUnionLocation(up, biomePair.A, ref canTraverseA);
                            TestUnionLocation(down, biomePair.A, ref canTraverseA);
                            TestUnionLocation(left, biomePair.A, ref canTraverseA);
                            TestUnionLocation(right, biomePair.A, ref canTraverseA);
           
                            TestUnionLocation(up, biomePair.B, ref canTraverseB);
                            TestUnionLocation(down, biomePair.B, ref canTraverseB);
                            TestUnionLocation(left, biomePair.B, ref canTraverseB);
                            TestUnionLocation(right, biomePair.B, ref canTraverseB);
                    
                            // When A equals B, any cell with an A neighbour qualifies, because
                            // both flags are set by the same matches.
                            if (canTraverseA && canTraverseB) results.Add(To1DSafe(position));
                        }
                    }

                    // Shuffling before truncating keeps a random subset of at most maxIndexCount
                    // cells instead of the first cells in scan order.
                    results.Shuffle(_random);
                    if (results.Count > maxIndexCount) results.RemoveRange(maxIndexCount, results.Count - maxIndexCount);
                    biomeUnionIndices.Add(new Pair<Pair<BiomeType, BiomeType>, List<int>>(biomePair, results));
                }
            }
        }

        /// <summary>
        /// Only ever sets the flag, so calls for several neighbours combine as a logical OR.
        /// </summary>
        private void TestUnionLocation(Vector2I location, BiomeType test, ref bool available)
        {
            if (_biomeMap[To1DSafe(location)] == (byte)test) available = true;
        }

        public IntersectType IntersectsStructureRegion(Vector3I needleMinLocation, Vector3I needleMaxLocation, IntersectPlane plane = IntersectPlane.Both)
        {
            return IntersectsRegion(needleMinLocation, needleMaxLocation, _structureLocations, plane);
        }

        /// <summary>
        /// A chunk is treated as an 8-cell cube from its key, with the max corner at key + 8, which
        /// overlaps the next chunk's first cell because the tests are inclusive.
        /// </summary>
        public IntersectType IntersectsOccupiedRegion(ChunkKey key, IntersectPlane plane = IntersectPlane.Both)
        {
            var needleMinLocation = key.Vector3I();
            var needleMaxLocation = needleMinLocation + new Vector3I(8);
            return IntersectsRegion(needleMinLocation, needleMaxLocation, _structureLocations, plane);
        }

        /// <summary>
        /// Same cube as above, tested against the village boxes.
        /// </summary>
        public IntersectType IntersectsVillageRegion(ChunkKey key, IntersectPlane plane = IntersectPlane.Both)
        {
            var needleMinLocation = key.Vector3I();
            var needleMaxLocation = needleMinLocation + new Vector3I(8);
            return IntersectsRegion(needleMinLocation, needleMaxLocation, _villageLocations, plane);
        }

        /// <summary>
        /// Returns the first non-None result in array order, so an Intersect with an earlier region
        /// hides an Inside with a later one.
        /// </summary>
        private static IntersectType IntersectsRegion(Vector3I needleMinLocation, Vector3I needleMaxLocation, OccupiedRegion[] regions, IntersectPlane plane)
        {
            foreach (var region in regions)
            {
                var type = IntersectsRegion(needleMinLocation, needleMaxLocation, region.Min, region.Max, plane);
                if (type != IntersectType.None)
                {
                    return type;
                }
            }
            return IntersectType.None;
        }

        /// <summary>
        /// All bounds are inclusive. None means no overlap on the chosen axes, Inside means the
        /// needle lies wholly within the haystack, and any other overlap falls through to
        /// Intersect. Horizontal ignores Y and Vertical ignores X and Z.
        /// </summary>
        private static IntersectType IntersectsRegion(Vector3I needleMinLocation, Vector3I needleMaxLocation, Vector3I haystackMinLocation, Vector3I haystackMaxLocation, IntersectPlane plane)
        {
            switch (plane)
            {
                case IntersectPlane.Horizontal:
                    if (!(haystackMinLocation.X <= needleMaxLocation.X &&
                          haystackMaxLocation.X >= needleMinLocation.X &&
                          haystackMinLocation.Z <= needleMaxLocation.Z &&
                          haystackMaxLocation.Z >= needleMinLocation.Z))
                    {
                        return IntersectType.None;
                    }
                    if (needleMinLocation.X >= haystackMinLocation.X &&
                        needleMaxLocation.X <= haystackMaxLocation.X &&
                        needleMinLocation.Z >= haystackMinLocation.Z &&
                        needleMaxLocation.Z <= haystackMaxLocation.Z)
                    {
                        return IntersectType.Inside;
                    }
                    break;
                case IntersectPlane.Vertical:
                    if (haystackMinLocation.Y > needleMaxLocation.Y ||
                        haystackMaxLocation.Y < needleMinLocation.Y)
                    {
                        return IntersectType.None;
                    }
                    if (needleMinLocation.Y >= haystackMinLocation.Y &&
                        needleMaxLocation.Y <= haystackMaxLocation.Y)
                    {
                        return IntersectType.Inside;
                    }
                    break;
                case IntersectPlane.Both:
                    if (!(haystackMinLocation.X <= needleMaxLocation.X &&
                          haystackMaxLocation.X >= needleMinLocation.X &&
                          haystackMinLocation.Z <= needleMaxLocation.Z &&
                          haystackMaxLocation.Z >= needleMinLocation.Z &&
                          haystackMinLocation.Y <= needleMaxLocation.Y &&
                          haystackMaxLocation.Y >= needleMinLocation.Y))
                    {
                        return IntersectType.None;
                    }
                    if (needleMinLocation >= haystackMinLocation &&
                        needleMaxLocation <= haystackMaxLocation)
                    {
                        return IntersectType.Inside;
                    }
                    break;
            }
            return IntersectType.Intersect;
        }

        /// <summary>
        /// Adds each village's box centre using integer division, so odd spans round toward Min:
        /// Min 10 and Max 15 give 12.
        /// </summary>
        public void QueryWorldGenVillageLocations(Lyst<Vector3I> locations)
        {
            foreach (var v in _villageLocations)
                locations.Add((v.Max - v.Min) / 2 + v.Min);
        }

        /// <summary>
        /// Scans every map cell row by row and stops after searchLimit results. A cell that passes
        /// findLocationFunc is not taken at once: the first hit only jumps 3 cells forward in X and
        /// Z and arms shift, and the next hit is recorded and then jumps 30 in both axes. Because Z
        /// is changed inside the X loop, each jump also moves the scan to a later row.
        /// </summary>
        public void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, MapData, Vector3I, bool> findLocationFunc, Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit)
        {
            if (searchLimit <= 0) return;

            var maxX = Offset.X + Size.X;
            var maxZ = Offset.Y + Size.Y;

            var mapLocation = new Vector3I();
            var shift = false;

            for (mapLocation.Z = Offset.Y; mapLocation.Z < maxZ; mapLocation.Z++)
            {
                for (mapLocation.X = Offset.X; mapLocation.X < maxX; mapLocation.X++)
                {
                    MapData mapData;
                    if (TryGetMapData(mapLocation.X, mapLocation.Z, out mapData))
                    {
                        // The Y passed to the predicate and stored in results is the cell's height
                        // from the map data.
                        mapLocation.Y = mapData.Height;

                        if (findLocationFunc(this, mapData, mapLocation))
                        {
                            if (shift)
                            {
                                results.Add(mapLocation + resultOffset);
                                searchLimit--;
                                mapLocation.X += 30;
                                mapLocation.Z += 30;
                                shift = false;
                            }
                            else
                            {
                                mapLocation.X += 3;
                                mapLocation.Z += 3;
                                shift = true;
                            }
                        }
                    }
                    // Checked after each cell, so the scan ends as soon as the last wanted result
                    // is added.
                    if (searchLimit == 0) return;
                }
            }
        }

        /// <summary>
        /// Returns the first placement whose template code matches, in bucket order and then in
        /// each map's enumeration order. A structure filed in several chunks is found through
        /// whichever chunk comes first, and the output values are the same for every chunk.
        /// </summary>
        public bool QueryWorldGenStructureData(string structureCode, out StructureTemplate template, out Vector3I location, out uint rotation)
        {
            template = null;
            location = Vector3I.Zero;
            rotation = 0;
            foreach (ChunkKeyMap<List<StructurePlacement>> map in _structureMaps)
            {
                foreach (KeyValuePair<ChunkKey, List<StructurePlacement>> value in map)
                {
                    foreach (StructurePlacement structurePlacement in value.Value)
                    {
                        if (structurePlacement.Template.Code != structureCode) continue;
                        template = structurePlacement.Template;
                        location = structurePlacement.Location;
                        rotation = structurePlacement.Rotation;
                        return true;
                    }
                }
            }
            return false;
        }
}
}
