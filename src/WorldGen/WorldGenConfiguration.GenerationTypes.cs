/*
 * Declares the data types that world generation works with. These are a bit-packed per-tile
 * record, descriptions of structure and path placements, an A* search cell used to lay paths,
 * weighted pick-without-replacement pools of structure options, and placement constraints read
 * from config blobs. UniqueStructurePool turns blob options into PoolConfig entries, and PickAll
 * draws from them. Each drawn PoolConfig then supplies a template and, for off-map entries, a
 * fixed world location. StructureGen carries a chosen template, rotation and map transform, and
 * GetHeight uses it to sample the owning configuration's height map. PathGenAStarCell scores
 * candidate path tiles against the path map and against tiles already claimed by other paths.
 */
using System;
using Plukit.Base;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Dornenor.Collections;
using Dornenor.Logic;
using Microsoft.Xna.Framework.Graphics;
using Simplex;

namespace Dornenor.WorldGen {
    public partial class WorldGenConfiguration {

        public static readonly DateTime MinimumCreationDate = new DateTime(2017, 11, 3, 23, 25, 0);

        #region Random globals
        // Random global stuff
        private static readonly Vector2I Up = new Vector2I(0, -1);
        private static readonly Vector2I Down = new Vector2I(0, 1);
        private static readonly Vector2I Left = new Vector2I(-1, 0);
        private static readonly Vector2I Right = new Vector2I(1, 0);
        /// <summary>
        /// Maps each step direction to the direction perpendicular to it. In PathGenAStarCell the
        /// key is parent.Location - location. For example, stepping from (5,5) to (5,6) gives key
        /// Up, so the perpendicular is Left and the width sweep runs (5,6), (4,6) and onward.
        /// </summary>
        private static readonly Dictionary<Vector2I, Vector2I> PathSearchDirections = new Dictionary<Vector2I, Vector2I> { { Up, Left }, { Right, Up }, { Down, Right }, { Left, Down } };
        /// <summary>
        /// Holds the same four (direction, perpendicular) pairs as PathSearchDirections, stored as
        /// a set so an ordered pair can be tested for membership.
        /// </summary>
        private static readonly HashSet<Pair<Vector2I, Vector2I>> AnticlockwiseCorners = new HashSet<Pair<Vector2I, Vector2I>> { new Pair<Vector2I, Vector2I>(Up, Left), new Pair<Vector2I, Vector2I>(Left, Down), new Pair<Vector2I, Vector2I>(Down, Right), new Pair<Vector2I, Vector2I>(Right, Up) };
        #endregion

        /// <summary>
        /// Packed per-tile record. ExtraData uses bits 4-7 for Path, bits 2-3 for SurfaceAlt and
        /// bit 1 for BiomeStipple; bit 0 is not touched by these accessors.
        /// </summary>
        public struct MapData {
            public uint OccupiedIndex;
            public short Height;
            public BiomeType Biome;
            public byte ExtraData;

            public const byte PathValueMask = 0xf0;
            public const byte PathValueShift = 0x04;
            public PathMask Path {
                get { return (PathMask)((ExtraData & PathValueMask) >> PathValueShift); }
                // Clears the four path bits, then ORs in the shifted value, so other fields
                // survive. For example, value 0x3 stores 0x30. Any bits shifted past bit 7 are
                // dropped by the byte cast.
                set { ExtraData = (byte)((ExtraData & ~PathValueMask) | ((byte)value << PathValueShift)); }
            }

            public const byte SurfaceAltMask = 0xc;
            public const byte SurfaceAltShift = 0x02;
            public SurfaceAltType SurfaceAlt {
                get { return (SurfaceAltType)((ExtraData & SurfaceAltMask) >> SurfaceAltShift); }
                // The field is two bits wide, so only SurfaceAltType values 0-3 round-trip through
                // this property.
                set { ExtraData = (byte) ((ExtraData & ~SurfaceAltMask) | ((byte)value << SurfaceAltShift)); }
            }

            public const byte BiomeStippleMask = 0x02;
            public const byte BiomeStippleShift = 0x01;
            public bool BiomeStipple {
                get { return ((ExtraData & BiomeStippleMask) >> BiomeStippleShift) != 0; }
// ReSharper disable RedundantCast
                set { ExtraData = (byte) ((ExtraData & ~BiomeStippleMask) | ((value ? 1 : 0) << BiomeStippleShift)); }
// ReSharper restore RedundantCast
            }
        }
        /// <summary>
        /// One planned structure placement. A null Template describes a bare location with zero
        /// Dimensions, and GetHeight then reads the height at SpawnLocation.
        /// </summary>
        private struct StructureGen {
            public readonly StructureTemplate Template;
            public Vector3I Dimensions;
            public Vector2I SpawnLocation;
            public readonly uint Rotation;
            public Matrix4I MapTransform;
            public readonly bool AllowSurfaceAlts;
            public readonly bool AllowGatherables;
            public readonly bool IsVillageBuilding;
            public readonly Vector3I? IsOffmapBuilding;
            public readonly bool TryPlace;

