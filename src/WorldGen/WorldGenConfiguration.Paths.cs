/*
 * Shapes the terrain around generated village paths and structures. GeneratePaths links each
 * building's path marker to a village-centre marker with a grid search that always expands the
 * open cell with the lowest Value and avoids impassable cells. It stamps each route and its width
 * into _pathMap, places lightposts and waypoints, and returns only routes whose stamped cells
 * differ from the start tile height. SmoothPaths then ramps heights along those routes and blends
 * nearby terrain, while SmoothCorner and WalkSmoothToTarget blend the height map toward a target
 * height with noise jitter. WalkLine (a Bresenham walk) and WalkPathWidth are the shared
 * cell-stepping helpers. AdjustLocationHeights flattens footprints, fixes the spawn and then
 * builds the structure placement maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Simplex;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.WorldGen.Structures;

namespace Dornenor.WorldGen {
	public partial class WorldGenConfiguration {
		/// <summary>
		/// Blends heights in the rectangle between two diagonal corners by casting rays from
		/// innerCorner to points on an ellipse whose radii are the rectangle's X and Y spans. Each
		/// ray is clipped at the first structure cell, then every cell on it is eased from
		/// spawnHeight to the height found at the clipped end.
		/// </summary>
		void SmoothCorner(Vector2I outerCorner, Vector2I innerCorner, float spawnHeight, NoiseSource heightJitterSource) {
			// A shared row or column would give a zero span, and the aspect division below would
			// then divide by zero.
			if (outerCorner.X == innerCorner.X || outerCorner.Y == innerCorner.Y) {
				return;
			}

			var heightJitterLimit = Constants.StructureBorderSmoothHeightJitter + 1;
			var targetStart = new Vector2I(outerCorner.X, innerCorner.Y);
			var targetEnd = new Vector2I(innerCorner.X, outerCorner.Y);
			// The names are swapped: yLength is the X span and xLength the Y span. For example,
			// outer (10,0) and inner (4,6) give yLength 6, xLength 6 and aspect 1.
			var yLength = Math.Abs(targetStart.X - targetEnd.X);
			var xLength = Math.Abs(targetStart.Y - targetEnd.Y);
			var aspect = yLength / (double)xLength;
			var minX = Math.Min(targetStart.X, targetEnd.X);
			var maxX = Math.Max(targetStart.X, targetEnd.X);

			// The first sweep aims rays at each X along the outer row (targetEnd.Y is
			// outerCorner.Y); the second sweep below covers each Y along the outer column.
			for (var targetX = minX; targetX <= maxX; ++targetX) {
				var angleToTarget = Math.Atan2((targetEnd.Y - innerCorner.Y) * aspect, targetX - innerCorner.X);
				var xTarget = innerCorner.X + Math.Cos(angleToTarget) * yLength;
				var yTarget = innerCorner.Y + Math.Sin(angleToTarget) * xLength;

				Vector2I target;
				// GetCornerSmoothTarget stops the walk before any structure cell, so target
				// becomes the last free cell on the ray.
				WalkLine(innerCorner, new Vector2I((int)xTarget, (int)yTarget), GetCornerSmoothTarget, out target);

				// A ray whose clipped end never left the inner row is skipped; this includes a ray
				// blocked at its first cell, where the distance below would be zero.
				if (target.Y == innerCorner.Y) {
					continue;
				}

				var distance = (float)Distance(innerCorner, target);
				var targetHeight = _heightMap[To1DSafe(target)];
				var tallestHeight = Math.Max(targetHeight, spawnHeight);
				var shortestHeight = Math.Min(targetHeight, spawnHeight);

				WalkLine(innerCorner, target, delegate(Vector2I step, Vector2I prevStep, out Vector2I stepTarget) {
					// The fraction is 0 at innerCorner and 1 at the target. With distance 4, a
					// cell 3 away from the target gets 1 - 3/4 = 0.25 of the way from spawnHeight
					// toward targetHeight, and the clamp keeps the jitter inside the two heights.
					var heightWeight = MathHelper.SmoothStep(spawnHeight, targetHeight, 1 - (float)Distance(step, target) / distance);
					var heightJitter = NormaliseTileY(GetHeightJitter(heightJitterSource, heightJitterLimit, step));
					var index = To1DSafe(step);

					_heightMap[index] = (heightWeight + heightJitter).Clamp(shortestHeight, tallestHeight);
					stepTarget = step;

					return true;
				});
			}

			var minY = Math.Min(targetStart.Y, targetEnd.Y);
			var maxY = Math.Max(targetStart.Y, targetEnd.Y);

			for (var targetY = minY; targetY <= maxY; ++targetY) {
				// The X term is fixed at the outer column and the Y term varies, mirroring the
				// first sweep.
				var angleToTarget = Math.Atan2((targetY - innerCorner.Y) * aspect, targetStart.X - innerCorner.X);
				var xTarget = innerCorner.X + Math.Cos(angleToTarget) * yLength;
				var yTarget = innerCorner.Y + Math.Sin(angleToTarget) * xLength;

				Vector2I target;
				WalkLine(innerCorner, new Vector2I((int)xTarget, (int)yTarget), GetCornerSmoothTarget, out target);

				// Rays whose clipped end stays in the inner column are skipped, for the same
				// zero-distance reason as the first sweep.
				if (target.X == innerCorner.X) {
					continue;
				}

				var distance = (float)Distance(innerCorner, target);
				var targetHeight = _heightMap[To1DSafe(target)];
				var tallestHeight = Math.Max(targetHeight, spawnHeight);
				var shortestHeight = Math.Min(targetHeight, spawnHeight);

				WalkLine(innerCorner, target, delegate(Vector2I step, Vector2I prevStep, out Vector2I stepTarget) {
					var heightWeight = MathHelper.SmoothStep(spawnHeight, targetHeight, 1 - (float)Distance(step, target) / distance);
					var heightJitter = NormaliseTileY(GetHeightJitter(heightJitterSource, heightJitterLimit, step));
					var index = To1DSafe(step);

					_heightMap[index] = (heightWeight + heightJitter).Clamp(shortestHeight, tallestHeight);
					stepTarget = step;

					return true;
				});
			}
		}

		/// <summary>
		/// Maps a noise value in -1..1 to 0..heightJitterLimit and truncates. For example, noise 0
		/// with limit 3 gives 0.5 * 3 = 1.5, which becomes 1.
		/// </summary>
		static int GetHeightJitter(NoiseSource source, int heightJitterLimit, Vector2I index) {
			return (int)((source.Generate(index.X, index.Y) + 1f) * 0.5f * heightJitterLimit);
		}

		/// <summary>
		/// Finds how far to flatten past index along direction, based on the tile height step to
		/// the next cell. The multiplier eases from maxDistMultiplier down to minDistMultiplier as
		/// the step grows, and the amount is clamped at 1. With the defaults, a 2-tile step gives 5
		/// + (2 - 5) * smoothstep(0.4) = 3.944 and a distance of round(7.888) = 8. A step of 5 or
		/// more tiles uses multiplier 2, and a flat step gives 0.
		/// </summary>
		Vector2I GetSmoothTargetIndex(Vector2I index, Vector2I direction, float minDistMultiplier = 2f, float maxDistMultiplier = 5f) {
			var heightDiff = Math.Abs(_heightMap[To1DSafe(index)] - _heightMap[To1DSafe(index + direction)]);
			var tileHeightDiff = (float)Math.Round(heightDiff * MaxHeight);
			var flattenDistance = (int)Math.Round(tileHeightDiff * MathHelper.SmoothStep(maxDistMultiplier, minDistMultiplier, tileHeightDiff / maxDistMultiplier));

			if (_occupiedIndicesMap == null) {
				return index + direction * flattenDistance;
			}

			OccupiedRegion region;

			// Walks one cell at a time and returns the cell just before the first structure
			// region, so flattening never reaches into a structure.
			for (var i = 0; i < flattenDistance; ++i) {
				index += direction;

				if (TryGetStructureRegion(index, out region)) {
					return index - direction;
				}
			}

			return index;
		}

		/// <summary>
		/// Eases each cell after index up to and including target from startHeight to target's
		/// height, with jitter. Repeated additions of targetDirection to index must reach target
		/// exactly, because the loop only ends at the cell just past target.
		/// </summary>
		void WalkSmoothToTarget(Vector2I index, Vector2I target, Vector2I targetDirection, float startHeight, NoiseSource heightJitterSource, SmoothToTargetHandler stepHandler = null) {
			var distance = (float)Distance(index, target);
			var targetHeight = _heightMap[To1DSafe(target)];
			var tallestHeight = Math.Max(targetHeight, startHeight);
			var shortestHeight = Math.Min(targetHeight, startHeight);
			var lastTargetIndex = target + targetDirection;

			for (index += targetDirection; index != lastTargetIndex; index += targetDirection) {
				// A handler returning false ends the walk before the current cell is written.
				if (stepHandler != null && !stepHandler(index)) {
					return;
				}

				var heightWeight = MathHelper.SmoothStep(startHeight, targetHeight, 1 - (float)Distance(index, target) / distance);
				var heightJitter = NormaliseTileY(GetHeightJitter(heightJitterSource, _heightJitterLimit, index));

				_heightMap[To1DSafe(index)] = (heightWeight + heightJitter).Clamp(shortestHeight, tallestHeight);
			}
		}

		/// <summary>
		/// Line handler for SmoothCorner: steps pass until one enters a structure region, then
		/// prevStep is reported and the walk stops. Without an occupancy map, every step passes and
		/// the target ends at the line end.
		/// </summary>
		bool GetCornerSmoothTarget(Vector2I step, Vector2I prevStep, out Vector2I target) {
			if (_occupiedIndicesMap == null) {
				target = step;
				return true;
			}

			OccupiedRegion region;

			if (!TryGetStructureRegion(step, out region)) {
				target = step;
				return true;
			}

			target = prevStep;
			return false;
		}

		/// <summary>
		/// Same walk, with the reported target thrown away.
		/// </summary>
		static void WalkLine(Vector2I start, Vector2I end, LineStepHandler stepHandler) {
			Vector2I _;
			WalkLine(start, end, stepHandler, out _);
		}

		/// <summary>
		/// Bresenham line walk from start to end that calls stepHandler on each cell after start
		/// and stops when it returns false. Here dy and dx hold the X delta and X sign, while iy
		/// and ix hold the Y delta and Y sign. For example, (0,0) to (4,2) visits (1,1), (2,1),
		/// (3,2) and (4,2).
		/// </summary>
		static void WalkLine(Vector2I start, Vector2I end, LineStepHandler stepHandler, out Vector2I target) {
			int dx, ix;
			int dy = end.X - start.X;
			int iy = end.Y - start.Y;

			if (iy < 0) {
				iy = -iy;
				ix = -1;
			} else {
				ix = 1;
			}

			if (dy < 0) {
				dy = -dy;
				dx = -1;
			} else {
				dx = 1;
			}

			var idelta_x = dy * 2;
			var idelta_y = iy * 2;

			var prev = start;
			var curr = start;

			// The longer axis advances every step. Equal spans take the Y-major branch.
			if (idelta_x > idelta_y) {
				var error = idelta_y - dy;

				while (curr.X != end.X) {
					prev.X = curr.X;
					curr.X += dx;

					if (error >= 0) {
						prev.Y = curr.Y;
						curr.Y += ix;
						error -= idelta_x;
					}

					error += idelta_y;

					if (!stepHandler(curr, prev, out target)) {
						return;
					}
				}
			} else {
				var error = idelta_x - iy;
				while (curr.Y != end.Y) {
					if (error >= 0) {
						curr.X += dx;
						error -= idelta_y;
					}

					curr.Y += ix;
					error += idelta_x;

					if (!stepHandler(curr, prev, out target)) {
						return;
					}
				}
			}

			// The out parameter must be set before returning, so the handler runs once more at the
			// final cell. This also covers start == end, where neither loop runs; otherwise the
			// end cell is passed a second time.
			stepHandler(curr, prev, out target);
		}

		/// <summary>
		/// Concatenates the routes from each PathGen; each call works on its own copy of the
		/// impassable set.
		/// </summary>
		List<List<PathGenCell>> GeneratePaths(IEnumerable<PathGen> pathGens, HashSet<Vector2I> impassable) {
			var result = new List<List<PathGenCell>>();

			foreach (var pathGen in pathGens) {
				result.AddRange(GeneratePaths(pathGen, impassable));
			}

			return result;
		}

		List<List<PathGenCell>> GeneratePaths(PathGen pathGen, HashSet<Vector2I> impassableLocations) {
			// Copied because the endpoint removals below must not affect other PathGens.
			var impassable = new HashSet<Vector2I>(impassableLocations);

			// This adds the spawn building to pathGen.Buildings itself, so the change stays in the
			// caller's list.
			if (pathGen.ConnectToSpawn && pathGen.SpawnCentre.A.HasValue) {
				pathGen.Buildings.Add(pathGen.SpawnCentre.A.Value);
			}

			List<List<PathGenCell>> resultPaths = new List<List<PathGenCell>>();

			foreach (var building in pathGen.Buildings) {
				var pathMarkers = building.Template.Markers[StructureTemplate.Marker.Path];
				Vector2I buildingPathLoc;

				if (!TryGetPathLocation(building, out buildingPathLoc)) {
					continue;
				}

				// Buildings with several path markers get a ring of _pathWidth path cells around
				// their footprint, since the chosen marker is only one of the exits.
				if (pathMarkers.Count > 1) {
					var dimensions = building.Dimensions;

					for (var z = -_pathWidth; z < dimensions.Z + _pathWidth; ++z) {
						for (var x = -_pathWidth; x < dimensions.X + _pathWidth; ++x) {
							// Cells inside the footprint are skipped; only the surrounding band is
							// marked.
							if (x >= 0 && x < dimensions.X && z >= 0 && z < dimensions.Z) {
								continue;
							}

							_pathMap[To1DSafe(ToVector2I(building.MapTransform.ApplyW1(new Vector3I(x, 0, z))))] |= PathMask.IsPath;
						}
					}
				}

				// The default goal is VillageCentre.B, replaced by the centre building's path
				// marker nearest this building's path location. On equal distances, the first
				// marker found is kept.
				var centreLoc = pathGen.VillageCentre.B;

				if (pathGen.VillageCentre.A.HasValue && pathGen.VillageCentre.A.HasValue) {
					var centreBuilding = pathGen.VillageCentre.A.Value;
					var centreMarkers = centreBuilding.Template.Markers[StructureTemplate.Marker.Path];

					if (centreMarkers.Count > 0) {
						var shortestDist = double.MaxValue;

						foreach (var marker in centreMarkers) {
							var tileCoords = ToVector2I(centreBuilding.MapTransform.ApplyW1(marker)).Clamp(Vector2I.Zero, Size - Vector2I.One);
							var dist = Distance(tileCoords.X, tileCoords.Y, buildingPathLoc.X, buildingPathLoc.Y);

							if (shortestDist <= dist) {
								continue;
							}

							shortestDist = dist;
							centreLoc = tileCoords;
						}
					}
				}

				// Both endpoints must be passable, or the search could never start from or reach
				// them.
				if (impassable.Contains(buildingPathLoc)) {
					impassable.Remove(buildingPathLoc);
				}

				if (impassable.Contains(centreLoc)) {
					impassable.Remove(centreLoc);
				}

				var startLoc = centreLoc;
				// The search runs from the centre toward the building, so the parent chain leads
				// from the building back to the centre.
				var openList = new Dictionary<Vector2I, PathGenAStarCell> { { startLoc, new PathGenAStarCell(null, startLoc, buildingPathLoc, impassable, this) } };
				var visited = new Dictionary<Vector2I, PathGenAStarCell>();

				while (openList.Count > 0) {
					// The MaxValue sentinel is replaced by any open cell. On equal Values, a cell
					// enumerated later replaces an earlier one.
					PathGenAStarCell currCell = new PathGenAStarCell(double.MaxValue);

					foreach (var search in openList) {
						if (search.Value.Value > currCell.Value) {
							continue;
						}

						currCell = search.Value;
					}

					visited.Add(currCell.Location, currCell);
					openList.Remove(currCell.Location);

					if (currCell.Location == buildingPathLoc) {
						break;
					}

					foreach (var searchDirection in PathSearchDirections) {
						var neighbour = currCell.Location + searchDirection.Key;

						// Neighbours outside the map, impassable cells and cells already expanded
						// are never opened.
						if (neighbour.X < 0 || neighbour.Y < 0 || neighbour.X >= Size.X || neighbour.Y >= Size.Y || impassable.Contains(neighbour) || visited.ContainsKey(neighbour)) {
							continue;
						}

						PathGenAStarCell cell;

						if (!openList.TryGetValue(neighbour, out cell)) {
							openList.Add(neighbour, new PathGenAStarCell(currCell, neighbour, buildingPathLoc, impassable, this));
						} else if (cell.Dist < currCell.Dist) {
							cell.AssignParent(currCell);
						}
					}
				}

				PathGenAStarCell aCell;

				// No route was found, so this building gets no path.
				if (!visited.TryGetValue(buildingPathLoc, out aCell)) {
					continue;
				}

				var isPathFlat = true;
				// The flatness test compares every stamped cell against the tile height at the
				// building end.
				var pathY = HeightToTiles(_heightMap[To1DSafe(aCell.Location)]);
				Vector2I prevDir = Vector2I.Zero;
				List<PathGenCell> path = new List<PathGenCell>();

				// The path list is built from the building toward the centre. Direction points to
				// the next list cell, and the final centre cell, which has no parent, keeps the
				// previous cell's direction.
				while (aCell != null) {
					var prevAStarCell = aCell.Parent;

					if (prevAStarCell != null) {
						prevDir = prevAStarCell.Location - aCell.Location;
					}

					var pathCell = new PathGenCell {
						Location = aCell.Location,
						Direction = prevDir
					};

					pathCell.PlacementDirection = PathSearchDirections[pathCell.Direction];
					// Corner flags compare this cell with the previous list cell, so the first
					// cell is never a corner.
					pathCell.ClockwiseCorner = path.Count > 0 && IsClockwiseCorner(path.Last(), pathCell);
					pathCell.AntiClockwiseCorner = path.Count > 0 && IsAntiClockwiseCorner(path.Last(), pathCell);
					path.Add(pathCell);

					WalkPathWidth(_pathWidth, pathCell.Location, pathCell.Direction, pathCell.ClockwiseCorner, delegate (int roundingStep, Vector2I baseLocation, Vector2I location, Vector2I dir, Vector2I placementDir) {
						// An impassable widening cell at base + dir * r is moved to base + dir * r
						// - dir * (r + 1) = base - dir, the cell just on the other side of the
						// base.
						if (roundingStep > 0 && impassable.Contains(location)) {
							location -= placementDir * (roundingStep + 1);
						}

						var locIndex = To1DSafe(location);
						_pathMap[locIndex] |= PathMask.IsPath;

						// The XOR runs only when the flag is set, so it always clears the flag.
						if (HasLightpost(_pathMap[locIndex])) {
							_pathMap[locIndex] ^= PathMask.HasLightpost; // Clear lightpost flag
						}

						if (HeightToTiles(_heightMap[locIndex]) != pathY) {
							isPathFlat = false;
						}

						return false;
					});

					aCell = prevAStarCell;
				}

				// Waypoints go only on paths to buildings sharing the spawn building's template.
				// For example, 20 cells and 4 waypoints per path give a step of 5, marking cells
				// 0, 5, 10 and 15 plus the last cell 19. A path shorter than the waypoint count
				// gets step 0 and marks only cell 0 before the last.
				if (pathGen.SpawnCentre.A.HasValue && pathGen.SpawnCentre.A.Value.Template == building.Template) {
					var waypointStep = path.Count / Constants.WaypointsPerPath;
					var waypointLocIndex = 0;

					for (var i = 0; waypointLocIndex < path.Count && i < Constants.WaypointsPerPath; ++i, waypointLocIndex += waypointStep) {
						_pathMap[To1DSafe(path[waypointLocIndex].Location)] |= PathMask.HasWaypoint;
					}

					_pathMap[To1DSafe(path[path.Count - 1].Location)] |= PathMask.HasWaypoint;
				}

				// Lightposts are tried from the middle cell outward in both directions, every
				// _tilesPerLightpost cells. For example, with 21 cells and a spacing of 5, cells
				// 10, 5 and 15 are tried.
				int startI = path.Count / 2, endI = startI;

				do {
					if (startI > 0) {
						var startLocation = path[startI].Location;
						var cornerDir = GetCornerDirection(path[startI - 1], path[startI]);

						// At a turn, the post is offset by the change in direction, with the sign
						// chosen by the turn's handedness; on a straight run, it goes one cell
						// against the placement direction.
						if (cornerDir != Vector2I.Zero) {
							if (path[startI].ClockwiseCorner) {
								startLocation -= cornerDir;
							} else {
								startLocation += cornerDir;
							}
						} else {
							startLocation -= path[startI].PlacementDirection;
						}

						var locIndex = To1DSafe(startLocation);
						// A tile that is already path, or has a post within the nearby window, is
						// flagged NoPath instead of getting a post.
						_pathMap[locIndex] |= (IsPath(_pathMap[locIndex]) || IsLightpostNearby(startLocation)) ? PathMask.NoPath : PathMask.HasLightpost;
						startI -= _tilesPerLightpost;
					}

					if (endI < path.Count - 1) {
						var endLocation = path[endI].Location;
						var cornerDir = GetCornerDirection(path[endI - 1], path[endI]);

						if (cornerDir != Vector2I.Zero) {
							if (path[endI].ClockwiseCorner) {
								endLocation -= cornerDir;
							} else {
								endLocation += cornerDir;
							}
						} else {
							endLocation -= path[endI].PlacementDirection;
						}

						var locIndex = To1DSafe(endLocation);
						_pathMap[locIndex] |= (IsPath(_pathMap[locIndex]) || IsLightpostNearby(endLocation)) ? PathMask.NoPath : PathMask.HasLightpost;
						endI += _tilesPerLightpost;
					}
				} while (startI > 0 && endI < path.Count - 1);

				// Flat routes need no further smoothing, so only uneven ones are returned to
				// SmoothPaths.
				if (!isPathFlat) {
					resultPaths.Add(path);
				}
			}

			return resultPaths;
		}

		void SmoothPaths(List<List<PathGenCell>> resultPaths, HashSet<Vector2I> impassable) {
			// A random offset shifts the jitter noise, so each call samples a different part of
			// it.
			var pathWalkOffset = new Vector2F(_random.NextFloat(-Size.X, Size.X), _random.NextFloat(-Size.Y, Size.Y));
			var heightJitterSource = new NoiseSource(pathWalkOffset.X, pathWalkOffset.Y, pathWalkOffset.X, 1, 0.1f, 1);
			var visitedPaths = new HashSet<Vector2I>();

			foreach (var path in resultPaths) {
				// Each path starts with an empty set; a cell in the set is not smoothed again for
				// this path.
				visitedPaths.Clear();
				int startI = 1, endI;

				for (; startI < path.Count; ++startI) {
					var currCell = path[startI];
					var prevCell = path[startI - 1];
					var currHeight = _heightMap[To1DSafe(currCell.Location)];
					var prevHeight = _heightMap[To1DSafe(prevCell.Location)];
					var tileHeightDiff = HeightToTiles(currHeight) - HeightToTiles(prevHeight);

					visitedPaths.Add(currCell.Location);
					visitedPaths.Add(prevCell.Location);

					// On a level step, the path width is stamped and the terrain around each cell
					// is blended toward the current height.
					if (Math.Abs(tileHeightDiff) <= 0) {
						WalkPathWidth(_pathWidth, currCell.Location, currCell.Direction, currCell.ClockwiseCorner, delegate (int roundingStep, Vector2I baseLocation, Vector2I location, Vector2I dir, Vector2I placementDir) {
							if (roundingStep > 0 && impassable.Contains(location)) {
								location -= placementDir * (roundingStep + 1);
							}

							var locIndex = To1DSafe(location);
							PathMask pathMask = _pathMap[locIndex];

							// Closed-perimeter cells are left alone, and HashSet.Add returns false
							// for a cell this path has already handled.
							if (!IsClosedPerimeter(pathMask) && visitedPaths.Add(location)) {
								if (IsInnerPerimeter(pathMask)) {
									var perimStart = FindPerimeterStart(baseLocation, pathMask.ToPerimeterDirection());

									// Inner-perimeter cells blend from the perimeter start to the
									// base. Each newly reached cell then blends back from the base
									// to that cell, starting from the height now stored at
									// locIndex.
									SmoothToTarget(perimStart, baseLocation, currHeight, heightJitterSource, delegate (Vector2I step) {
										if (visitedPaths.Add(step)) {
											SmoothToTarget(baseLocation, step, _heightMap[locIndex], heightJitterSource, delegate (Vector2I jitterStep) {
												return visitedPaths.Add(jitterStep);
											});

											return true;
										}

										return false;
									});
								} else {
									SmoothToTarget(baseLocation, location, currHeight, heightJitterSource, visitedPaths.Add);
								}
							}

							return false;
						});
						continue;
					}

					// A slope starts here: scan ahead for the end of a run going the same way.
					// Level steps are allowed until PathFlatAreaCheckDistance of them occur in a
					// row.
					var positiveStart = tileHeightDiff > 0;
					var positive = positiveStart;
					int unchangingHeights = 0;

					endI = startI;

					// For example, tile heights 3, 4, 5, 5, 4 starting at cell 1 scan to cell 3
					// (one level step), then stop at cell 4, where the direction reverses, so endI
					// is 4.
					while (positiveStart == positive) {
						var prevI = endI;

						if (++endI >= path.Count) {
							endI = path.Count - 1;
							break;
						}

						tileHeightDiff = HeightToTiles(_heightMap[To1DSafe(path[endI].Location)]) - HeightToTiles(_heightMap[To1DSafe(path[prevI].Location)]);

						if (tileHeightDiff == 0) {
							if (++unchangingHeights >= Constants.PathFlatAreaCheckDistance) {
								break;
							}
						} else {
							unchangingHeights = 0;
							positive = tileHeightDiff > 0;
						}
					}

					// The ramp starts at the cell before the first changed step, whose height is
					// prevHeight.
					var firstI = startI - 1;
					var steps = endI - firstI;

					if (steps == 0) {
						continue;
					}

					var endHeight = _heightMap[To1DSafe(path[endI].Location)];
					var heightTilesDiff = Math.Abs(HeightToTiles(endHeight) - HeightToTiles(prevHeight));

					// Stretches the ramp to at least one cell per tile of rise. For example, 3
					// cells against a 5 tile rise becomes 5 steps. This can index past endI, up
					// to the last path cell.
					if (steps < heightTilesDiff) {
						steps = Math.Min(heightTilesDiff, path.Count - 1 - firstI);
					}

					// Heights are interpolated linearly from prevHeight to endHeight. For example,
					// 4 steps from 0.2 to 0.4 write 0.2, 0.25, 0.3, 0.35 and 0.4. The delegate
					// captures currHeight and runs within the same iteration, so it uses this
					// cell's value.
					for (var i = 0; i <= steps; ++i) {
						currHeight = MathHelper.Lerp(prevHeight, endHeight, (float)i / steps);
						currCell = path[firstI + i];
						_heightMap[To1DSafe(currCell.Location)] = currHeight;

						WalkPathWidth(_pathWidth, currCell.Location, currCell.Direction, currCell.ClockwiseCorner, delegate (int roundingStep, Vector2I baseLocation, Vector2I location, Vector2I dir, Vector2I placementDir) {
							if (roundingStep > 0 && impassable.Contains(location)) {
								location -= placementDir * (roundingStep + 1);
							}

							var locIndex = To1DSafe(location);
							PathMask pathMask = _pathMap[locIndex];

							if (!IsClosedPerimeter(pathMask) && visitedPaths.Add(location)) {
								if (IsInnerPerimeter(pathMask)) {
									var perimStart = FindPerimeterStart(baseLocation, pathMask.ToPerimeterDirection());

									SmoothToTarget(perimStart, baseLocation, currHeight, heightJitterSource, delegate (Vector2I step) {
										if (visitedPaths.Add(step)) {
											SmoothToTarget(baseLocation, step, _heightMap[locIndex], heightJitterSource, delegate (Vector2I jitterStep) {
												return visitedPaths.Add(jitterStep);
											});

											return true;
										}

										return false;
									});
								} else {
									SmoothToTarget(baseLocation, location, currHeight, heightJitterSource, visitedPaths.Add);
								}
							}

							return false;
						});
					}

					// Scanning resumes after the ramp's end cell, because the for loop increments
					// startI.
					startI = endI;
				}
			}
		}

		/// <summary>
		/// Zero when both cells face the same way; otherwise it is the change in direction at a
		/// turn.
		/// </summary>
		static Vector2I GetCornerDirection(PathGenCell prev, PathGenCell curr) {
			return prev.Direction - curr.Direction;
		}

		/// <summary>
		/// Every turn is exactly one of clockwise or anticlockwise, decided by membership of the
		/// direction pair in AnticlockwiseCorners.
		/// </summary>
		static bool IsClockwiseCorner(PathGenCell prev, PathGenCell curr) {
			var cornerDir = prev.Direction - curr.Direction;

			return cornerDir != Vector2I.Zero && !AnticlockwiseCorners.Contains(new Pair<Vector2I, Vector2I>(prev.Direction, curr.Direction));
		}

		static bool IsAntiClockwiseCorner(PathGenCell prev, PathGenCell curr) {
			var cornerDir = prev.Direction - curr.Direction;

			return cornerDir != Vector2I.Zero && AnticlockwiseCorners.Contains(new Pair<Vector2I, Vector2I>(prev.Direction, curr.Direction));
		}

		/// <summary>
		/// Visits the cells a path cell covers. A straight cell walks one row of pathWidth cells
		/// from the base along the mapped placement direction. A corner cell moves the base back
		/// along the direction and walks pathWidth rows that start at 2 cells, then grow by one up
		/// to pathWidth. For example, width 3 gives rows of 2, 3 and 3 cells. A stepFunc result of
		/// true ends the whole walk, and postCornerFunc receives each row's base and the cell just
		/// past its end.
		/// </summary>
		void WalkPathWidth(int pathWidth, Vector2I baseLocation, Vector2I direction, bool isCorner, StepFunc stepFunc, PostCornerFunc postCornerFunc = null) {
			var dir = PathSearchDirections[direction];
			var outerWalkSteps = 1;
			var innerWalkSteps = pathWidth;

			if (isCorner) {
				// The corner base moves back by _pathWidth - 1 cells, so the rows end up centred
				// on the turn.
				var offsetCorner = -direction * (_pathWidth - 1);
				baseLocation += offsetCorner;
				outerWalkSteps += (pathWidth - 1);
				innerWalkSteps = 2;
			}

			for (var steps = 0; steps < outerWalkSteps; ++steps) {
				var innerBaseLocation = baseLocation;

				for (var innerSteps = 0; innerSteps < innerWalkSteps; ++innerSteps) {
					if (stepFunc(innerSteps, baseLocation, innerBaseLocation, direction, dir)) {
						return;
					}

					innerBaseLocation += dir;
				}

				if (postCornerFunc != null) {
					postCornerFunc(baseLocation, innerBaseLocation, direction, dir);
				}

				++innerWalkSteps;

				if (innerWalkSteps > pathWidth) {
					innerWalkSteps = pathWidth;
				}

				baseLocation += direction;
			}
		}

		/// <summary>
		/// Searches a square of half-width (int)(_tilesPerLightpost / 2), clamped to the map, for a
		/// real or proxy lightpost. A spacing of 5 gives a 5 by 5 window.
		/// </summary>
		bool IsLightpostNearby(Vector2I location) {
			var halfTiles = new Vector2I((int)(_tilesPerLightpost * 0.5));
			var min = (location - halfTiles).Clamp(Vector2I.Zero, Size - Vector2I.One);
			var max = (location + halfTiles).Clamp(Vector2I.Zero, Size - Vector2I.One);

			for (var y = min.Y; y <= max.Y; ++y) {
				for (var x = min.X; x <= max.X; ++x) {
					if (HasLightpost(_pathMap[To1D(x, y, Size.X)]) || HasProxyLightpost(_pathMap[To1D(x, y, Size.X)])) {
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// With no path marker, this returns false and location stays at int.MaxValue. Otherwise
		/// the marker is moved into map space and clamped to the map.
		/// </summary>
		bool TryGetPathLocation(StructureGen building, out Vector2I location) {
			location = new Vector2I(int.MaxValue);

			var locations = building.Template.Markers[StructureTemplate.Marker.Path];

			switch (locations.Count) {
				case 0:
					return false;
				case 1:
					location = ToVector2I(building.MapTransform.ApplyW1(locations.First())).Clamp(Vector2I.Zero, Size - Vector2I.One);
					break;
				default:
					var locArray = locations.ToArray();
					// Several markers take one draw from _random, which also shifts every later
					// random result.
					location = ToVector2I(building.MapTransform.ApplyW1(locArray[_random.Next(locArray.Length)])).Clamp(Vector2I.Zero, Size - Vector2I.One);
					break;
			}

			return true;
		}

		/// <summary>
		/// The Select is deferred, so the transform runs each time the locations are enumerated,
		/// and the results are not clamped to the map.
		/// </summary>
		static bool TryGetProxyLightpostLocations(StructureGen building, out IEnumerable<Vector2I> locations) {
			locations = null;
			var proxyLightMarkers = building.Template.Markers[StructureTemplate.Marker.Lightpost];

			if (proxyLightMarkers.Count <= 0) {
				return false;
			}

			locations = proxyLightMarkers.Select(x => ToVector2I(building.MapTransform.ApplyW1(x)));
			return true;
		}

		/// <summary>
		/// Flattens each village and structure footprint and sets its vertical range. It then
		/// places the spawn and rebuilds the structure placement maps, which read the final
		/// heights.
		/// </summary>
		void AdjustLocationHeights(List<StructureGen> structures, List<SpawnOverride> spawnOverrides) {
			for (var i = 0; i < _villageLocations.Length; ++i) {
				var region = _villageLocations[i];

				var buildingBounds = region.Max - region.Min;
				// Region coordinates are in world space; subtracting Offset gives the height map
				// index.
				var buildingIndex = new Vector2I(region.Min.X, region.Min.Z) - Offset;
				var centreIndex = buildingIndex + new Vector2I(buildingBounds.X / 2, buildingBounds.Z / 2);
				var centreHeight = _heightMap[To1DSafe(centreIndex.X, centreIndex.Y)];

				FlattenArea(centreHeight, buildingIndex.X, buildingIndex.Y, buildingBounds.X, buildingBounds.Z);

				var heightBounds = GetVillageHeightBounds(GetVillageSurfaceY(centreHeight), buildingBounds.Y);

				region.Min.Y = heightBounds.X;
				region.Max.Y = region.Min.Y + buildingBounds.Y;

				_villageLocations[i] = region;
			}

			for (var i = 0; i < _structureLocations.Length; ++i) {
				var region = _structureLocations[i];

				var buildingBounds = region.Max - region.Min;
				var buildingIndex = new Vector2I(region.Min.X, region.Min.Z) - Offset;
				// Structures are flattened to the height at their minimum corner, while villages
				// above use their centre height.
				var buildingHeight = _heightMap[To1DSafe(buildingIndex.X, buildingIndex.Y)];

				FlattenArea(buildingHeight, buildingIndex.X, buildingIndex.Y, buildingBounds.X, buildingBounds.Z);

				region.Min.Y = HeightToTiles(buildingHeight);
				region.Max.Y = region.Min.Y + buildingBounds.Y;

				_structureLocations[i] = region;
			}

			if (spawnOverrides.Count > 0) {
				// A single override takes no draw from _random.
				var spawnOverride = spawnOverrides.Count == 1 ? spawnOverrides[0] : spawnOverrides[_random.Next(spawnOverrides.Count)];
				var height = _heightMap[To1DSafe(spawnOverride.StructureIndex)];
				var lookAt = spawnOverride.MapTransform.ApplyW1(spawnOverride.LookAtMarker);
				var spawn = spawnOverride.MapTransform.ApplyW1(spawnOverride.SpawnMarker);
				// Marker positions are local to the structure, so the map offset and the
				// structure's tile height are added.
				var offset = new Vector3I(Offset.X, HeightToTiles(height), Offset.Y);

				lookAt += offset;
				spawn += offset;

				_defaultSpawn = new Vector3D(spawn.X, spawn.Y + Constants.DefaultSpawnOffset, spawn.Z);
				_defaultHeading = Heading.FromVector((lookAt - spawn).ToVector3D());
				_defaultSpawnIndex = new Vector2I(spawn.X, spawn.Z).Clamp(Vector2I.Zero, Size - Vector2I.One);
			} else {
				var x = _defaultSpawnIndex.X + Offset.X;
				// Rounding the height up in tiles keeps the spawn from starting below the surface
				// before DefaultSpawnOffset is added.
				var y = Math.Ceiling(_heightMap[To1D(_defaultSpawnIndex.X, _defaultSpawnIndex.Y, Size.X)] * MaxHeight) + Constants.DefaultSpawnOffset;
				var z = _defaultSpawnIndex.Y + Offset.Y;

				_defaultSpawn = new Vector3D(x, y, z);
			}

			// Five empty maps are created, and CreateStructurePlacementMaps then fills them from
			// the adjusted structures.
			_structureMaps = new ChunkKeyMap<List<StructurePlacement>>[5];

			for (var i = 0; i < _structureMaps.Length; ++i) {
				_structureMaps[i] = new ChunkKeyMap<List<StructurePlacement>>();
			}

			CreateStructurePlacementMaps(structures);
		}
	}
}
