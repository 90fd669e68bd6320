/*
 * Loads a voxel structure template from config and turns each voxel colour into a mapping entry.
 * It then stamps that template into world chunks or the live world under one of eight
 * orientations. The constructor checks the mapping and packs the voxels into two arrays: voxels
 * with a placement constraint, and voxels to write. Each packed value holds an entry index plus a
 * linear offset; per-chunk templates instead store one bare entry index per voxel. TryPlace tests
 * the constraint voxels through the orientation transform and calls the private Stamp only if
 * every test passes, while StampChunk, Stamp and StampOutSideWorldGen write without tests. Biome
 * materials are resolved into one per-instance buffer that each placement call refills before it
 * reads or writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.Voxel;
using Dornenor.WorldGen.Biomes;

namespace Dornenor.WorldGen.Structures {
    /// <summary>
    /// A template is built once from config and reused for every placement. _entries, _materials
    /// and _materialTilesSpare are parallel arrays, indexed by the entry index stored in the packed
    /// voxel arrays.
    /// </summary>
    public sealed class StructureTemplate {
        /// <summary>
        /// Named point sets read from the config's markers list. The constructor creates an empty
        /// set for every value, so Markers[kind] can be read for any kind without checking for a
        /// missing key.
        /// </summary>
        public enum Marker {
            Path,
            Front,
            DefaultSpawnOverride,
            LookAtOverride,
            Lightpost,
            SizeOverrideOffsets,
            BiomeAnchor,
            BiomeAppendages,
            TileSpawnLoc,
            QuestLocation,
            Waypoint1,
            Waypoint2,
            Waypoint3,
            Waypoint4,
            Waypoint5,
            Waypoint6,
            Waypoint7,
            Waypoint8,
            Waypoint9,
            Waypoint10,
        }
        /// <summary>
        /// Packed voxels that carry a constraint (requireEmpty, matches, rejects or requireOpen),
        /// read only by TryPlace. Each value holds the entry index in the low 8 bits and the linear
        /// offset x + z*X + y*X*Z above them. This array is empty for per-chunk templates.
        /// </summary>
        private readonly uint[] _checks;
        /// <summary>
        /// Voxels to write. Normal templates store them packed like _checks and leave out entries
        /// that write nothing. Per-chunk templates store the bare entry index of every voxel in y,
        /// z, x order, so StampChunk can index it by offset.
        /// </summary>
        private readonly uint[] _tiles;
        private readonly Entry[] _entries;

        /// <summary>
        /// Placement offset from config. The constructor shifts it back by half the X and Z size,
        /// so the configured offset addresses the middle of the footprint rather than its corner.
        /// </summary>
        private Vector3I _offset;
        public Vector3I Offset { get { return _offset; } }

        public Vector3I Dimensions { get; private set; }
        /// <summary>
        /// Per-axis span between the two SizeOverrideOffsets marker locations. It stays null when
        /// the config gives none or gives them in a rejected form.
        /// </summary>
        public Vector3I? DimensionsOverride { get; private set; }
        public Dictionary<Marker, HashSet<Vector3I>> Markers { get; private set; }

        /// <summary>
        /// Material code per entry. It is null when the entry names no material or when its code
        /// failed revalidation.
        /// </summary>
        private readonly string[] _materials;
        /// <summary>
        /// Scratch holders refilled by biome.FetchMaterials on each placement call. Every call on
        /// this instance shares them, so their contents hold only for the call that filled them.
        /// </summary>
        private readonly TileConfigurationHolder[] _materialTilesSpare;
        /// <summary>
        /// When true, the template is written cell by cell per chunk by the private StampChunk, and
        /// StampOutSideWorldGen refuses it.
        /// </summary>
        private readonly bool _perChunkStamp;
        
        /// <summary>
        /// Passed where no chunk limit applies. Every caller that passes it also passes checkChunk
        /// false, so the key is never consulted.
        /// </summary>
        private ChunkKey _nullKey = ChunkKey.Invalid;
        /// <summary>
        /// Sky tile, created on the first stamp. It is written over every part of an existing
        /// compound whose main cell a single tile replaces.
        /// </summary>
        private Tile? _skyTile;

        /// <summary>
        /// Reads code, file, offset and markers, loads the voxel object, then turns the colour
        /// mapping into entries. With revalidate, tile codes, compound rotation and waypoint kinds
        /// are checked and unused colours are logged; unknown codes and unmapped voxel colours then
        /// throw instead of only being logged. The voxel colours are packed into _checks and _tiles
        /// last.
        /// </summary>
        public StructureTemplate(Blob config, bool revalidate) {
            Code = config.GetString("code");
            var file = config.GetString("file");
            _offset = config.GetBlob("offset").GetVector3I();
            _perChunkStamp = config.GetBool("perChunkStamp", false);
            var voxelObject = VoxelResourceLoader.FetchVoxelObjectSync(GameContext.Resources, file);
            Dimensions = voxelObject.Dimensions;
            // Each axis must be between 1 and 511 tiles.
            if (Dimensions.MaxAxisLength() > 511) {
                throw new Exception("Structure larger than 511 tiles " + Dimensions);
            }
            if (Dimensions.AnyFactorSmallerThan(Vector3I.One)) {
                throw new Exception("Structure is too small " + Dimensions);
            }
            // Integer halving: a footprint 9 wide moves the offset by -4, and one 10 wide moves it
            // by -5.
            _offset -= new Vector3I(voxelObject.Dimensions.X / 2, 0, voxelObject.Dimensions.Z / 2);
            Markers = new Dictionary<Marker, HashSet<Vector3I>>();
            foreach (Marker marker in Enum.GetValues(typeof(Marker))) {
                Markers.Add(marker, new HashSet<Vector3I>());
            }
            foreach (var markerEntry in config.FetchList("markers")) {
                var markerConfig = markerEntry.Blob();
                // Kind names are matched case-insensitively; an unknown name makes Enum.Parse
                // throw.
                var kind = (Marker)Enum.Parse(typeof(Marker),   markerConfig.GetString("kind"), true);
                var locations = markerConfig.GetList("locations");
                var locationSet = Markers[kind];
                // A later Front list replaces the earlier location only if it holds at least one
                // location. An empty later list keeps the earlier one.
                if (kind == Marker.Front && locationSet.Count > 0) {
                    Logger.WriteLine("Only one Front marker allowed per structure template: " + Code +". Using the last location specified");
                    if (locations.Count > 0) {
                        locationSet.Clear();
                    }
                }
                // Only the first SizeOverrideOffsets list with exactly two points counts; any
                // other is logged and skipped without adding locations. The override is the
                // per-axis span: (2,0,5) and (7,3,1) give (5,3,4).
                if(kind == Marker.SizeOverrideOffsets) {
                    if (locationSet.Count > 0 || locations.Count != 2) {
                        Logger.WriteLine("SizeOverrideOffsets must have exactly two locations per structure template: " + Code);
                        continue;
                    }
                    var first = locations[0].Blob().GetVector3I();
                    var second = locations[1].Blob().GetVector3I();
                    DimensionsOverride = Vector3I.Max(first, second) - Vector3I.Min(first, second);
                }
                foreach(var loc in locations) {
                    locationSet.Add(loc.Blob().GetVector3I()); 
                }
            }
            var mapping = new Dictionary<Color, int>();
            var entries = new List<Entry>();
            var duplicates = revalidate ? new HashSet<Color>() : null;
            var unknown = revalidate ? new List<String>() : null;
            foreach (var entry in config.GetBlob("mapping").KeyValueIteratable) {
                var color = ColorMath.ParseString(entry.Key);
                // Defaults for a plain string entry. The first entry writes no tile, so its colour
                // serves as the template's background. An Alt of uint.MaxValue means the biome
                // variant's alt is kept.
                var e = new Entry() {
                    Color = color,
                    RequireMatch = false,
                    RejectMatch = false,
                    RejectMatchWrite = true,
                    WriteTile = entries.Count > 0,
                    Rotation = 0,
                    RandomRotation = true,
                    TileBlob = null,
                    Alt = uint.MaxValue,
                };
                // A bare string sets only the material. Every string entry after the first also
                // requires its target cell to be empty.
                if(entry.Value.Kind == BlobEntryKind.String) {
                    e.Material = entry.Value.GetString();
                    e.RequireEmpty = mapping.Count > 0;
                } else {
                    var settings = entry.Value.Blob();
                    if (settings.Contains("material")) {
                        e.Material = settings.GetString("material");
                    }
                    e.RequireEmpty = settings.GetBool("requireEmpty");
                    e.RequireOpen = settings.GetBool("requireOpen", false);
                    e.RequireMatch = settings.GetBool("matches");
                    e.RejectMatch = settings.GetBool("rejects", false);
                    e.RejectMatchWrite = settings.GetBool("placeRejects", true);
                    // matches and rejects are mutually exclusive. A first entry with requireEmpty
                    // is refused, which mirrors the string form, where only later entries require
                    // empty.
                    if(e.RequireMatch && e.RejectMatch) {
                        throw new Exception("Mapping " + entry.Key + " in " + Code + " cannot both match and reject.");
                    }
                    if(e.RequireEmpty && mapping.Count == 0) {
                        throw new Exception("First mapping entry in" + Code + " must not have requiresEmpty as true.");
                    }
                    if (settings.Contains("writeTile")) e.WriteTile = settings.GetBool("writeTile");
                    e.Rotation = (uint)settings.GetLong("rotation", 0);
                    // An explicit rotation turns random rotation off, even if randomRotation is
                    // set to true.
                    e.RandomRotation = !settings.Contains("rotation") && settings.GetBool("randomRotation", true);
                    if (settings.Contains("tileBlob")) e.TileBlob = settings.FetchBlob("tileBlob").Clone();
                    e.Alt = (uint)settings.GetLong("alt", uint.MaxValue);
                    if (settings.Contains("pathingNodeWaypointKind")) e.PathingNodeWaypointKind = settings.GetString("pathingNodeWaypointKind");
                }
                // These checks need the tile and waypoint databases and run only when
                // revalidating.
                if(revalidate) {
                    if (mapping.ContainsKey(color)) {
                        duplicates.Add(color);
                    }
                    try {
                        if (e.Material != null) {
                            GameContext.TileDatabase.GetTileConfiguration(e.Material);
                        }
                    } catch(Exception) {
                        unknown.Add(e.Material + "(" + ColorMath.ToString(e.Color) + ")");
                        e.Material = null;
                    }
                    // Random rotation is refused for compound tiles whose footprint is wider than
                    // one tile in X or Z.
                    if(e.RandomRotation) {
                        if (e.Material != null) {
                            var materialTileConfiguration = GameContext.TileDatabase.GetTileConfiguration(e.Material);
                            if (materialTileConfiguration.CompoundComponent && materialTileConfiguration.CompoundSize.ZeroY().AnyFactorGreaterThan(Vector3I.One)) {
                                throw new Exception("Mapping " + entry.Key + " in " + Code + " cannot apply random rotation to compound " + materialTileConfiguration.Code + ".");
                            }
                        }
                    }
                    if (!e.PathingNodeWaypointKind.IsNullOrEmpty()) {
                        WaypointKind waypointKind;
                        if (!GameContext.WaypointDatabase.TryGet(e.PathingNodeWaypointKind, out waypointKind)) throw new Exception("Structure Template Mapping " + entry.Key + " in " + Code + " has a waypoint that does not exist: " + e.PathingNodeWaypointKind);
                    }
                }
                // The entry index is the order of appearance in the mapping, so the first key gets
                // index 0.
                mapping.Add(color, entries.Count);
                entries.Add(e);
            }
            // The mapping may hold at most 4095 entries, or 256 when voxels are packed with an
            // 8-bit entry index.
            if(mapping.Count > (_perChunkStamp ? 4095 : 256)) {
                throw new Exception("Structure maps more than " + (_perChunkStamp ? 4095 : 256) + " materials.");
            }
            var colors = voxelObject.ColorData;
            var volume = voxelObject.Dimensions.Volume();
            // Offsets are packed above the 8-bit entry index in a uint, so they must fit in 24
            // bits, which means the volume must stay below 2^24.
            if (!(volume < 16777216)) {
                throw new Exception("Structure maps a region larger than 16M tiles.");
            }
            if(revalidate) {
                if (duplicates.Count > 0) {
                    Logger.WriteLine(string.Format(CultureInfo.InvariantCulture, "Duplicate colors in structure template {1} file {2}: {0}", string.Join(" ", duplicates), Code, file));
                }
                var superfluous = new List<string>(entries.Count);
                // Collects every colour present, so mapping keys that no voxel uses can be logged.
                var usedColors = new UInt32Set(volume);
                for (var i = 0; i < volume; i++) {
                    usedColors.Add(colors[i].PackedValue);
                }
                foreach(var c in mapping) {
                    if(!usedColors.Contains(c.Key.PackedValue)) {
                        superfluous.Add(ColorMath.ToString(c.Key));
                    }
                }
                if (superfluous.Count > 0) {
                    Logger.WriteLine(string.Format(CultureInfo.InvariantCulture, "Unused colors in structure template {1} file {2}: {0}", string.Join(" ", superfluous), Code, file));
                }
                if(unknown.Count > 0) {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Non-existent tile codes in structure template {1} file {2}: {0}", string.Join(" ", unknown), Code, file));
                }
            }
            _entries = entries.ToArray();
            // _materials follows the order of _entries, so FetchMaterials fills the spare holders
            // index for index.
            _materials = entries.Select(x => x.Material).ToArray();
            _materialTilesSpare = new TileConfigurationHolder[_materials.Length];
            var checks = new List<uint>();
            var tiles = new List<uint>();
            // o walks ColorData linearly. The y, z, x loop order makes o equal to x + z*X + y*X*Z,
            // the offset that gets packed.
            var o = 0;
            var xz = Dimensions.X * Dimensions.Z;
            for (var y = 0; y < Dimensions.Y; y++) {
                for (var z = 0; z < Dimensions.Z; z++) {
                    for (var x = 0; x < Dimensions.X; x++) {
                        int entryIdx;
                        // Without revalidate, an unmapped colour is only logged. TryGetValue
                        // leaves entryIdx at 0 in that case, so the voxel takes the first entry.
                        if (!mapping.TryGetValue(colors[o], out entryIdx)) {
                            if(revalidate) {
                                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Unmapped color {0} ({3}) in structure template {1} file {2}", colors[o].ToString(), Code, file, ColorMath.ToString(colors[o])));
                            } else {
                                Logger.WriteLine(string.Format(CultureInfo.InvariantCulture, "Unmapped color {0} ({3}) in structure template {1} file {2}", colors[o].ToString(), Code, file, ColorMath.ToString(colors[o])));
                            }
                        }
                        // Per-chunk templates keep every voxel's entry index, including entries
                        // that write nothing; StampChunk skips those when writing.
                        if(_perChunkStamp) {
                            tiles.Add((uint)entryIdx);
                        } else {
                            // Example with X=4 and Z=5: voxel x=1, y=2, z=3 has offset 1 + 3*4 +
                            // 2*20 = 53. With entry 7 it packs to 7 | 53<<8 = 13575.
                            var t = (uint)(entryIdx | (x + z * Dimensions.X + y * xz) << 8);
                            var entry = _entries[entryIdx];
                            // A rejects entry is written only when placeRejects is true.
                            if (entry.WriteTile && (!entry.RejectMatch || entry.RejectMatchWrite)) {
                                tiles.Add(t);
                            }
                            if (entry.RequireEmpty || entry.RequireMatch || entry.RejectMatch || entry.RequireOpen) {
                                checks.Add(t);
                            }
                        }
                        o++;
                    }
                }
            }
            // Ensures the three loops visited exactly Volume() voxels.
            if (o != volume) throw new Exception();
            _checks = checks.ToArray();
            _tiles = tiles.ToArray();
        }

        public string Code {
            get;
            private set;
        }

        /// <summary>
        /// Uses this template's own size and offset.
        /// </summary>
        public void GetTransform(uint orientation, out Vector3I originOffset, out Matrix4I transform, out Vector3I rotatedDimensions, out Vector3I rotatedOffset) {
            GetTransform(orientation, Dimensions, Offset, out originOffset, out transform, out rotatedDimensions, out rotatedOffset);
        }
        /// <summary>
        /// Maps orientation 0 to 7 to an integer turn, or a turn with a mirror, about the vertical
        /// axis. Any other value throws. originOffset is the translation that brings the turned box
        /// back onto the positive range. For S, x becomes -x and z becomes -z, and adding (X,0,Z)
        /// restores 0..X and 0..Z. Quarter turns swap X and Z in rotatedDimensions and
        /// rotatedOffset.
        /// </summary>
        public static void GetTransform(uint orientation, Vector3I dimensions, Vector3I offset, out Vector3I originOffset, out Matrix4I transform, out Vector3I rotatedDimensions, out Vector3I rotatedOffset) {
            switch(orientation) {
                case 0: //N
                    transform = new Matrix4I {
                        M11 = 1,
                        M22 = 1,
                        M33 = 1,
                        M44 = 1,
                    };
                    originOffset = Vector3I.Zero;
                    rotatedDimensions = dimensions;
                    rotatedOffset = offset;
                    return;
                case 1: //E
                    transform = new Matrix4I {
                        M13 = +1,
                        M22 = +1,
                        M31 = -1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(dimensions.X, 0, 0);
                    rotatedDimensions = new Vector3I(dimensions.Z, dimensions.Y, dimensions.X);
                    rotatedOffset = new Vector3I(offset.Z, offset.Y, offset.X);
                    return;
                case 2: //S
                    transform = new Matrix4I {
                        M11 = -1,
                        M22 = +1,
                        M33 = -1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(dimensions.X, 0, dimensions.Z);
                    rotatedDimensions = dimensions;
                    rotatedOffset = offset;
                    return;
                case 3: //W
                    transform = new Matrix4I {
                        M13 = -1,
                        M22 = +1,
                        M31 = +1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(0, 0, dimensions.Z);
                    rotatedDimensions = new Vector3I(dimensions.Z, dimensions.Y, dimensions.X);
                    rotatedOffset = new Vector3I(offset.Z, offset.Y, offset.X);
                    return;
                // Orientations 4 to 7 are mirrored: each of their X/Z matrices has determinant -1,
                // while those of 0 to 3 have +1.
                case 4: //Mirrored East
                    transform = new Matrix4I {
                        M11 = +1,
                        M22 = +1,
                        M33 = -1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(0, 0, dimensions.Z);
                    rotatedDimensions = new Vector3I(dimensions.Z, dimensions.Y, dimensions.X);
                    rotatedOffset = new Vector3I(offset.Z, offset.Y, offset.X);
                    return;
                case 5: //Mirrored North
                    transform = new Matrix4I {
                        M13 = +1,
                        M22 = +1,
                        M31 = +1,
                        M44 = +1,
                    };
                    originOffset = Vector3I.Zero;
                    rotatedDimensions = dimensions;
                    rotatedOffset = offset;
                    return;
                case 6: //Mirrored West
                    transform = new Matrix4I {
                        M11 = -1,
                        M22 = +1,
                        M33 = +1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(dimensions.X, 0, 0);
                    rotatedDimensions = new Vector3I(dimensions.Z, dimensions.Y, dimensions.X);
                    rotatedOffset = new Vector3I(offset.Z, offset.Y, offset.X);
                    return;
                case 7: //Mirrored South
                    transform = new Matrix4I {
                        M13 = -1,
                        M22 = +1,
                        M31 = -1,
                        M44 = +1,
                    };
                    originOffset = new Vector3I(dimensions.X, 0, dimensions.Z);
                    rotatedDimensions = dimensions;
                    rotatedOffset = offset;
                    return;

                default:
                    throw new Exception("Unsupported orientation " + orientation);
            }
        }

        /// <summary>
        /// Chunk-limited placement with a given orientation. Constraint cells and writes outside
        /// key are skipped.
        /// </summary>
        public bool TryPlaceChunk(Biome biome, ChunkKey key, Vector3I worldOffset, uint orientation, ChunkFacade facade, DeterministicRandom random, WorldGenConfiguration config) {
            return TryPlace(biome, key, worldOffset.X, worldOffset.Y, worldOffset.Z, orientation, facade, random, config, true);
        }
        /// <summary>
        /// Placement with no chunk limit and an orientation drawn from random. That draw advances
        /// the same stream that Stamp later uses for tile rotations.
        /// </summary>
        public bool TryPlace(Biome biome, int xOffset, int yOffset, int zOffset, ChunkFacade facade, DeterministicRandom random, WorldGenConfiguration config) {
            return TryPlace(biome, _nullKey, xOffset, yOffset, zOffset, (uint)random.Next(0, 7), facade, random, config, false);
        }
        /// <summary>
        /// Returns false at the first failed constraint, or when the box overlaps a registered
        /// structure region, and writes nothing in either case. Otherwise it stamps and returns
        /// true. FetchMaterials must run before the checks, because matches and rejects compare
        /// against the holders it fills.
        /// </summary>
        public bool TryPlace(Biome biome, ChunkKey key, int xOffset, int yOffset, int zOffset, uint orientation, ChunkFacade facade, DeterministicRandom random, WorldGenConfiguration config, bool checkChunk) {
            Vector3I originOffset, rotatedDimensions, rotatedOffset;
            Matrix4I transform;
            GetTransform(orientation, out originOffset, out transform, out rotatedDimensions, out rotatedOffset);
            // Final transform: rotate the template-local coordinates, then translate by
            // originOffset, the centred template offset and the world position.
            transform = transform.Translate(new Vector4I(originOffset + _offset + new Vector3I(xOffset, yOffset, zOffset), 0));

            var gameTiles = GameContext.TileMapping;
            var gameSolidTiles = GameContext.SolidTileMapping;
            biome.FetchMaterials(_materials, _materialTilesSpare);
            var X = Dimensions.X;
            var XZ = Dimensions.X * Dimensions.Z;
            for (var i = 0; i < _checks.Length; ++i) {
                var icr = _checks[i];
                // Inverse of the constructor's packing. 13575 gives entry 7 and offset 53, which
                // with X=4 and Z=5 decodes to y=53/20=2, z=13/4=3 and x=1.
                var entryIdx = icr & 0xFF;
                var entry = _entries[entryIdx];
                var o = (int)(icr >> 8);
                var vs = new Vector3I();
                vs.Y = o / XZ;
                o -= vs.Y * XZ;
                vs.Z = o / X;
                vs.X = o - vs.Z * X;
                var worldCheckLoc = transform.ApplyW1(vs);
                // With checkChunk, only constraint cells inside this chunk are tested.
                if (checkChunk && !key.Contains(worldCheckLoc.X, worldCheckLoc.Y, worldCheckLoc.Z)) continue;
                var tileId = facade.Read(worldCheckLoc.X, worldCheckLoc.Y, worldCheckLoc.Z).TileId;
                // requireEmpty fails on a solid tile, and also on a column that the world-gen map
                // data marks as path.
                if (entry.RequireEmpty) {
                    WorldGenConfiguration.MapData worldPos;
                    if (config != null && config.TryGetMapData(worldCheckLoc.X, worldCheckLoc.Z, out worldPos) && WorldGenConfiguration.IsPath(worldPos.Path)) return false;
                    if (gameSolidTiles[tileId]) return false;
                }
                if(entry.RequireMatch) {
                    // Compared against the biome's resolved tile for this entry, not against the
                    // raw material code.
                    if(tileId != _materialTilesSpare[entryIdx].V.Mapping) return false;
                }
                if(entry.RejectMatch) {
                    if(tileId == _materialTilesSpare[entryIdx].V.Mapping) return false;
                }
                if(entry.RequireOpen) if(!gameTiles[tileId].V.Open) return false;

            }
            // Bounds come from the transformed corners 0 and Dimensions. GetBoxBounds orders them
            // per axis, because rotation can swap min and max.
            if (config != null) {
                Vector3I minBounds = transform.ApplyW1(Vector3I.Zero);
                Vector3I maxBounds = transform.ApplyW1(Dimensions);
                WorldGenConfiguration.GetBoxBounds(minBounds, maxBounds, out minBounds, out maxBounds);
                if (config.IntersectsStructureRegion(minBounds, maxBounds, WorldGenConfiguration.IntersectPlane.Both)
                    != WorldGenConfiguration.IntersectType.None) return false;
            }
            Stamp(biome, key, facade, transform, orientation, _materialTilesSpare, random, checkChunk);
            return true;
        }

        /// <summary>
        /// Per-chunk templates take the cell-by-cell path, and all others go to Stamp limited to
        /// key. No constraints are checked here.
        /// </summary>
        public void StampChunk(Biome biome, ChunkKey key, Vector3I worldOffset, uint orientation, ChunkFacade facade, DeterministicRandom random, DayView dayView) {
            Vector3I originOffset, rotatedDimensions, rotatedOffset;
            Matrix4I transform;
            GetTransform(orientation, out originOffset, out transform, out rotatedDimensions, out rotatedOffset);
            var offsetTransform = transform.Translate(new Vector4I(originOffset + _offset + worldOffset, 0));
            biome.FetchMaterials(_materials, _materialTilesSpare);
            if (_perChunkStamp) StampChunk(biome, key, facade, offsetTransform, orientation, _materialTilesSpare, random, dayView);
            else Stamp(biome, key, facade, offsetTransform, orientation, _materialTilesSpare, random, true);
        }
        /// <summary>
        /// Stamps with orientation 0, no rotation matrix and no chunk limit.
        /// </summary>
        public void Stamp(Biome biome, int xOffset, int yOffset, int zOffset, ChunkFacade facade, DeterministicRandom random) {
            var transform = Matrix4I.Identity().Translate(new Vector4I(_offset + new Vector3I(xOffset, yOffset, zOffset), 0));
            biome.FetchMaterials(_materials, _materialTilesSpare);
            Stamp(biome, _nullKey, facade, transform, 0, _materialTilesSpare, random, false);
        }

        /// <summary>
        /// Writes every voxel in _tiles through transform. Compound tiles are expanded into their
        /// parts and buffered until after the loop, so they land over any single tile written into
        /// the same cells. TileBlob data and waypoint requests are applied for every listed voxel,
        /// even outside the chunk or when the entry has no material.
        /// </summary>
        private void Stamp(Biome biome, ChunkKey key, ChunkFacade facade, Matrix4I transform, uint orientation, TileConfigurationHolder[] materials, DeterministicRandom random, bool checkChunk) {
            var subs = Allocator.Vector3ITileLystAllocator.Allocate();
            var allSubs = Allocator.Vector3ITileLystAllocator.Allocate();
            var buffer = Allocator.Vector3ITileLystAllocator.Allocate();
            // Created lazily, and shared by both stamp paths.
            if (!_skyTile.HasValue) _skyTile = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode).MakeTile();
            var t1Count = _tiles.Length;
            var X = Dimensions.X;
            var XZ = Dimensions.X * Dimensions.Z;
            for (var i = 0; i < t1Count; ++i) {
                var icr = _tiles[i];
                var entryIdx = icr & 0xFF;
                var entry = _entries[entryIdx];
                var o = (int)(icr >> 8);
                var vs = new Vector3I();
                vs.Y = o / XZ;
                o -= vs.Y * XZ;
                vs.Z = o / X;
                vs.X = o - vs.Z * X;
                var mat = materials[entryIdx];
                var worldLoc = transform.ApplyW1(vs);
                if (entry.Material != null && (!checkChunk || key.Contains(worldLoc))) {
                    // Tile rotation relative to the template orientation, computed in uint
                    // arithmetic modulo 4. Orientation 1 with rotation 0 gives 3. Orientation 6
                    // with rotation 0 wraps below zero but still gives 2, because 2^32 is a
                    // multiple of 4. Random rotation draws once per voxel in array order.
                    var r = (4 - orientation + (entry.RandomRotation ? (uint)random.Next(4) : entry.Rotation)) % 4;
                    // r / 3.0f maps rotations 0..3 onto 0, 1/3, 2/3 and 1.
                    var variant = biome.GenerateVariant(mat.V, worldLoc.Z, worldLoc.X, r / 3.0f);
                    var tile = mat.V.MakeTile(entry.Alt == uint.MaxValue ? variant : mat.V.UpdateVariantWithNewAlt(variant, entry.Alt));
                    if (mat.V.CompoundComponent) {
                        mat.V.CompoundTiles(tile, worldLoc, subs);
                        buffer.AddAll(subs);
                    } else {
                        Tile existing;
                        // Replacing the main cell of an existing compound first clears all of its
                        // parts to sky, so the whole compound goes, not only the cell that was
                        // hit.
                        if (facade.ReadTile(worldLoc, out existing)) {
                            if (existing.Configuration.CompoundComponent && !existing.Configuration.CompoundFiller) {
                                allSubs.Clear();
                                existing.Configuration.CompoundTiles(existing, worldLoc, allSubs);
                                foreach (var p2 in allSubs) {
                                    var p = p2;
                                    facade.Write(p.A.X, p.A.Y, p.A.Z, _skyTile.Value.ChunkTile);
                                }
                            }
                        }
                        // An open tile does not overwrite an existing compound filler cell; a tile
                        // that is not open always writes.
                        if (!tile.Configuration.Open || !existing.Configuration.CompoundFiller) {
                            facade.Write(worldLoc.X, worldLoc.Y, worldLoc.Z, tile.ChunkTile);
                        }
                    }
                }
                if (entry.TileBlob != null) {
                    foreach (var k in entry.TileBlob.KeyValueIteratable) {
                        ServerContext.TileBlobDatabase.Set(k.Key, worldLoc, k.Value.Blob());
                    }
                }

                // A waypoint registration is requested at the world position of each voxel whose
                // entry names a kind.
                if (entry.PathingNodeWaypointKind == null) continue;

                var waypointKind = GameContext.WaypointDatabase.Get(entry.PathingNodeWaypointKind);
                ServerContext.VillageDirector.Village.WaypointManager.PathFinder.RequestRegisterWaypoint(waypointKind, worldLoc);
            }
            // Buffered compound parts are written last, over anything written during the loop.
            foreach (var p2 in buffer) {
                var p = p2;
                facade.Write(p.A.X, p.A.Y, p.A.Z, p.B.ChunkTile);
            }
            // Each pooled list is cleared before it is released back to the allocator.
            subs.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref subs);
            buffer.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref buffer);
            allSubs.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref allSubs);
        }
        
        /// <summary>
        /// Iterates the 512 cells of the chunk instead of the template's voxels, so only cells this
        /// chunk owns are visited. For each cell inside the transformed box, it finds the template
        /// voxel, reads its entry index from _tiles and writes it the same way Stamp does. It also
        /// seeds catchable state for catchable tile blobs.
        /// </summary>
        private void StampChunk(Biome biome, ChunkKey key, ChunkFacade facade, Matrix4I transform, uint orientation, TileConfigurationHolder[] materials, DeterministicRandom random, DayView dayView) {
            var subs = Allocator.Vector3ITileLystAllocator.Allocate();
            var buffer = Allocator.Vector3ITileLystAllocator.Allocate();
            var allSubs = Allocator.Vector3ITileLystAllocator.Allocate();
            if (!_skyTile.HasValue) _skyTile = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode).MakeTile();
            // chunkLoc is where template voxel (0,0,0) lands, which is the transform's
            // translation.
            var chunkLoc = transform.ApplyW1(Vector3I.Zero);
            var minBounds = chunkLoc;
            // Dimensions - One is the far corner inclusive, to match the inclusive test in
            // Contains.
            var maxBounds = transform.ApplyW1(Dimensions - Vector3I.One);
            WorldGenConfiguration.GetBoxBounds(minBounds, maxBounds, out minBounds, out maxBounds);
            var XZ = Dimensions.X * Dimensions.Z;
            for(var w = 0; w < 512; w++){
                var worldLoc = key.ToWorldCoordinate(w);
                if (!Contains(minBounds, maxBounds, worldLoc)) continue;
                // Subtracting chunkLoc after ApplyW1 cancels the translation and leaves the
                // rotation applied to the cell's offset. Abs then turns negative axes from turned
                // orientations into non-negative template coordinates.
                var invLoc = transform.ApplyW1(worldLoc - chunkLoc) - chunkLoc;
                invLoc = invLoc.Abs();
                // Same x + z*X + y*X*Z layout the constructor used to fill _tiles.
                var idx = invLoc.X + invLoc.Z * Dimensions.X + invLoc.Y * XZ;
                var matIdx = _tiles[idx];
                var entry = _entries[matIdx];
                if (!entry.WriteTile) continue;
                if (entry.RejectMatch && !entry.RejectMatchWrite) continue;
                var mat = materials[matIdx];
                if (entry.Material != null) {
                    var r = (4 - orientation + (entry.RandomRotation ? (uint)random.Next(4) : entry.Rotation)) % 4;
                    var variant = biome.GenerateVariant(mat.V, worldLoc.Z, worldLoc.X, r / 3.0f); 
                    var tile = mat.V.MakeTile(entry.Alt == uint.MaxValue ? variant : mat.V.UpdateVariantWithNewAlt(variant, entry.Alt));
                    if (mat.V.CompoundComponent) {
                        mat.V.CompoundTiles(tile, worldLoc, subs);
                        buffer.AddAll(subs);
                    } else {
                        Tile existing;
                        if (facade.ReadTile(worldLoc, out existing)) {
                            if (existing.Configuration.CompoundComponent && !existing.Configuration.CompoundFiller) {
                                allSubs.Clear();
                                existing.Configuration.CompoundTiles(existing, worldLoc, allSubs);
                                foreach (var p2 in allSubs) {
                                    var p = p2;
                                    facade.Write(p.A.X, p.A.Y, p.A.Z, _skyTile.Value.ChunkTile);
                                }
                            }
                        }
                        if (!tile.Configuration.Open || !existing.Configuration.CompoundFiller) facade.Write(worldLoc.X, worldLoc.Y, worldLoc.Z, tile.ChunkTile);
                    }
                }
                if (entry.TileBlob != null) {
                    foreach (var k in entry.TileBlob.KeyValueIteratable) {
                        var config = k.Value.Blob();
                        // A catchable blob also initialises gathering state at this cell from the
                        // tile's catchable item, using the blob's attemptRecycle and customBiome
                        // values. The blob is then stored like any other.
                        if (k.Key == "catchable") {
                            ItemConfiguration gatheringConfig;
                            if (GameContext.GatheringDatabase.TryGetCatchableByTile(mat.V, out gatheringConfig)) {
                                var component = gatheringConfig.Components.GetOrDefault<GatherableComponent>();
                                if (component != null && component.IsCatchable()) {
                                    var chance = GatheringDatabase.GetSpawnChance(component.Catching, 3, false);
                                    GameContext.GatheringDatabase.InitialiseCatchableState(
                                        worldLoc,
                                        dayView.CurrentDay,
                                        !config.GetBool("attemptRecycle", true),
                                        false,
                                        false,
                                        WorldGenConfiguration.BiomeType.Forest,
                                        chance,
                                        config.GetString("customBiome", ""),
                                        false
                                    );
                                }
                            }
                        }
                        ServerContext.TileBlobDatabase.Set(k.Key, worldLoc, config);
                    }
                }

                if (entry.PathingNodeWaypointKind == null) continue;

                var waypointKind = GameContext.WaypointDatabase.Get(entry.PathingNodeWaypointKind);
                ServerContext.VillageDirector.Village.WaypointManager.PathFinder.RequestRegisterWaypoint(waypointKind, worldLoc);
            }
            foreach (var p2 in buffer) {
                var p = p2;
                facade.Write(p.A.X, p.A.Y, p.A.Z, p.B.ChunkTile);
            }
            subs.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref subs);
            buffer.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref buffer);
            allSubs.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref allSubs);
        }

        /// <summary>
        /// Inclusive on every axis.
        /// </summary>
        private static bool Contains(Vector3I minBounds, Vector3I maxBounds, Vector3I location) =>
            minBounds.X <= location.X
            && maxBounds.X >= location.X
            && minBounds.Z <= location.Z
            && maxBounds.Z >= location.Z
            && minBounds.Y <= location.Y
            && maxBounds.Y >= location.Y;

        /// <summary>
        /// Never destroys tiles, carries on past obstructions and discards the list of broken
        /// tiles.
        /// </summary>
        public void StampOutSideWorldGen(Vector3I worldOffset, uint orientation, EntityUniverseFacade facade, DeterministicRandom random, ChunkFetchKind kind, EntityId entityId) {
            Lyst<Tile> spare;
            StampOutSideWorldGen(worldOffset, orientation, facade, random, false, out spare, true, kind, entityId);
        }
        /// <summary>
        /// Places the template into the running world through server placement calls rather than
        /// chunk writes. Per-chunk templates are refused, because their _tiles holds no positions.
        /// Each blocked cell is either cleared when canDestroyTiles is set, skipped with a log, or
        /// ends the stamp early.
        /// </summary>
        public void StampOutSideWorldGen(Vector3I worldOffset, uint orientation, EntityUniverseFacade facade, DeterministicRandom random, bool canDestroyTiles, out Lyst<Tile> brokenTiles, bool continueOnObstruction, ChunkFetchKind kind, EntityId entityId) {
            if (_perChunkStamp) throw new Exception("StampOutSideWorldGen not supported for structures with perChunkStamp");
            brokenTiles = new Lyst<Tile>();
            Vector3I originOffset, rotatedDimensions, rotatedOffset;
            Matrix4I transform;
            GetTransform(orientation, out originOffset, out transform, out rotatedDimensions, out rotatedOffset);
            // For an odd size, an odd origin offset moves one step toward zero. With Dimensions.X
            // = 5 at orientation 1, originOffset.X becomes 4 instead of 5.
            if (Dimensions.X % 2 == 1 && originOffset.X % 2 == 1) {
                if (originOffset.X > 0) originOffset += new Vector3I(-1, 0, 0);
                else originOffset += new Vector3I(1, 0, 0);
            }
            if (Dimensions.Z % 2 == 1 && originOffset.Z % 2 == 1) {
                if (originOffset.Z > 0) originOffset += new Vector3I(0, 0, -1);
                else originOffset += new Vector3I(0, 0, 1);
            }
            transform = transform.Translate(new Vector4I(originOffset + _offset + worldOffset, 0));
            // Materials are resolved from the tile database without a biome, into a local array,
            // so the shared spare holders are left untouched.
            var materials = new TileConfigurationHolder[_materials.Length];
            for (var i = 0; i < _materials.Length; i++) if (_materials[i] != null) materials[i] = new TileConfigurationHolder(GameContext.TileDatabase.GetTileConfiguration(_materials[i]));
            var buffer = Allocator.Vector3ITileLystAllocator.Allocate();
            var t1Count = _tiles.Length;
            var X = Dimensions.X;
            var XZ = Dimensions.X * Dimensions.Z;
            for (var i = 0; i < t1Count; ++i) {
                var icr = _tiles[i];
                var entryIdx = icr & 0xFF;
                var entry = _entries[entryIdx];
                var o = (int)(icr >> 8);
                var vs = new Vector3I();
                vs.Y = o / XZ;
                o -= vs.Y * XZ;
                vs.Z = o / X;
                vs.X = o - vs.Z * X;
                var mat = materials[entryIdx];
                var worldLoc = transform.ApplyW1(vs);
                if (entry.Material != null) {
                    var r = (4 - orientation + (entry.RandomRotation ? (uint)random.Next(4) : entry.Rotation)) % 4;
                    var variant = ColourationGenerator.GenerateColourVariant(mat.V, worldLoc.X, worldLoc.Z, r / 3.0f);
                    var tile = mat.V.MakeTile(entry.Alt == uint.MaxValue ? variant : mat.V.UpdateVariantWithNewAlt(variant, entry.Alt));
                    const TileAccessFlags overrideFlags = TileAccessFlags.IgnoreEntities | TileAccessFlags.IgnorePlacementConstraints | TileAccessFlags.SynchronousWait;
                    var failed = false;
                    // Placement ignores entities and placement constraints and waits
                    // synchronously. If even that is refused and canDestroyTiles is set, the
                    // existing tile is recorded in brokenTiles and removed before placing.
                    if (!facade.CanServerPlaceTile(worldLoc, tile, overrideFlags, kind, entityId)) {
                        failed = true;
                        if (canDestroyTiles) {
                            Tile existing;
                            if (facade.ReadTile(worldLoc, TileAccessFlags.None, kind, entityId, out existing)) {
                                brokenTiles.Add(existing);
                                facade.RemoveTile(null, worldLoc, TileAccessFlags.None, kind, entityId);
                                failed = false;
                            }
                        }
                    }
                    if (!failed) {
                        facade.ServerPlaceTile(worldLoc, tile, overrideFlags, kind, entityId);
                    } else {
                        // With continueOnObstruction the cell is logged and skipped. Otherwise the
                        // method returns at once, throwing first only when a debugger is attached,
                        // and the tiles placed so far stay.
                        if (continueOnObstruction) {
                            Logger.WriteLine("Failed to place " + tile.Configuration.Code + " at " + worldLoc);
                        } else {
                            if (Debugger.IsAttached) throw new Exception("Failed to place " + tile.Configuration.Code + " at " + worldLoc);
                            return;
                        }
                    }
                }
                if (entry.TileBlob != null) {
                    foreach (var k in entry.TileBlob.KeyValueIteratable) {
                        ServerContext.TileBlobDatabase.Set(k.Key, worldLoc, k.Value.Blob());
                    }
                }

                if (entry.PathingNodeWaypointKind == null) continue;

                var waypointKind = GameContext.WaypointDatabase.Get(entry.PathingNodeWaypointKind);
                ServerContext.VillageDirector.Village.WaypointManager.PathFinder.RequestRegisterWaypoint(waypointKind, worldLoc);
            }
            buffer.Clear();
            Allocator.Vector3ITileLystAllocator.Release(ref buffer);
        }

        /// <summary>
        /// Disposes every mapping entry in _entries.
        /// </summary>
        public void Dispose() {
            foreach (var e in _entries) e.Dispose();
        }
    }
}