            public StructureGen(StructureTemplate template, Vector2I spawnLocation, uint rotation, Matrix4I mapTransform, bool allowSurfaceAlts, bool allowGatherables, bool isVillageBuilding, Vector3I? isOffmapBuilding, bool tryPlace) {
                Template = template;
                Dimensions = template != null ? GetDimensionsOverride(template) : Vector3I.Zero;
                SpawnLocation = spawnLocation;
                Rotation = rotation;
                MapTransform = mapTransform;
                AllowSurfaceAlts = allowSurfaceAlts;
                AllowGatherables = allowGatherables;
                IsVillageBuilding = isVillageBuilding;
                IsOffmapBuilding = isOffmapBuilding;
                TryPlace = tryPlace;
            }

            /// <summary>
            /// Picks the ground height for the placement. An off-map building uses its own Y
            /// through NormaliseTileY. With no template, the height at SpawnLocation is used. If
            /// the template's dimension offset is non-zero, the height is read at that offset after
            /// MapTransform. Otherwise the result is the minimum height over the template's biome
            /// offset points.
            /// </summary>
            public float GetHeight(WorldGenConfiguration config) {
                if (IsOffmapBuilding != null)
                    return config.NormaliseTileY(IsOffmapBuilding.Value.Y);
                if (Template == null)
                    return config._heightMap[config.To1DSafe(SpawnLocation)];
                Vector3I p, p2;
                GetDimensionsOffset(Template, out p, out p2);
                if (p == Vector3I.Zero) {
                    Vector3I offset;
                    HashSet<Vector3I> biomeOffset;
                    // When no biome offsets exist for the template, the height falls back to the
                    // spawn tile's height.
                    if (!config.TryGetBiomeOffsets(Template, out offset, out biomeOffset)) return config._heightMap[config.To1DSafe(SpawnLocation)];
                    bool addedOffset = biomeOffset.Add(offset);
                    float min = float.MaxValue;
                    foreach (var b in biomeOffset) {
                        float val = config._heightMap[config.To1DSafe(ToVector2I(MapTransform.ApplyW1(b)))];
                        if (val < min) min = val;
                    }
                    // The offset is removed only when it was not already in the set.
                    if (addedOffset) biomeOffset.Remove(offset);
                    // The minimum is clamped to zero, so a lowest sample of -3 gives 0. The spawn
                    // height is used only if no sample lowered min below float.MaxValue.
                    return min == float.MaxValue ? config._heightMap[config.To1DSafe(SpawnLocation)] : Math.Max(0, min);
                }
                return config._heightMap[config.To1DSafe(ToVector2I(MapTransform.ApplyW1(p)))];
            }
        }

        /// <summary>
        /// Groups the buildings one village's paths must join. The village centre and spawn centre
        /// are each kept as an optional structure plus a location.
        /// </summary>
        private struct PathGen {
            public readonly List<StructureGen> Buildings;
            public Pair<StructureGen?, Vector2I> VillageCentre;
            public Pair<StructureGen?, Vector2I> SpawnCentre;
            public readonly bool ConnectToSpawn;

            public PathGen(List<StructureGen> buildings, Pair<StructureGen?, Vector2I> villageCentre, Pair<StructureGen?, Vector2I> spawnCentre, bool connectToSpawn) {
                Buildings = buildings;
                VillageCentre = villageCentre;
                SpawnCentre = spawnCentre;
                ConnectToSpawn = connectToSpawn;
            }
        }
        /// <summary>
        /// A* node. Dist is the accumulated step cost from the start, Value is Dist plus the cell's
        /// fixed heuristic, and Parent links back for path reconstruction.
        /// </summary>
        private class PathGenAStarCell {
            public PathGenAStarCell Parent;
            public double Value;
            public double Dist;
            public Vector2I Location;

            private readonly double _heuristic;

            /// <summary>
            /// Builds a node that carries only a score, with no location, parent or heuristic.
            /// </summary>
            public PathGenAStarCell(double value) {
                Parent = null;
                Value = value;
                Dist = 0;
                Location = Vector2I.Zero;
                _heuristic = 0;
            }

