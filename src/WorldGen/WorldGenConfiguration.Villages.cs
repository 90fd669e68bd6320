/*
 * Places villages on the heightmap and registers their buildings. For each village specification
 * it draws building templates from the pools and puts them on a roughly square grid. The centre
 * building and the important buildings go in the middle, and every other building is turned to
 * face away from the centre. The grid is then packed into rows with path strips between them. The
 * code picks a map position for the village: near the spawn centre for spawn villages, or around
 * the origin for feature villages. It levels and smooths the ground there, then places and
 * registers each structure. One PathGen per village is returned, with its buildings sorted by
 * distance to the centre. The method uses `_random`, `_heightMap`, `_pathMap` and
 * `_villageLocations`; the ground is levelled before buildings are flattened and registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.WorldGen.Structures;

namespace Dornenor.WorldGen {
	public partial class WorldGenConfiguration {
		/// <summary>
		/// Villages with no buildings are skipped and get no PathGen or occupied region.
		/// `spawnVillage` starts as a default value and is set by each spawn village that gets a
		/// layout, so the last one processed wins. `spawnCentre.A` is the optional spawn structure
		/// and `spawnCentre.B` is its map position.
		/// </summary>
		private IList<PathGen> FillWithVillages(IEnumerable<VillageSpecification> villages,
			ICollection<StructureGen> structures,
			Pair<StructureGen?, Vector2I> spawnCentre,
			HashSet<Vector2I> impassable,
			ICollection<OccupiedRegion> occupiedLocations,
			ICollection<SpawnOverride> spawnOverrides,
			out SpawnVillage spawnVillage) {
			spawnVillage = new SpawnVillage();
			var villageGenStates = new List<PathGen>();
			var usedRegions = new List<OccupiedRegion>();
			foreach(var village in villages) {
				var hadSpawnCentre = spawnCentre.A.HasValue;
				var rotation = 0.0;
				switch(village.Kind) {
					case VillageKind.SpawnVillage: {
						Vector3I marker;
						// `rotation` is the angle in radians from the spawn centre to the map
						// position of its front marker. Without a spawn structure or a front
						// marker it stays 0, so the village is later placed along the +X
						// direction.
						if(hadSpawnCentre && TryGetFrontMarker(spawnCentre.A.Value.Template, out marker)) {
							var pathMarker = marker;
							var sc = spawnCentre.A.Value;
							var pos = ToVector2I(sc.MapTransform.ApplyW1(pathMarker));
							rotation = Math.Atan2(pos.Y - spawnCentre.B.Y, pos.X - spawnCentre.B.X);
						}
					} break;
					case VillageKind.FeatureVillage:
						break;
					default:
						// Any village kind other than the two handled ones is rejected.
						throw new ArgumentOutOfRangeException();
				}

				// This tracks the tallest pool building, with a minimum of 1, and later sets the
				// vertical extent of the occupied region. The centre template is not included.
				var maxHeight = 1;
				var pools = new List<VillageBuildingPlacement>(village.BuildingPools.Count + 1);
				var impts = new List<VillageBuildingPlacement>(village.BuildingPools.Count + 1);
				foreach(var pool in village.BuildingPools) {
					StructureTemplate template;
					// A pool that yields no template adds no building, so the building count can
					// be lower than the pool count.
					if(!pool.TryGetTemplate(_random, out template)) continue;
					var structure = CreateStructureGen(template, Vector2I.Zero, 0, pool.AllowSurfaceAlts, pool.AllowGatherables, true, null, pool.TryPlace);
					var p = new VillageBuildingPlacement(structure, Vector3I.Zero, Vector3I.Zero, pool.Important);
					if(pool.Important) impts.Add(p); else pools.Add(p);
					if(maxHeight < p.Gen.Dimensions.Y) maxHeight = p.Gen.Dimensions.Y;
				}
				StructureTemplate cTemplate;
				var hasCentre = village.CentrePool.TryGetTemplate(_random, out cTemplate);

				// Work out the village's square-ish dimensions based on the number of buildings
				var buildingCount = pools.Count + impts.Count + (hasCentre ? 1 : 0);
				// Grid size for n buildings is ceil(sqrt n) by round(sqrt n). For n=5, sqrt is
				// about 2.236, which gives a 3x2 grid of 6 cells. For n=10, sqrt is about 3.162,
				// which gives 4x3.
				var villageSize = new Vector2I((int) Math.Ceiling(Math.Sqrt(buildingCount)), (int) Math.Round(Math.Sqrt(buildingCount)));
				// Dividing by 2.1 rather than 2 picks the lower middle cell on even sizes. Width 2
				// gives 0, width 3 gives 1, width 4 gives 1 and width 5 gives 2.
				var centreMin = new Vector2I((int)(Math.Floor(villageSize.X / 2.1)), (int)(Math.Floor(villageSize.Y / 2.1)));
				// The index is row-major with row width `villageSize.X`, which matches the order
				// the row layout below walks the array in.
				var centreBuildingIndex = To1D(centreMin.X, centreMin.Y, villageSize.X);

				// Get the village's primary building layout.
				var buildings = new VillageBuildingPlacement[buildingCount];
				if(hasCentre) {
					var mid = GetDimensionsOverride(cTemplate);
					uint cRotation;
					// For a spawn village, the centre building is turned twice. It first gets
					// quarter-turns from the side of its own footprint that holds the front
					// marker. It then gets more from the side where the estimated village position
					// lies relative to the midpoint between that position and the spawn centre.
					if(village.Kind == VillageKind.SpawnVillage) {
						if(TryGetFrontMarker(cTemplate, out var marker)) {
							var pathMarker = marker;
							var pos = new Vector2I(pathMarker.X, pathMarker.Z);
							var spawnPos = new Vector2I(mid.X, mid.Z);
							cRotation = GetRectanglePointAngle(spawnPos, pos, spawnPos / 2);
							var dimensions = hadSpawnCentre ? spawnCentre.A.Value.Dimensions : hasCentre ? mid : Vector3I.Zero;
							// The spacing from the spawn centre is half the footprint diagonal
							// plus the minimum spawn distance.
							var dist = Distance(0.0, 0.0, dimensions.X * 0.5, dimensions.Z * 0.5) + Constants.MinimumVillageSpawnDistance;
							var spawnIndex = new Vector2I(
								(int)Math.Floor(spawnCentre.B.X + dist * Math.Cos(rotation)),
								(int)Math.Floor(spawnCentre.B.Y + dist * Math.Sin(rotation)));
							var quadrant = GetRectanglePointAngle(Size, spawnIndex, (spawnIndex + spawnCentre.B) / 2);

							cRotation = (quadrant + cRotation) % 4;
						}
						else cRotation = 0;
					}
					else cRotation = (uint)_random.Next(4);
					cTemplate.GetTransform(cRotation, out var cOffset, out var cTransform, out var cRotatedDimensions, out _);
					cTransform = cTransform.Translate(new Vector4I(cOffset + cTemplate.Offset, 0));
					// Rotation can move the template origin. The transformed corners are reordered
					// into a min/max box, and the min corner is stored so later placement can
					// subtract it.
					var centreMin2 = cTransform.ApplyW1(Vector3I.Zero);
					var centreMax = cTransform.ApplyW1(mid - Vector3I.One);
					GetBoxBounds(centreMin2, centreMax, out centreMin2, out centreMax);
					
					// If there is no centre template, this slot stays empty and is filled from the
					// pools below.
					buildings[centreBuildingIndex] = new VillageBuildingPlacement(
						CreateStructureGen(
							cTemplate,
							Vector2I.Zero,
							cRotation,
							village.CentrePool.AllowSurfaceAlts,
							village.CentrePool.AllowGatherables,
							true,
							null,
							village.CentrePool.TryPlace),
						cRotatedDimensions,
						centreMin2,
						false);
				}
				// The four orthogonal neighbours come before the diagonals, so important buildings
				// take the sides of the centre first.
				var order = new List<Vector2I> {
					Right, Up, Left, Down,
					new Vector2I(-1, -1),
					new Vector2I(1, -1),
					new Vector2I(1, 1),
					new Vector2I(-1, 1),
				};
				// Neighbour directions whose cell falls outside the grid or past the last building
				// are dropped. The index
				// steps back after a removal so the element that shifted into this slot is still
				// checked.
				for(var i = 0; i < order.Count; i++) {
					var loc = order[i] + centreMin;
					if(loc.X >= 0 && loc.Y >= 0 && loc.X < villageSize.X && loc.Y < villageSize.Y && To1D(loc.X, loc.Y, villageSize.X) < buildings.Length) continue;
					order.RemoveAt(i);
					i--;
				}
				// After reversing, taking from the end hands out important buildings in their
				// original order.
				impts.Reverse();
				foreach(var dir in order) {
					if(!(impts.Count > 0)) break;
					var loc = dir + centreMin;
					var impt = impts[impts.Count - 1];
					impts.RemoveAt(impts.Count - 1);
					buildings[To1D(loc.X, loc.Y, villageSize.X)] = impt;
				}
				// Important buildings that found no neighbouring slot join the ordinary buildings.
				// The list is shuffled in both branches.
				if(impts.Count > 0) {
					pools.AddRange(impts);
					pools.Shuffle(_random);
				} else pools.Shuffle(_random);
				// This fills the empty slots in order. Slots and buildings were counted from the
				// same lists, so every slot ends up filled without running past the array.
				var temp = 0;
				foreach(var b in pools) {
					while(buildings[temp] != null) temp++;
					buildings[temp] = b;
					temp++;
				}
				// A village whose pools and centre all failed has no buildings and is skipped.
				if(buildings.Length == 0) continue;
				// Rotate buildings to better fit villages
				for(var i = 0; i < buildings.Length; i++) {
					var index = To2D(i, villageSize.X);
					// The centre building already has its rotation. Without a centre template, the
					// building in the centre cell is rotated like any other.
					if(hasCentre && index == centreMin) continue;
					var str = buildings[i].Gen;
					uint internalRotation;
					// `internalRotation` comes from which side of the building's own footprint
					// holds its front marker. It is 0 when there is no marker.
					if(!TryGetFrontMarker(str.Template, out var marker)) internalRotation = 0;
					else {
						var pathMarkerLocation = marker;
						var pos = new Vector2I(pathMarkerLocation.X, pathMarkerLocation.Z);
						var dimensions1 = str.Dimensions;
						var dimensions = new Vector2I(dimensions1.X, dimensions1.Z);
						var faceDirection = dimensions;
						internalRotation = GetRectanglePointAngle(faceDirection, pos, faceDirection / 2);
					}
					// `outsideRotation` comes from which side of the centre cell this grid cell
					// lies on. Adding the two turns modulo 4 makes the front face outward; for
					// example, 1 plus 2 gives 3.
					var outsideRotation = GetRectanglePointAngle(villageSize, index, centreMin);
					var buildingRotation = (outsideRotation + internalRotation) % 4;

					// The transform is recomputed for the new rotation so that the rotated
					// dimensions and min corner match the final orientation.
					str.Template.GetTransform(buildingRotation, out var offset, out var transform, out var rotatedDimensions, out _);
					transform = transform.Translate(new Vector4I(offset + str.Template.Offset, 0));

					var min = transform.ApplyW1(Vector3I.Zero);
					var max = transform.ApplyW1(str.Dimensions - Vector3I.One);
					GetBoxBounds(min, max, out min, out max);
					buildings[i] = new VillageBuildingPlacement(
						CreateStructureGen(
							str.Template,
							Vector2I.Zero,
							buildingRotation,
							str.AllowSurfaceAlts,
							str.AllowGatherables,
							str.IsVillageBuilding,
							str.IsOffmapBuilding,
							str.TryPlace), 
						rotatedDimensions,
						min,
						buildings[i].ImportantBuilding);
				}
				{
					// Rows are laid out left to right. Each row begins with a strip two path
					// widths wide, and each building adds its rotated width plus one path width.
					// `xOffset` records where each building starts within its row, and `depth`
					// accumulates the row heights with paths between them.
					var pathRowWidth = 0;
					var depth = _pathWidth * 2;
					var rows = new RowInfo[villageSize.Y];
					var xOffset = new int[buildings.Length];
					var buildingIndex = 0;
					for(var rowIndex = 0; rowIndex < villageSize.Y; rowIndex++) {
						var row = new RowInfo {
							RowWidth = _pathWidth * 2,
						};
						var impt = -1;
						var impts2 = 0;
						for(var i = 0; i < villageSize.X; i++, buildingIndex++) {
							// The last row may be only partly filled.
							if(buildingIndex >= buildings.Length) break;
							var building = buildings[buildingIndex];
							if(building.ImportantBuilding) {
								if(impt < 0) impt = buildingIndex;
								impts2++;
							}
							var rotatedBuildingDepth = building.RotatedDimensions.Z;
							if(row.MaxDepth < rotatedBuildingDepth) row.MaxDepth = rotatedBuildingDepth;
							xOffset[buildingIndex] = row.RowWidth;
							row.RowWidth += building.RotatedDimensions.X + _pathWidth;
						}
						// `XCentre` is the point each row is lined up on. The centre row uses the
						// middle of the centre cell's building. Other rows use the middle of their
						// middle important building, or half the row width if they have none.
						// Important buildings at indices 3 and 4 give impt2 = 3 + 2/2 = 4.
						if(rowIndex == centreMin.Y) {
							row.XCentre = xOffset[centreBuildingIndex] + buildings[centreBuildingIndex].RotatedDimensions.X / 2;
						} else {
							if(impts2 == 0) row.XCentre = row.RowWidth / 2;
							else {
								var impt2 = impt + impts2 / 2;
								row.XCentre = xOffset[impt2] + buildings[impt2].RotatedDimensions.X / 2;
							}
						}
						row.YOffset = depth;
						depth += row.MaxDepth + _pathWidth;
						rows[rowIndex] = row;
						if(buildingIndex >= buildings.Length) break;
					}
					var xOffsetMin = 0;
					foreach(var row in rows) {
						// Each row is shifted so its `XCentre` lines up with the centre row's.
						// `pathRowWidth` becomes the widest shifted row, and `xOffsetMin` the
						// furthest any row shifts left, made positive below.
						var offset = rows[centreMin.Y].XCentre - row.XCentre;
						if(pathRowWidth < row.RowWidth + offset) pathRowWidth = row.RowWidth + offset;
						xOffsetMin = Math.Min(xOffsetMin, offset);
					}
					xOffsetMin = Math.Abs(xOffsetMin);
					// These add path strips along the right and bottom edges.
					pathRowWidth += _pathWidth;
					depth += _pathWidth;

					// Spawn position in map-space
					Vector2I spawnPos;
					switch(village.Kind) {
						case VillageKind.SpawnVillage: {
							var dimensions = hadSpawnCentre ? spawnCentre.A.Value.Dimensions : hasCentre ? GetDimensionsOverride(cTemplate) : Vector3I.Zero;
							// The extra half of the village's larger extent keeps the whole
							// village clear of the spawn structure.
							var dist = Distance(0.0, 0.0, dimensions.X * 0.5, dimensions.Z * 0.5) +
								Constants.MinimumVillageSpawnDistance + Math.Max(pathRowWidth, depth) * 0.5;
							var spawnChoices = new List<Vector2I>(100);
							HashSet<Vector3I> mr;
							// With path markers on the spawn structure, the single candidate lies
							// along `rotation`. Otherwise, about 100 evenly spaced angles are
							// sampled, and a point is kept only where its tile height matches the
							// spawn centre's.
							if(hadSpawnCentre && (mr = spawnCentre.A.Value.Template.Markers[StructureTemplate.Marker.Path]).Count > 0) {
								var sx = (int)Math.Floor(spawnCentre.B.X + dist * Math.Cos(rotation));
								var sy = (int)Math.Floor(spawnCentre.B.Y + dist * Math.Sin(rotation));
								spawnChoices.Add(new Vector2I(sx, sy));
							} else {
								var suitableHeight = HeightToTiles(_heightMap[To1DSafe(spawnCentre.B)]);
								for(var i = 0.0; i < 1.0; i += 0.01) {
									var angle = i * MathHelper.TwoPi;
									var x = (int)Math.Floor(spawnCentre.B.X + dist * Math.Cos(angle));
									var y = (int)Math.Floor(spawnCentre.B.Y + dist * Math.Sin(angle));
									var index = To1DSafe(x, y);
									if(HeightToTiles(_heightMap[index]) == suitableHeight) spawnChoices.Add(new Vector2I(x, y));
								}
							}
							// A random candidate is clamped onto the map. If there are no
							// candidates, a random angle at the same distance is used.
							if(spawnChoices.Count > 0) {
								spawnPos = spawnChoices[_random.Next(spawnChoices.Count)].Clamp(Vector2I.Zero, Size - Vector2I.One);
							} else {
								var angle = _random.NextFloat(0.0f, 1.0f) * MathHelper.TwoPi;
								spawnPos = new Vector2I(
									(int)Math.Floor(spawnCentre.B.X + dist * Math.Cos(angle)),
									(int)Math.Floor(spawnCentre.B.Y + dist * Math.Sin(angle))
								).Clamp(Vector2I.Zero, Size - Vector2I.One);
							}
							// This writes the spawn level at the chosen position, and that level
							// becomes `villageHeight` below.
							_heightMap[To1DSafe(spawnPos)] = hadSpawnCentre ? spawnCentre.A.Value.GetHeight(this) : _heightMap[To1DSafe(spawnCentre.B)];
						} break;
						case VillageKind.FeatureVillage:
							// Feature villages are centred on the map origin, and the clamps below
							// keep their tiles on the map.
							spawnPos = Vector2I.Zero;
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}

					var borderWidth = Constants.StructureBorderSmoothDistance;
					// `villageLocation` is the top-left of a village rectangle centred on
					// `spawnPos`. With widths 40x30 at (100,100) it is (80,85). The smoothing
					// rectangle adds half a border on each side and extends left by `xOffsetMin`
					// for rows shifted left.
					var villageLocation = spawnPos - new Vector2I(pathRowWidth, depth) / 2;
					var smoothMin = villageLocation - new Vector2I(borderWidth / 2);
					smoothMin.X -= xOffsetMin;
					var smoothSize = new Vector2I(pathRowWidth + borderWidth + xOffsetMin, depth + borderWidth);
					var villageHeight = _heightMap[To1DSafe(spawnPos)];
					var villageHighestYTile = GetVillageSurfaceY(villageHeight);
					var villageTiles = smoothSize.X * smoothSize.Y;
					// Displace the internal area's level with it's level at the spawn position
					for(var tile = 0; tile < villageTiles; tile++) {
						var xz = To2D(tile, smoothSize.X);
						var pos = (smoothMin + new Vector2I(xz.X, xz.Y)).Clamp(Vector2I.Zero, Size - Vector2I.One);
						_heightMap[To1DSafe(pos.X, pos.Y)] = villageHeight;
					}

					// Create the overall occupied area information
					var villageHeightBounds = GetVillageHeightBounds(villageHighestYTile, maxHeight);
					usedRegions.Add(new OccupiedRegion {
						Min = new Vector3I(villageLocation.X - xOffsetMin + Offset.X, villageHeightBounds.X, villageLocation.Y + Offset.Y),
						Max = new Vector3I(villageLocation.X + (pathRowWidth - 1) + Offset.X, villageHeightBounds.Y, villageLocation.Y + (depth - 1) + Offset.Y),
						AllowExtraGeneration = village.AllowExtraGeneration,
						AllowBiomeGeneration = village.AllowBiomeGeneration,
						AllowGatherableGeneration = village.AllowGatherableGeneration,
					});

					// Smooth out the area inside the fringe
					SmoothBorders(villageHeight, Matrix4I.Identity().Translate(new Vector4I(smoothMin.X, 0, smoothMin.Y, 0)), new Vector3I(smoothSize.X, 0, smoothSize.Y));

					// Sort all generation processes by their distance to the spawn-village
					StructureGen? centre = null;
					var buildingGen = new List<Pair<StructureGen, double>>(buildings.Length - 1);
					// Each building's map position is the village origin, plus its row's shift,
					// plus its start within the row, plus its row's top. Any spare row depth is
					// added as a random slack in [0, space). The stored min corner is subtracted
					// so the rotated footprint starts exactly there.
					for(var index = 0; index < buildings.Length; index++) {
						var row = To2D(index, villageSize.X);
						var info = rows[row.Y];
						var row2CentreOffset = rows[centreMin.Y].XCentre - info.XCentre;
						var building = buildings[index];
						var buildingRowSpace = info.MaxDepth - building.RotatedDimensions.Z;
						if(buildingRowSpace > 0) buildingRowSpace = _random.Next(buildingRowSpace);
						var absolute = new Vector2I(
							villageLocation.X + row2CentreOffset + xOffset[index] - building.MinLocation.X,
							villageLocation.Y + rows[row.Y].YOffset + buildingRowSpace - building.MinLocation.Z
							).Clamp(Vector2I.Zero, Size - Vector2I.One);
						var sgen = CreateStructureGen(
							building.Gen.Template,
							absolute,
							building.Gen.Rotation,
							building.Gen.AllowSurfaceAlts,
							building.Gen.AllowGatherables,
							building.Gen.IsVillageBuilding,
							building.Gen.IsOffmapBuilding,
							building.Gen.TryPlace);
						// The centre is recognised by its grid cell, and only when a centre
						// template existed. It is kept out of the sorted list.
						if(hasCentre && row.X == centreMin.X && row.Y == centreMin.Y) centre = sgen;
						else buildingGen.Add(new Pair<StructureGen, double>(sgen, 0.0));
						AddFeatureGen(sgen, structures, impassable);
						// Each building's area is flattened after the village-wide levelling and
						// smoothing, so the per-building flattening comes last.
						FlattenArea(sgen);
						AddOccupiedArea(sgen, occupiedLocations);
						AddSpawnOverride(sgen, spawnOverrides);
					}
					// This is the map position of the centre building's middle, or `spawnPos` when
					// there is none.
					var centreIndex = centre != null ? ToVector2I(centre.Value.MapTransform.ApplyW1(centre.Value.Dimensions / 2)) : spawnPos;
					// We need to find precise path locations for things like lampposts etc
					// Furthermore they should be sorted relative to the middle
					for(var index = 0; index < buildingGen.Count; index++) {
						var bgen = buildingGen[index].A;
						IEnumerable<Vector2I> lightpostProxies;
						if(TryGetProxyLightpostLocations(bgen, out lightpostProxies)) {
							foreach(var loc in lightpostProxies) {
								// Proxy lightpost tiles are flagged in the path map.
								_pathMap[To1D(loc.X, loc.Y)] |= PathMask.HasProxyLightpost;
							}
						}
						Vector2I path;
						// The distance is measured from the building's path location, or from its
						// middle when it has none. Sorting ascending puts the buildings nearest
						// the centre first.
						if(!TryGetPathLocation(bgen, out path)) path = ToVector2I(bgen.MapTransform.ApplyW1(bgen.Dimensions / 2));
						buildingGen[index] = new Pair<StructureGen, double>(bgen, Distance(path, centreIndex));
					}
					buildingGen.Sort((b1, b2) => b1.B.CompareTo(b2.B));
					villageGenStates.Add(new PathGen(buildingGen.Select(x => x.A).ToList(), new Pair<StructureGen?, Vector2I>(centre, spawnPos), spawnCentre, village.Kind == VillageKind.SpawnVillage));
					// Only spawn villages fill in `spawnVillage`.
					if(village.Kind != VillageKind.SpawnVillage) continue;
					spawnVillage = new SpawnVillage {
						CentreStructure = centre,
						CentreStructureIndex = centreIndex,
						CentreIndex = spawnPos,
						Size = ToVector2I(usedRegions[usedRegions.Count - 1].Max - usedRegions[usedRegions.Count - 1].Min),
					};
				}
			}
			// This replaces any earlier village regions with the ones gathered in this call.
			_villageLocations = usedRegions.ToArray();
			return villageGenStates;
		}

		private int GetVillageSurfaceY(float villageHeight) {
			// The surface is the tile one above the height-map level.
			return HeightToTiles(villageHeight) + 1;
		}

		private static Vector2I GetVillageHeightBounds(int villageSurfaceY, int height) {
			// Returns (min, max) as X and Y. A surface of 10 and a height of 7 give (9, 17).
			return new Vector2I(villageSurfaceY - 1, villageSurfaceY + height);
		}

		private static uint GetRectanglePointAngle(Vector2I size, Vector2I location, Vector2I centre) {
			// Split the rectangle into four quadrants by dividing it diagonally from it's corners - the angles to these are below.
			// Compensate for rectangles when dividing by ensuring that the width:height ratio exists for all angle calcuations
			// Get the quadrant depending on the angle-zone that the location is in. Return multiples of 90 degrees in steps of one
			var nwA = Math.Atan2(0 - centre.Y, 0 - centre.X);
			var neA = Math.Atan2(0 - centre.Y, size.X - 1 - centre.X);
			var swA = Math.Atan2(size.Y - 1 - centre.Y, 0 - centre.X);
			var seA = Math.Atan2(size.Y - 1 - centre.Y, size.X - 1 - centre.X);
			var ratio = size.X / (double)size.Y;
			var angle = Math.Atan2((location.Y - centre.Y) * ratio, location.X - centre.X);
			if(angle >= nwA && angle < neA) return 0; // North
			if(angle >= neA && angle < seA) return 1; // East
			if(angle >= seA && angle < swA) return 2; // South
			return 3; // West
		}

		private static Vector2I GetRectanglePointDirection(Vector2I size, Vector2I location, Vector2I centre) {
			// Turns the quadrant from `GetRectanglePointAngle` into a unit step.
			return RotationToDirection(GetRectanglePointAngle(size, location, centre));
		}

		private static Vector2I RotationToDirection(uint rotation) {
			if(rotation == 0) return Up;
			// 0 maps to Up, 1 to Right and 2 to Down; any other value maps to Left.
			return rotation == 1 ? Right : rotation == 2 ? Down : Left;
		}

		private void SmoothBorders(float spawnHeight, Matrix4I mapTransform, Vector3I dimensions) {
			// Turns a size into inclusive max offsets before calling the overload below.
			SmoothBorders(spawnHeight, mapTransform, Vector3I.Zero, dimensions - Vector3I.One);
		}

		/// <summary>
		/// Outside each edge of the clamped rectangle, the code walks outward to a target found by
		/// `GetSmoothTargetIndex`. Along the way it blends height from `spawnHeight` to the
		/// target's height, adding noise jitter. The reach at the corner columns and rows is
		/// recorded and used to fill the corners last.
		/// </summary>
		private void SmoothBorders(float spawnHeight, Matrix4I mapTransform, Vector3I minOffset, Vector3I maxOffset) {
			var maxSize = Size - Vector2I.One;
			var min = ToVector2I(mapTransform.ApplyW1(minOffset)).Clamp(Vector2I.Zero, maxSize);
			var max = ToVector2I(mapTransform.ApplyW1(new Vector3I(maxOffset.X, 0, maxOffset.Z))).Clamp(Vector2I.Zero, maxSize);
			// The transform may flip axes, so the corners are reordered into min and max.
			GetRectBounds(min, max, out min, out max);
			// Get jitter values for this region
			var noiseOffset = new Vector2F(_random.NextFloat(-Size.X, Size.X), _random.NextFloat(-Size.Y, Size.Y));
			var source = new Simplex.NoiseSource(noiseOffset.X, noiseOffset.Y, noiseOffset.X, 1.0f, 0.1f, 1);
			// We need to smooth the area inside the tiled-art fringe. We know the dimensions of the map
			var nw = min;
			var ne = new Vector2I(max.X, min.Y);
			var sw = new Vector2I(min.X, max.Y);
			var se = max;
			// Make a half-pipe that follows the border that we need to update
			var edgeNw = nw;
			var edgeNe = ne;
			var edgeSw = sw;
			var edgeSe = se;
			var edgeNw2 = nw;
			var edgeNe2 = ne;
			// Top and bottom edges, one column at a time. The inner loops change only `pos.Y`, so
			// it is reset before each side.
			for(var pos = edgeNw2; pos.X <= edgeNe2.X; pos.X++) {
				Vector2I dir;
				// North
				dir = Up;
				pos.Y = nw.Y;
				var targ = GetSmoothTargetIndex(pos, dir, 2f, 5f);
				// The reach at the first and last columns becomes the corner extent for
				// `SmoothCorner`.
				if(pos.X == edgeNw2.X) edgeNw.Y = targ.Y; else if(pos.X == edgeNe2.X) edgeNe.Y = targ.Y;
				if(targ.Y != nw.Y) {
					var dist = (float)Distance(pos, targ);
					var targetHeight = _heightMap[To1DSafe(targ)];
					var max2 = Math.Max(targetHeight, spawnHeight);
					var min2 = Math.Min(targetHeight, spawnHeight);
					// The walk runs from the tile just outside the edge through the target. The
					// blend factor is 1 minus remaining distance over total distance; with a total
					// of 4, the first tile is 3 away, which gives 0.25. Clamping keeps the jitter
					// within the two heights.
					for(pos += dir; pos.Y != targ.Y + dir.Y; pos += dir) {
						var val = MathHelper.SmoothStep(spawnHeight, targetHeight, 1.0f - (float)Distance(pos, targ) / dist);
						var jitter = NormaliseTileY(GetHeightJitter(source, _heightJitterLimit, pos));
						_heightMap[To1DSafe(pos)] = (val + jitter).Clamp(min2, max2);
					}
				}
				//South
				dir = Down;
				pos.Y = sw.Y;
				targ = GetSmoothTargetIndex(pos, dir, 2f, 5f);
				if(pos.X == edgeNw2.X) edgeSw.Y = targ.Y; else if(pos.X == edgeNe2.X) edgeSe.Y = targ.Y;
				if(targ.Y != sw.Y) {
					var dist = (float)Distance(pos, targ);
					var targetHeight = _heightMap[To1DSafe(targ)];
					var max2 = Math.Max(targetHeight, spawnHeight);
					var min2 = Math.Min(targetHeight, spawnHeight);
					for(pos += dir; pos.Y != targ.Y + dir.Y; pos += dir) {
						var val = MathHelper.SmoothStep(spawnHeight, targetHeight, 1.0f - (float)Distance(pos, targ) / dist);
						var jitter = NormaliseTileY(GetHeightJitter(source, _heightJitterLimit, pos));
						_heightMap[To1DSafe(pos)] = (val + jitter).Clamp(min2, max2);
					}
				}
			}
			edgeNw2 = nw;
			var edgeSw2 = sw;
			var edgeNwX = edgeNw2;
			// Left and right edges, one row at a time. `edgeNwX.X` is reset for each side because
			// the inner loops move it.
			for(; edgeNwX.Y <= edgeSw2.Y; edgeNwX.Y++) {
				Vector2I dir;
				//West
				dir = Left;
				edgeNwX.X = nw.X;
				var targ = GetSmoothTargetIndex(edgeNwX, dir, 2f, 5f);
				if(edgeNwX.Y == edgeNw2.Y) edgeNw.X = targ.X; else if(edgeNwX.Y == edgeSw2.Y) edgeSw.X = targ.X;
				if(targ.X != nw.X) {
					var dist = (float)Distance(edgeNwX, targ);
					var targetHeight = _heightMap[To1DSafe(targ)];
					var max2 = Math.Max(targetHeight, spawnHeight);
					var min2 = Math.Min(targetHeight, spawnHeight);
					for(edgeNwX += dir; edgeNwX.X != targ.X + dir.X; edgeNwX += dir) {
						var val = MathHelper.SmoothStep(spawnHeight, targetHeight, 1.0f - (float)Distance(edgeNwX, targ) / dist);
						var jitter = NormaliseTileY(GetHeightJitter(source, _heightJitterLimit, edgeNwX));
						_heightMap[To1DSafe(edgeNwX)] = (val + jitter).Clamp(min2, max2);
					}
				}
				// East
				dir = Right;
				edgeNwX.X = ne.X;
				targ = GetSmoothTargetIndex(edgeNwX, dir, 2f, 5f);
				// The reach at the first and last rows becomes the corner extent for
				// `SmoothCorner`.
				if(edgeNwX.Y == edgeNw2.Y) edgeNe.X = targ.X; else if(edgeNwX.Y == edgeSw2.Y) edgeSe.X = targ.X;
				if(targ.X != ne.X) {
					var dist = (float)Distance(edgeNwX, targ);
					var targetHeight = _heightMap[To1DSafe(targ)];
					var max2 = Math.Max(targetHeight, spawnHeight);
					var min2 = Math.Min(targetHeight, spawnHeight);
					for(edgeNwX += dir; edgeNwX.X != targ.X + dir.X; edgeNwX += dir) {
						var val = MathHelper.SmoothStep(spawnHeight, targetHeight, 1.0f - (float)Distance(edgeNwX, targ) / dist);
						var jitter = NormaliseTileY(GetHeightJitter(source, _heightJitterLimit, edgeNwX));
						_heightMap[To1DSafe(edgeNwX)] = (val + jitter).Clamp(min2, max2);
					}
				}
			}
			// The corners come last because they need the edge reach values recorded above.
			SmoothCorner(edgeNw, nw, spawnHeight, source);
			SmoothCorner(edgeNe, ne, spawnHeight, source);
			SmoothCorner(edgeSw, sw, spawnHeight, source);
			SmoothCorner(edgeSe, se, spawnHeight, source);
		}
	}
}
