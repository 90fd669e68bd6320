/*
 * Places feature structures on the map and records what each one occupies. Spawn farms go at the
 * default spawn index, and ordinary features go at sampled cells that pass a placement predicate.
 * Offmap features take a world location from their pool, and extra spawn features go in the
 * compass directions around the spawn village. Every placed structure runs the same chain:
 * AddFeatureGen marks its footprint as impassable, then FlattenArea, AddOccupiedArea and
 * AddSpawnOverride. The impassable set and occupied regions are shared across these calls, so
 * structures placed earlier reject later candidates that would overlap them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;

namespace Dornenor.WorldGen {
    public partial class WorldGenConfiguration {
        /// <summary>
        /// Offmap structures (a non-null IsOffmapBuilding) and village buildings are skipped; every
        /// other structure has its borders smoothed at its own height over its template extents,
        /// mapped through its map transform.
        /// </summary>
        private void SmoothOccupiedBorders(List<StructureGen> structures) {
            foreach(var structureGen in structures) {
                if(structureGen.IsOffmapBuilding != null) continue;

                var height = structureGen.GetHeight(this);

                Vector3I min;
                Vector3I max;
                GetDimensionsOffset(structureGen.Template, out min, out max);

                if(!structureGen.IsVillageBuilding) SmoothBorders(height, structureGen.MapTransform, min, max);
            }
        }

        /// <summary>
        /// Builds one world-space region per on-map structure: template extents are pushed through
        /// the map transform and offset by the map Offset and the structure height in tiles.
        /// </summary>
        private void AddOccupiedArea(StructureGen structure, ICollection<OccupiedRegion> occupiedLocations) {
            if(structure.IsOffmapBuilding != null) return;

            var height = structure.GetHeight(this);

            var matrix = structure.MapTransform;

            Vector3I min;
            Vector3I max;
            GetDimensionsOffset(structure.Template, out min, out max);
            min = matrix.ApplyW1(min);
            max = matrix.ApplyW1(max);
            // Rotation can leave the transformed min larger than the transformed max on X or Z, so
            // the corners are re-paired into a proper min and max here.
            GetBoxBounds(min, max, out min, out max);

            // Offset is 2D, so its X and Y go to world X and Z, while world Y is the height
            // converted to tiles.
            var worldPoint = new Vector3I(Offset.X, HeightToTiles(height), Offset.Y);

            occupiedLocations.Add(new OccupiedRegion {
                Min = min + worldPoint,
                Max = max + worldPoint,
                AllowExtraGeneration = structure.AllowSurfaceAlts,
                AllowBiomeGeneration = structure.IsOffmapBuilding == null,
                AllowGatherableGeneration = structure.AllowGatherables
            });
        }

        /// <summary>
        /// Returns false with a zero marker when the template has no Front markers; when there are
        /// several, only the last one enumerated is kept.
        /// </summary>
        private static bool TryGetFrontMarker(StructureTemplate template, out Vector3I marker) {
            marker = Vector3I.Zero;
            var validSpawnLocations = template.Markers[StructureTemplate.Marker.Front];
            if(validSpawnLocations.Count <= 0) return false;
            
            foreach(var item in template.Markers[StructureTemplate.Marker.Front]) {
                marker = item;
            }

            return true;
        }

        /// <summary>
        /// Adds one SpawnOverride per DefaultSpawnOverride marker, all sharing the structure's map
        /// transform and spawn location; offmap structures add none.
        /// </summary>
        private void AddSpawnOverride(StructureGen structure, ICollection<SpawnOverride> spawnOverrides) {
            if(structure.IsOffmapBuilding != null) return;

            var matrix = structure.MapTransform;

            // Materialised as an array so it can be counted and indexed by Pick.
            var lookAtLocations = structure.Template.Markers[StructureTemplate.Marker.LookAtOverride].ToArray();
            var frontLocation = Vector3I.Zero;
            // Keeps the last Front marker, or zero when there are none, the same rule
            // TryGetFrontMarker uses.
            foreach(var item in structure.Template.Markers[StructureTemplate.Marker.Front]) {
                frontLocation = item;
            }

            foreach(var marker in structure.Template.Markers[StructureTemplate.Marker.DefaultSpawnOverride]) {
                var look = frontLocation;
                // With no LookAtOverride markers the spawn looks at the front marker; with exactly
                // one it uses that; with several, each spawn marker picks its own at random.
                if(lookAtLocations.Length != 0)
                    look = lookAtLocations.Length == 1 ? lookAtLocations[0] : _random.Pick(lookAtLocations);

                spawnOverrides.Add(new SpawnOverride {
                    MapTransform = matrix,
                    SpawnMarker = marker,
                    LookAtMarker = look,
                    FrontMarker = frontLocation,
                    StructureIndex = structure.SpawnLocation
                });
            }
        }

        /// <summary>
        /// Only widens the current bounds, so the result depends on the values the two fields hold
        /// before the call; a null list is skipped.
        /// </summary>
        private void DetermineLocationsBounds() {
            if(_structureLocations != null)
                foreach(var region in _structureLocations) {
                    _locationsMinBound = Vector3I.Min(_locationsMinBound, region.Min);
                    _locationsMaxBound = Vector3I.Max(_locationsMaxBound, region.Max);
                }

            if(_villageLocations != null)
                foreach(var region in _villageLocations) {
                    _locationsMinBound = Vector3I.Min(_locationsMinBound, region.Min);
                    _locationsMaxBound = Vector3I.Max(_locationsMaxBound, region.Max);
                }
        }

        /// <summary>
        /// The structure is added to the list even when offmap, but only on-map structures mark
        /// their footprint cells.
        /// </summary>
        private void AddFeatureGen(StructureGen structureGen,
            ICollection<StructureGen> structures, HashSet<Vector2I> impassable) {
            structures.Add(structureGen);

            if(structureGen.IsOffmapBuilding != null) return;

            Vector3I min;
            Vector3I max;
            GetDimensionsOffset(structureGen.Template, out min, out max);

            // Walks the template extents at y = 0, maps each point through the map transform and
            // keeps only X and Z; clamping folds any off-map cell onto the nearest edge cell, for
            // example (-2, 5) becomes (0, 5).
            for(var z = min.Z; z <= max.Z; z++)
                for(var x = min.X; x <= max.X; x++)
                    impassable.Add(ToVector2I(structureGen.MapTransform.ApplyW1(new Vector3I(x, 0, z)))
                        .Clamp(Vector2I.Zero, Size - Vector2I.One));
        }

        /// <summary>
        /// Handles only SpawnFarm specifications, placing each at _defaultSpawnIndex, and reports
        /// through spawnCentre the largest one placed together with its map-space centre. When none
        /// is placed, the structure part is null and the centre stays at the map middle.
        /// </summary>
        private void FillWithSpawnFeatures(IEnumerable<FeatureSpecification> features,
            ICollection<StructureGen> structures, HashSet<Vector2I> impassable,
            ICollection<OccupiedRegion> occupiedLocations, ICollection<SpawnOverride> spawnOverrides,
            out Pair<StructureGen?, Vector2I> spawnCentre) {
            var centreDistanceBest = 0f;
            StructureGen? centreStructureGen = null;
            var spawnIndex = new Vector3I(Size.X / 2, 0, Size.Y / 2);

            foreach(var featureSpec in features) {
                if(featureSpec.Kind != StructureKind.SpawnFarm) {
                    continue;
                }

                StructureTemplate template;
                if(!featureSpec.Pool.TryGetTemplate(_random, out template)) {
                    continue;
                }

                var dimensions = GetDimensionsOverride(template);
                var loc = _defaultSpawnIndex;
                uint rotation;

                Vector3I marker;
                // Without a front marker the rotation is a random quarter turn from 0 to 3.
                if(!TryGetFrontMarker(template, out marker)) {
                    rotation = (uint)_random.Next(4);
                } else {
                    //first, rotate the structure so that the marker is facing the spawn location
                    var threeD = new Vector2I(dimensions.X, dimensions.Z);
                    rotation = GetRectanglePointAngle(threeD, new Vector2I(marker.X, marker.Z), threeD / 2);
                    //then, rotate the whole thing together so that the structure is still facing the same way
                    var rot = GetRectanglePointAngle(Size, loc, Size / 2);
                    // The two quarter-turn counts are summed modulo 4 to stay in range; for
                    // example 3 + 2 gives 1.
                    rotation = (rot + rotation) % 4;
                }

                var structureGen = CreateStructureGen(template, loc, rotation,
                    featureSpec.Pool.AllowSurfaceAlts, featureSpec.Pool.AllowGatherables, tryPlace: featureSpec.Pool.TryPlace);
                AddFeatureGen(structureGen, structures, impassable);
                FlattenArea(structureGen);
                AddOccupiedArea(structureGen, occupiedLocations);

                AddSpawnOverride(structureGen, spawnOverrides);

                // Half the footprint diagonal: a 10 by 6 footprint gives sqrt(25 + 9), about 5.83.
                // A strictly larger value is needed to replace the best, so the first of
                // equal-sized farms wins.
                var centreDistance = (float)Distance(0, 0, dimensions.X * 0.5, dimensions.Z * 0.5);
                if(centreDistanceBest >= centreDistance) {
                    continue;
                }

                centreDistanceBest = centreDistance;
                centreStructureGen = structureGen;
                // The centre uses template.Dimensions rather than the overridden dimensions,
                // mapped into map space by the structure's transform.
                spawnIndex = structureGen.MapTransform.ApplyW1(template.Dimensions / 2);
            }

            spawnCentre = new Pair<StructureGen?, Vector2I>(centreStructureGen, ToVector2I(spawnIndex));
        }

        /// <summary>
        /// Places Feature and FeatureOffmap specifications. Offmap ones take their world location
        /// from the pool, and a pool without one throws. On-map ones search for a cell that the
        /// accept predicate approves; a specification with no template or no accepted cell is
        /// skipped.
        /// </summary>
        private void FillWithFeatures(IEnumerable<FeatureSpecification> features,
            ICollection<StructureGen> structures, HashSet<Vector2I> impassable,
            ICollection<OccupiedRegion> occupiedLocations, ICollection<SpawnOverride> spawnOverrides) {
            foreach(var featureSpec in features) {
                if(featureSpec.Kind != StructureKind.Feature && featureSpec.Kind != StructureKind.FeatureOffmap) {
                    continue;
                }

                StructureTemplate template;
                if(!featureSpec.Pool.TryGetTemplate(_random, out template)) {
                    continue;
                }

                var dimensions = GetDimensionsOverride(template);
                uint rotation;
                Vector2I loc;
                Vector3I? offmapLocation = null;

                if(featureSpec.Kind == StructureKind.FeatureOffmap) {
                    Vector3I offmapLoc;
                    if(!featureSpec.Pool.TryGetWorldLocation(out offmapLoc))
                        throw new Exception("Offmap feature kinds must have offmap templates associated with them.");

                    offmapLocation = offmapLoc;
                    rotation = 0;
                    // Offmap features always use rotation 0, and the location is the world
                    // location with Y dropped.
                    loc = ToVector2I(offmapLoc);
                } else {
                    //first, let's decide a candidate cell to put the structure
                    Vector3I anchor;
                    HashSet<Vector3I> appendages;
                    var constraints = featureSpec.Pool.Constraints;
                    var useUnions = TryGetBiomeOffsets(template, out anchor, out appendages);

                    // The predicate and the union search share this set through the closure. It is
                    // reset to all four rotations on each call, so after a successful accept it
                    // holds the rotations valid for that cell.
                    var acceptedRotations = new HashSet<uint>();
                    var accept = new AcceptStructureIndex((i, isBiomeUnion) => {
                        acceptedRotations.Clear();
                        acceptedRotations.Add(0);
                        acceptedRotations.Add(1);
                        acceptedRotations.Add(2);
                        acceptedRotations.Add(3);

                        //height test
                        if(constraints.HeightRange != Vector2I.Zero) {
                            var h = HeightToTiles(_heightMap[i]);
                            if(h < constraints.HeightRange.X || h > constraints.HeightRange.Y) return false;
                        }

                        // Biome-union candidates skip the per-cell biome test, which the anchor
                        // and appendage check below replaces; any cell carrying a path is
                        // rejected.
                        if(!(isBiomeUnion || constraints.Contains((BiomeType)_biomeMap[i])) || _pathMap[i] != PathMask.None) return false;

                        var index = To2D(i);
                        if(impassable.Contains(index)) return false;

                        // Each enabled check is run for all four rotations. With AllRotations, any
                        // failed check rejects the cell at once. Without it, the cell is rejected
                        // only when no check passed for any rotation.
                        if(constraints.BoundsCheck || constraints.FullBoundsCheck) {
                            //if the structure doesn't fit in the area, it's impassable
                            var mostUnoccupied = true;
                            for(uint rotation2 = 0; rotation2 < 4; rotation2++) {
                                Vector3I min;
                                Matrix4I matrix;
                                Vector3I max;
                                Vector3I old;

                                template.GetTransform(rotation2, out min, out matrix, out max, out old);

                                //now move it over so it's in line with index
                                var matrix2 = matrix.Translate(new Vector4I(min + template.Offset + new Vector3I(index.X, 0, index.Y), 0));

                                if(constraints.FullBoundsCheck) {
                                    // The full check tests the whole template box, from zero to
                                    // Dimensions minus one, while the plain check at 256 tests
                                    // only the offset extents.
                                    var min2 = matrix2.ApplyW1(Vector3I.Zero);
                                    var max2 = matrix2.ApplyW1(template.Dimensions - Vector3I.One);

                                    if(!BoundsCheck(min2, max2, impassable, constraints, isBiomeUnion)) {
                                        acceptedRotations.Remove(rotation2);
                                        if(constraints.AllRotations) return false;
                                    } else {
                                        mostUnoccupied = false;
                                    }
                                }

                                if(constraints.BoundsCheck) {
                                    GetDimensionsOffset(template, out min, out max);

                                    var min2 = matrix2.ApplyW1(min);
                                    var max2 = matrix2.ApplyW1(max);

                                    if(!BoundsCheck(min2, max2, impassable, constraints, isBiomeUnion)) {
                                        acceptedRotations.Remove(rotation2);
                                        if(constraints.AllRotations) return false;
                                    } else {
                                        mostUnoccupied = false;
                                    }
                                }
                            }

                            if(!constraints.AllRotations && mostUnoccupied) {
                                return false;
                            }
                        }

                        // For each rotation, the anchor's biome selects the matching entry in
                        // constraints.Biomes, and every appendage must fall on a biome in that
                        // entry's set. A rotation failing either condition is removed, and the
                        // cell is rejected when no rotation is left.
                        if(isBiomeUnion) {
                            for(uint rotation2 = 0; rotation2 < 4; rotation2++) {
                                Vector3I min;
                                Matrix4I matrix;
                                Vector3I max;
                                Vector3I old;

                                template.GetTransform(rotation2, out min, out matrix, out max, out old);

                                //now move it over so it's in line with index
                                var matrix2 = matrix.Translate(new Vector4I(min + template.Offset + new Vector3I(index.X, 0, index.Y), 0));

                                var anchorIndex = ToVector2I(matrix2.ApplyW1(anchor));
                                // The transformed points can leave the map, so the safe index
                                // conversion is used for the lookup.
                                var anchorBiome = (BiomeType)_biomeMap[To1DSafe(anchorIndex)];

                                var possibleBiomes = constraints.Biomes.FirstOrDefault(x => x.A == anchorBiome).B;
                                // A null biome set drops this rotation and moves on to the next
                                // one.
                                if(possibleBiomes == null) {
                                    acceptedRotations.Remove(rotation2);
                                    continue;
                                }

                                var fail = false;
                                foreach(var item in appendages) {
                                    var appendageIndex = ToVector2I(matrix2.ApplyW1(item));
                                    var appendageBiome = (BiomeType)_biomeMap[To1DSafe(appendageIndex)];
                                    if(possibleBiomes.Contains(appendageBiome)) continue;

                                    fail = true;
                                    break;
                                }
                                
                                if(fail) acceptedRotations.Remove(rotation2);
                            }

                            if(acceptedRotations.Count <= 0) return false;
                        }

                        index += Offset;
                        // Each region is grown by the structure's X and Z size on every side, and
                        // the tested point takes the region's own Min.Y, so only horizontal
                        // overlap counts. For example, a region spanning X 10 to 20 with a 6-wide
                        // structure becomes 4 to 26, so a candidate at X 25 is rejected.
                        foreach(var occupied in _villageLocations) {
                            var sizeExtendedOccupier = occupied;
                            sizeExtendedOccupier.Min.X -= dimensions.X;
                            sizeExtendedOccupier.Min.Z -= dimensions.Z;
                            sizeExtendedOccupier.Max.X += dimensions.X;
                            sizeExtendedOccupier.Max.Z += dimensions.Z;
                            if(sizeExtendedOccupier.Contains(new Vector3I(index.X, sizeExtendedOccupier.Min.Y, index.Y))) {
                                return false;
                            }
                        }

                        foreach(var occupied in occupiedLocations) {
                            var sizeExtendedOccupier = occupied;
                            sizeExtendedOccupier.Min.X -= dimensions.X;
                            sizeExtendedOccupier.Min.Z -= dimensions.Z;
                            sizeExtendedOccupier.Max.X += dimensions.X;
                            sizeExtendedOccupier.Max.Z += dimensions.Z;
                            if(sizeExtendedOccupier.Contains(new Vector3I(index.X, sizeExtendedOccupier.Min.Y, index.Y))) {
                                return false;
                            }
                        }

                        return true;
                    });

                    // Each batch samples about 1% of the map: a 256 by 256 map gives 655
                    // candidates.
                    var area = Size.X * Size.Y;
                    var tries = (int)(area * 0.01f);
                    
                    // The union lists are set up and shuffled, then scanned in order; the first
                    // accepted index wins and is removed so later features cannot reuse it. The
                    // rotation is then picked at random from the rotations that survived for that
                    // cell.
                    if(useUnions) {
                        if(_biomeUnionIndices == null) _biomeUnionIndices = new List<Pair<Pair<BiomeType, BiomeType>, List<int>>>();
                        SetupBiomeUnions(_biomeUnionIndices, tries, constraints);
                        _biomeUnionIndices.Shuffle(_random);

                        //iterate through possible rotations
                        var winnerIndex = -1;
                        foreach(var subset in _biomeUnionIndices) {
                            for(var j = 0; j < subset.B.Count; j++) {
                                if(!accept(subset.B[j], true)) continue;

                                winnerIndex = subset.B[j];
                                subset.B.RemoveAt(j);
                                break;
                            }
                            if(winnerIndex != -1) break;
                        }

                        if(winnerIndex < 0 || acceptedRotations.Count <= 0) {
                            continue;
                        }

                        loc = To2D(winnerIndex);
                        rotation = _random.Pick(acceptedRotations.ToArray());
                    } else {
                        // This list persists across features and calls, so leftover candidates
                        // from an earlier search are reused before any new ones are drawn.
                        if(_randomIndices == null) _randomIndices = new List<int>(tries);

                        Action<int, int> refillIndices = (int count, int max) => {
                            _randomIndices.Clear();
                            for(var j = 0; j < count; j++) _randomIndices.Add(_random.Next(max));
                        };

                        // Returns a position in _randomIndices, not a cell index, so the caller
                        // can remove the entry it used.
                        Func<int, int, int> findCellCandidate = (int count, int max) => {
                            if(_randomIndices.Count <= 0) refillIndices(count, max);

                            for(var j = 0; j < _randomIndices.Count; j++) {
                                if(accept(_randomIndices[j], false)) return j;
                            }
                            return -1;
                        };

                        //try 3 times of about 1% of the map before "failing" the random thing
                        var candidateIndex = -1;
                        // At most three passes run. A failed pass refills the list with fresh
                        // random cells, drawn independently, so duplicates are possible. If the
                        // list was already filled, the first pass can scan fewer than tries cells.
                        for(var i = 0; i < 3 && candidateIndex < 0; i++)
                        {
                            candidateIndex = findCellCandidate(tries, area);
                            if(candidateIndex < 0)
                                refillIndices(tries, area);
                        }

                        if(candidateIndex < 0) {
                            continue;
                        }
                            
                        // The used candidate is removed so no later feature in this search can
                        // take the same cell.
                        loc = To2D(_randomIndices[candidateIndex]);
                        _randomIndices.RemoveAt(candidateIndex);
                        // This path draws a random rotation and does not consult
                        // acceptedRotations.
                        rotation = (uint)_random.Next(4);
                    }
                }

                // For offmap features the location is passed as isOffmapBuilding, so the
                // footprint, occupied region and spawn overrides are all left out by the helpers
                // below.
                var structureGen = CreateStructureGen(template, loc, rotation,
                    featureSpec.Pool.AllowSurfaceAlts, featureSpec.Pool.AllowGatherables, tryPlace: featureSpec.Pool.TryPlace, isOffmapBuilding: offmapLocation);
                AddFeatureGen(structureGen, structures, impassable);
                FlattenArea(structureGen);
                AddOccupiedArea(structureGen, occupiedLocations);
                AddSpawnOverride(structureGen, spawnOverrides);
            }
        }

        /// <summary>
        /// Tests only the four horizontal corners of the box, not its interior. Each corner must be
        /// outside the impassable set, on a path-free cell, and, unless this is a biome union, on
        /// an allowed biome. Map lookups use the safe index, while the impassable test uses the raw
        /// coordinates.
        /// </summary>
        private bool BoundsCheck(Vector3I min, Vector3I max, HashSet<Vector2I> impassable,
            PlacementConstraints constraints, bool isBiomeUnion) {
            GetBoxBounds(min, max, out min, out max);

            //x low z low
            var bob = new Vector2I(min.X, min.Z);
            if(impassable.Contains(bob) || (!isBiomeUnion && !constraints.Contains((BiomeType)_biomeMap[To1DSafe(bob)])) || _pathMap[To1DSafe(bob)] != PathMask.None)
                return false;

            //x high z low
            bob = new Vector2I(max.X, min.Z);
            if(impassable.Contains(bob) || (!isBiomeUnion && !constraints.Contains((BiomeType)_biomeMap[To1DSafe(bob)])) || _pathMap[To1DSafe(bob)] != PathMask.None)
                return false;

            //x high z high
            bob = new Vector2I(max.X, max.Z);
            if(impassable.Contains(bob) || (!isBiomeUnion && !constraints.Contains((BiomeType)_biomeMap[To1DSafe(bob)])) || _pathMap[To1DSafe(bob)] != PathMask.None)
                return false;

            //x low z high
            bob = new Vector2I(min.X, max.Z);
            if(impassable.Contains(bob) || (!isBiomeUnion && !constraints.Contains((BiomeType)_biomeMap[To1DSafe(bob)])) || _pathMap[To1DSafe(bob)] != PathMask.None)
                return false;

            return true;
        }

        private void FillWithSpawnExtraFeatures(IEnumerable<FeatureSpecification> features,
            IList<PathGen> pathGens, List<StructureGen> structures, Pair<StructureGen?, Vector2I> spawnCentre,
            SpawnVillage spawnVillage, HashSet<Vector2I> impassable,
            List<OccupiedRegion> occupiedLocations, ICollection<SpawnOverride> spawnOverrides) {
            var pathGenId = 0;
            
            foreach(var pathGen in pathGens) {
                if(pathGen.VillageCentre.A != null && spawnVillage.CentreStructure != null) {
                    if(pathGen.VillageCentre.A.Value.Template == spawnVillage.CentreStructure.Value.Template && pathGen.VillageCentre.B == spawnVillage.CentreIndex) {
                        break;
                    }
                }

                pathGenId++;
            }

            var directions = new List<Vector2I> { Up, Down, Left, Right };
            // The direction pointing toward the village centre structure is removed, leaving three
            // directions, or four when there is no centre structure.
            if(spawnVillage.CentreStructure != null) {
                var centreDir = GetRectanglePointDirection(Size, spawnCentre.B, spawnVillage.CentreStructureIndex);
                for(int i = 0; i < directions.Count; i++) {
                    if(directions[i] != centreDir) continue;

                    directions.RemoveAt(i);
                    break;
                }
            }

            _random.Shuffle(directions);
            var spawnScalar = spawnVillage.Size / 2;

            // A placed spawn centre structure counts as the first farm, so fewer extra farms are
            // added under FarmCount. Each farm also uses up one direction, which limits them to
            // the directions left.
            var index = 0;
            if(spawnCentre.A != null) index = 1;

            foreach(var featureSpec in features) {
                if(index >= FarmCount || directions.Count <= 0) {
                    break;
                }

                StructureTemplate template;
                if(!featureSpec.Pool.TryGetTemplate(_random, out template)) {
                    continue;
                }

                var dir = directions[directions.Count - 1];
                directions.RemoveAt(directions.Count - 1);

                var dimensions = GetDimensionsOverride(template);
                //now determine what location they are placed in
                var loc = dir * spawnScalar + spawnVillage.CentreIndex + dir * (int)Constants.MinimumVillageSpawnDistance;
                uint rotation;

                Vector3I marker;
                if(!TryGetFrontMarker(template, out marker)) {
                    rotation = (uint)_random.Next(4);
                } else {
                    //first, rotate the structure so that the marker is facing the spawn location
                    var threeD = ToVector2I(dimensions);
                    var half = threeD / 2;
                    rotation = GetRectanglePointAngle(threeD, new Vector2I(marker.X, marker.Z), half);
                    var unit = RotationToDirection(rotation);
                    // Pushes the location further along dir by the distance from the footprint
                    // centre to the point one unit-rotation away, minus the minimum spawn distance
                    // already applied, truncated to an integer.
                    loc += dir * (int)(Distance((unit * half) + half, half) - Constants.MinimumVillageSpawnDistance);

                    var rot = GetRectanglePointAngle(Size, loc, spawnVillage.CentreStructureIndex); 
                    rotation = (rot + rotation) % 4;
                }

                Vector3I min;
                Matrix4I matrix;
                Vector3I max;
                Vector3I old;

                template.GetTransform(rotation, out min, out matrix, out max, out old);

                //now move it over so it's in line with index
                var matrix2 = matrix.Translate(new Vector4I(new Vector3I(loc.X, 0, loc.Y), 0));

                //also figure out exactly how far back it is from the two adjacent markers
                var bib = -ToVector2I(old) * dir;
                var mother = ToVector2I(matrix2.Translate(new Vector4I(bib.X, 0, bib.Y, 0)).ApplyW1(Vector3I.Zero));

                var structureGen = CreateStructureGen(template, mother, rotation, featureSpec.Pool.AllowSurfaceAlts,
                    featureSpec.Pool.AllowGatherables);
                // The spawn cell takes the centre farm's height or, without one, the height at the
                // spawn centre cell; this is written before the footprint, flattening and
                // occupied-region steps run.
                _heightMap[To1DSafe(structureGen.SpawnLocation)] = spawnCentre.A != null ? spawnCentre.A.Value.GetHeight(this) : _heightMap[To1DSafe(spawnCentre.B)];
                AddFeatureGen(structureGen, structures, impassable);
                FlattenArea(structureGen);
                AddOccupiedArea(structureGen, occupiedLocations);
                AddSpawnOverride(structureGen, spawnOverrides);
                // The building joins the matched path gen only when that path gen connects to
                // spawn.
                if(pathGenId < pathGens.Count && pathGens[pathGenId].ConnectToSpawn) pathGens[pathGenId].Buildings.Add(structureGen);

                index++;
            }
        }
    }
}