            public PathGenAStarCell(PathGenAStarCell parent, Vector2I location, Vector2I end, ICollection<Vector2I> impassable, WorldGenConfiguration config) {
                Location = location;

                // A parentless cell is the search start, so it has zero cost and a zero heuristic.
                if (parent == null) {
                    Value = 0;
                    Dist = 0;
                } else {
                    _heuristic = Heuristic(Location, end, config);

                    var direction = parent.Location - location;
                    var orthogonal = PathSearchDirections[direction];
                    var checkLocation = location;

                    // Penalty for overlapping another path because it looks nasty
                    double pathOverlapPenalty = 0;
                    // Walks _pathWidth tiles sideways from the location and adds 1 for each tile
                    // in the impassable set. For example, with width 3 and one blocked tile the
                    // penalty is 1.
                    for (int i = 0; i < config._pathWidth; i++) {
                        if (impassable.Contains(checkLocation))
                            pathOverlapPenalty++;
                        checkLocation += orthogonal;
                    }

                    // Bonus for path continuity if being wide
                    if (IsPath(config._pathMap[config.To1DSafe(location)]) && IsPath(config._pathMap[config.To1DSafe(location + orthogonal)])) {
                        pathOverlapPenalty--;
                        if (!IsPath(config._pathMap[config.To1DSafe(location - orthogonal)])) //Doesn't have to be the outside.
                            pathOverlapPenalty--;
                        else
                            pathOverlapPenalty++;
                    } else
                        pathOverlapPenalty++;
                    // The overlap and continuity adjustment is folded into the heuristic, so it
                    // stays fixed even if the parent changes later.
                    _heuristic += pathOverlapPenalty;

                    AssignParent(parent);
                }
            }

            /// <summary>
            /// Recomputes Dist from the new parent's Dist plus one step, and Value from that. This
            /// lets the search re-parent a cell when it finds a cheaper route.
            /// </summary>
            public void AssignParent(PathGenAStarCell parent) {
                Parent = parent;
                Dist = parent.Dist + Distance(parent.Location.X, parent.Location.Y, Location.X, Location.Y);
                Value = Dist + _heuristic;
            }

            private static double Heuristic(Vector2I location, Vector2I final, WorldGenConfiguration config) {
                // Tiles that are already path get 2 subtracted from the octile distance, which
                // pulls the search toward reusing existing paths.
                var bonusForPath = IsPath(config._pathMap[config.To1DSafe(location)]) ? 2 : 0;
                return OctileDistance(location, final) - bonusForPath;
            }
        }
        /// <summary>
        /// One structure source with its placement flags. Precedence is off-map template first,
        /// then fixed template, then pool, and only the first non-null source is consulted.
        /// </summary>
        private struct PoolConfig {
            private readonly StructureTemplate _template;
            private readonly StructurePool _pool;
            private readonly OffmapTemplate _offmap;
            public readonly PlacementConstraints Constraints;
            public readonly bool Important;
            public readonly bool AllowSurfaceAlts;
            public readonly bool AllowGatherables;
            public readonly bool TryPlace;

            public PoolConfig(StructureTemplate template, StructurePool pool, OffmapTemplate offmap, PlacementConstraints? constraints, bool important, bool allowSurfaceAlts, bool allowGatherables, bool tryPlace) {
                _template = template;
                _pool = pool;
                _offmap = offmap;
                // Missing constraints become EmptyConstraints, whose Biomes list is null.
                Constraints = constraints ?? PlacementConstraints.EmptyConstraints();
                Important = important;
                AllowSurfaceAlts = allowSurfaceAlts;
                AllowGatherables = allowGatherables;
                TryPlace = tryPlace;
            }

            /// <summary>
            /// An off-map entry or fixed template always succeeds. A pool succeeds only when Pick
            /// returns a value. When no source yields a template, the result is false with a null
            /// template.
            /// </summary>
            public bool TryGetTemplate(DeterministicRandom random, out StructureTemplate template) {
                if (_offmap != null) {
                    template = _offmap.Template;
                    return true;
                } else if (_template != null) {
                    template = _template;
                    return true;
                } else if (_pool != null) {
                    var picked = _pool.Pick(random);
                    if (picked.HasValue) {
                        template = picked.Value;
                        return true;
                    }
                }
                template = null;
                return false;
            }

            /// <summary>
            /// Only off-map entries have a fixed world location. Every other entry reports false
            /// and Vector3I.Zero.
            /// </summary>
            public bool TryGetWorldLocation(out Vector3I location) {
                if (_offmap != null) {
                    location = _offmap.WorldLocation;
                    return true;
                }
                location = Vector3I.Zero;
                return false;
            }

            /// <summary>
            /// Single templates are matched by Code, and pools answer through their own Contains.
            /// An entry with no source matches nothing.
            /// </summary>
            public bool ContainsStructure(StructureTemplate template) {
                if (_offmap != null) return _offmap.Template.Code == template.Code;
                if (_template != null) return _template.Code == template.Code;
                if (_pool != null) return _pool.Contains(template);
                return false;
            }
        }

        private class UniqueStructurePool {
            private readonly List<KeyValuePair<double, PoolConfig>> _pool;
            private int _pickLimit;

            /// <summary>
            /// Each option blob supplies a "chance" weight and at most one of "template", "pool" or
            /// "offmap", checked in that order. An option with none of these yields a PoolConfig
            /// whose TryGetTemplate returns false. Every option inherits constraints, importance
            /// and flags from structureConfig.
            /// </summary>
            public UniqueStructurePool(PoolConfig structureConfig, IEnumerable<BlobEntry> options, int? pickLimit) {
                _pool = new List<KeyValuePair<double, PoolConfig>>();
                foreach (var option in options) {
                    var optionBlob = option.Blob();
                    var chance = optionBlob.GetDouble("chance");
                    StructureTemplate optionTemplate = null;
                    StructurePool optionPool = null;
                    OffmapTemplate optionOffmap = null;
                    if (optionBlob.Contains("template")) optionTemplate = ServerContext.StructureDatabase.GetTemplate(optionBlob.GetString("template"));
                    else if (optionBlob.Contains("pool")) optionPool = ServerContext.StructureDatabase.GetStructurePool(optionBlob.GetString("pool"));
                    else if (optionBlob.Contains("offmap")) optionOffmap = ServerContext.StructureDatabase.GetOffmapTemplate(optionBlob.GetString("offmap"));

                    _pool.Add(new KeyValuePair<double, PoolConfig>(chance, new PoolConfig(optionTemplate, optionPool, optionOffmap, structureConfig.Constraints, structureConfig.Important, structureConfig.AllowSurfaceAlts, structureConfig.AllowGatherables, structureConfig.TryPlace)));
                }
                // Options are kept sorted by ascending chance before any weighted pick.
                _pool.Sort((x, y) => x.Key.CompareTo(y.Key));
                // The pick limit is capped at the option count, and a null limit means all
                // options. For example, with 5 options a limit of 2 stays 2, while 9 becomes 5.
                _pickLimit = pickLimit != null && pickLimit.Value < _pool.Count ? pickLimit.Value : _pool.Count;
            }

            /// <summary>
            /// Each successful pick consumes one unit of the limit and removes the chosen option,
            /// so no option can be drawn twice.
            /// </summary>
            private bool TryPick(DeterministicRandom random, out Maybe<PoolConfig> maybe) {
                if (_pool.Count <= 0 || _pickLimit <= 0) {
                    maybe = default(Maybe<PoolConfig>);
                    return false;
                }
                _pickLimit--;
                int poolIndex = random.WeighedIndex(_pool);
                var picked = _pool[poolIndex];
                _pool.RemoveAt(poolIndex);
                maybe = new Maybe<PoolConfig>(picked.Value);
                return true;
            }

            /// <summary>
            /// Draws until the limit or the options run out, giving min(limit, options) configs.
            /// The pool is consumed, so a second call returns an empty list.
            /// </summary>
            public IEnumerable<PoolConfig> PickAll(DeterministicRandom random) {
                var poolConfigs = new List<PoolConfig>(_pickLimit);
                Maybe<PoolConfig> maybe;
                while (TryPick(random, out maybe))
                    poolConfigs.Add(maybe.Value);
                return poolConfigs;
            }
        }

        /// <summary>
        /// A village building together with its footprint after rotation and its minimum corner. It
        /// is kept as a class so its fields can be updated where it is stored.
        /// </summary>
        private class VillageBuildingPlacement {
            public StructureGen Gen;
            public Vector3I RotatedDimensions;
            public Vector3I MinLocation;
            public readonly bool ImportantBuilding;

            public VillageBuildingPlacement(StructureGen gen, Vector3I rotatedDimensions, Vector3I minLocation, bool important) {
                Gen = gen;
                RotatedDimensions = rotatedDimensions;
                MinLocation = minLocation;
                ImportantBuilding = important;
            }
        }

        ///<summary>
        /// 3D boundary describes where the structure occupies
        /// </summary>
        public struct OccupiedRegion {
            public Vector3I Min;
            public Vector3I Max;
            public bool AllowExtraGeneration;
            public bool AllowBiomeGeneration;
            public bool AllowGatherableGeneration;

            /// <summary>
            /// Both bounds are inclusive. For example, Min (0,0,0) and Max (2,2,2) cover 27 tiles.
            /// </summary>
            public bool Contains(Vector3I location) {
                return location.X >= Min.X && location.X <= Max.X && location.Y >= Min.Y && location.Y <= Max.Y && location.Z >= Min.Z && location.Z <= Max.Z;
            }
        }

        /// <summary>
        /// Per-village settings: a centre pool, pools for the other buildings, and flags that are
        /// copied onto the village's occupied regions.
        /// </summary>
        private class VillageSpecification {
            public VillageKind Kind;
            public PoolConfig CentrePool;
            public List<PoolConfig> BuildingPools;
            public bool AllowExtraGeneration;
            public bool AllowBiomeGeneration;
            public bool AllowGatherableGeneration;
        }

        /// <summary>
        /// Placement limits read from config. A zero HeightRange is the default when none is given.
        /// </summary>
        private struct PlacementConstraints {
            public Vector2I HeightRange;
            public List<Pair<BiomeType, HashSet<BiomeType>>> Biomes;
            public bool BoundsCheck;
            public bool FullBoundsCheck;
            public bool AllRotations;

            public PlacementConstraints(Blob config) {
                HeightRange = Vector2I.Zero;
                // AsRange receives the key name along with the raw vector.
                if (config.Contains("heightRange"))
                    HeightRange = AsRange(config.GetBlob("heightRange").GetVector2I(), "heightRange");
                // Each biome entry is either a plain name with an empty union set, or a blob
                // giving "biome" plus a "union" list. Names are parsed case-insensitively, and
                // Enum.Parse throws on an unknown name.
                if (config.Contains("biomes"))
                    Biomes = new List<Pair<BiomeType, HashSet<BiomeType>>>(config.GetList("biomes").Select(x => {
                        if (x.Kind == BlobEntryKind.String) return new Pair<BiomeType, HashSet<BiomeType>>((BiomeType)Enum.Parse(typeof(BiomeType), x.GetString(), true), new HashSet<BiomeType>());
                        var xBlob = x.Blob();
                        return new Pair<BiomeType, HashSet<BiomeType>>((BiomeType)Enum.Parse(typeof(BiomeType), xBlob.GetString("biome"), true), new HashSet<BiomeType>(xBlob.GetStringList("union").Select(y => (BiomeType)Enum.Parse(typeof(BiomeType), y, true))));
                    }));
                else Biomes = new List<Pair<BiomeType, HashSet<BiomeType>>>(((BiomeType[])Enum.GetValues(typeof(BiomeType))).Select(x => new Pair<BiomeType, HashSet<BiomeType>>(x, null)));
                BoundsCheck = config.GetBool("boundsCheck", false);
                FullBoundsCheck = config.GetBool("fullBoundsCheck", false);
                // All rotations are allowed unless the config turns them off.
                AllRotations = config.GetBool("allRotations", true);
            }
            /// <summary>
            /// Matches a biome against either the primary entry or its union set. It iterates
            /// Biomes, so that list must be non-null, which EmptyConstraints does not provide.
            /// </summary>
            public bool Contains(BiomeType biome) {
                foreach (var pair in Biomes) {
                    if (pair.A == biome) return true;
                    if (pair.B != null && pair.B.Contains(biome)) return true;
                }
                return false;
            }

            public static PlacementConstraints EmptyConstraints() {
                return new PlacementConstraints { HeightRange = Vector2I.Zero, Biomes = null, BoundsCheck = false, FullBoundsCheck = false, AllRotations = true };
            }
        }

        public static class BiomeTypeHelper {
            public static BiomeType FromString(string s) {
                // Case-insensitive parse, so "forest" and "Forest" give the same value, and an
                // unknown name throws.
                return (BiomeType) Enum.Parse(typeof (BiomeType), s, true);
            }
        }

        public static class SurfaceAltTypeHelper {
            public static bool HasFlag(SurfaceAltType value, SurfaceAltType flag) {
                // True only when every bit of flag is set in value, so a zero flag always returns
                // true.
                return (value & flag) == flag;
            }
        }

        public static class PathMaskHelper {
            public static bool HasFlag(PathMask value, PathMask flag) {
                // Same all-bits test as SurfaceAltTypeHelper, applied to PathMask.
                return (value & flag) == flag;
            }
        }
    }
}
