/*
 * Builds each 8x8x8 chunk of the test biome from per-column map data in the world gen
 * configuration: height, biome, surface flags and path flags. Base terrain writes rock, sand,
 * dirt, snow, water and air by height, and the later stages read tiles back through the facade to
 * find surfaces. Grassify only turns dirt into grass, so it has work only after base terrain has
 * written dirt. Tiles, configurations and structure pools are looked up once in the constructor
 * and shared by every chunk. Structure and village regions from the configuration limit or reshape
 * what each stage adds.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Simplex;
using Dornenor.Behavior;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;
using Dornenor.WorldGen.Terrains;

namespace Dornenor.WorldGen.Biomes
{
	internal sealed class TestBiome : Biome
	{
		/// <summary>
		/// GenerateTrees skips an attempt when this is below a 0..1 draw; at 1.0 only a draw above
		/// 1 skips, but the draw is still taken and advances the random.
		/// </summary>
		private const float TreeAttemptChance = 1.0f;

		/// <summary>
		/// Tree pool for Normal columns, looked up under the Dummy code; forest, meadow and beach
		/// columns each use their own pool below.
		/// </summary>
		private readonly StructurePool _normalTreePool;

		private readonly StructurePool _forestTreePool;

		private readonly StructurePool _meadowTreePool;

		private readonly StructurePool _beachTreePool;

		/// <summary>
		/// General boulders are rolled in forest, meadow and normal columns; mountain boulders are
		/// rolled only in mountain columns.
		/// </summary>
		private readonly StructurePool _generalBoulderPool;

		private readonly StructurePool _mountainBoulderPool;

		/// <summary>
		/// Its Mapping is the id every stage compares reads against to test a cell for air.
		/// </summary>
		private readonly TileConfiguration _airConfig;

		private readonly Tile _air;

		private readonly Tile _sand;

		private readonly TileConfiguration _dirtConfig;

		private readonly Tile _dirt;

		/// <summary>
		/// Rock1 is the deep fill; rock2 to rock4 form the one-tile bands that WriteRock lays just
		/// under the surface tile.
		/// </summary>
		private readonly Tile _rock1;

		private readonly Tile _rock2;

		private readonly Tile _rock3;

		private readonly Tile _rock4;

		private readonly Tile _rock5;

		private readonly Tile _snowRock1;

		/// <summary>
		/// Water tiles are made per column with a variant, so only the configuration is kept.
		/// </summary>
		private readonly TileConfiguration _waterConfig;

		/// <summary>
		/// Layer 1 is the default grass; layer 2 replaces it where SurfaceAlt carries the Grass
		/// flag. The forest and meadow pairs work the same way.
		/// </summary>
		private readonly TileConfiguration _grass1Config;

		private readonly TileConfiguration _grass2Config;


		/// <summary>
		/// Placed by GeneratePaths wherever the column's path mask has HasLightpost.
		/// </summary>
		private readonly StructureTemplate _lightpostTemplate;

		private readonly TileConfiguration _pathConfig;


		private readonly TileConfiguration _forestGrass1Config;

		private readonly TileConfiguration _forestGrass2Config;

		/// <summary>
		/// Picked by PlaceDaisies for forest columns.
		/// </summary>
		private readonly WeightedPool<TileConfigAlt> _forestFlowers;

		private readonly TileConfiguration _meadowGrass1Config;

		private readonly TileConfiguration _meadowGrass2Config;

		/// <summary>
		/// Picked by PlaceDaisies for meadow columns.
		/// </summary>
		private readonly WeightedPool<TileConfigAlt> _meadowFlowers;

		/// <summary>
		/// One slot per tile in an 8x8x8 chunk, so 512 indices. PlaceGatherables shuffles a copy
		/// of this array, so its order stays the same across calls.
		/// </summary>
		private readonly int[] _chunkLocationIndices = new int[(8 * 8) * 8];

		/// <summary>
		/// Resolves every tile and pool by its code once, so the generation stages do no lookups
		/// per tile except the sky configuration in PlaceDaisies.
		/// </summary>
		public TestBiome()
		{
			_normalTreePool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.Dummy");
			_forestTreePool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.Forest");
			_meadowTreePool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.Meadow");
			_beachTreePool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.Beach");
			_generalBoulderPool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.GeneralBoulders");
			_mountainBoulderPool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.MountainBoulders");
			_airConfig = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode);
			_air = _airConfig.MakeTile();
			_sand = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.sand.Sand.beach").MakeTile();
			_dirtConfig = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt");
			_dirt = _dirtConfig.MakeTile();
			_rock1 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.1").MakeTile();
			_rock2 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.2").MakeTile();
			_rock3 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.3").MakeTile();
			_rock4 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.4").MakeTile();
			_rock5 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.5").MakeTile();
			_snowRock1 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.snow.1").MakeTile();
			_waterConfig = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.ocean.OceanTile");
			_grass1Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.GrassLayer.1");
			_grass2Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.GrassLayer.2");

			_lightpostTemplate = ServerContext.StructureDatabase.GetTemplate("dornenor.structure.village.StreetLamp");
			_pathConfig = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.newVillage.CobbleStonePath");


			// ReSharper disable StringLiteralTypo
			_forestGrass1Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.ForestGrassLayer.1");
			_forestGrass2Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.ForestGrassLayer.2");
			// Relative weights: six flowers at 1 each, two logs at 0.1 each and the box at 0.005,
			// a total of 6.205. The box is therefore far rarer than any flower. Every entry uses
			// alt 0.
			_forestFlowers = new WeightedPool<TileConfigAlt>(new KeyValuePair<TileConfigAlt, float>[] {
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Dandelion.big"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Dandelion.small"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Lavender.big"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Lavender.small"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Bluebell"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.plant.flower.Madia"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.ForestLog"), 0U), 0.1f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.ForestLogHalf"), 0U), 0.1f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.ForestBox"), 0U), 0.005f)
			});

			_meadowGrass1Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.MeadowGrassLayer.1");
			_meadowGrass2Config = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.MeadowGrassLayer.2");
			// Four long meadow grass entries with equal weights.
			_meadowFlowers = new WeightedPool<TileConfigAlt>(new KeyValuePair<TileConfigAlt, float>[] {
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.LongMeadowGrass.1"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.LongMeadowGrass.2"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.LongMeadowGrass.3"), 0U), 1.0f),
				new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(GameContext.TileDatabase.GetTileConfiguration("dornenor.tileObject.biomeDebris.LongMeadowGrass.4"), 0U), 1.0f)
			});
			// ReSharper restore StringLiteralTypo

			for (var a = 0; a < _chunkLocationIndices.Length; a++)
			{
				// Identity order 0..511; PlaceGatherables turns each shuffled index into a world
				// position with ToWorldCoordinate.
				_chunkLocationIndices[a] = a;
			}
		}

		protected override void PreGeneration(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			// Every later stage dereferences the configuration without its own null check, so the
			// check is done here.
			if (configuration == null)
			{
				throw new Exception("World gen configuration is null. World may have been corrupted");
			}
		}

		/// <summary>
		/// Fills every cell of the chunk from the column height. Example: height 10, neither snow
		/// nor border and the column has a biome. Cells y&lt;5 become rock1, y=5 rock2, y=6 rock3,
		/// y=7 rock4, y=8..10 dirt and y&gt;10 air.
		/// </summary>
		protected override void GenerateBaseTerrain(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			for (int z = key.Z; z < (key.Z + 8); z++)
			{
				for (int x = key.X; x < (key.X + 8); x++)
				{
					// Columns with no map data count as border. config is then the default, so
					// hasBiome is false and the height is unused.
					bool isBorderColumn = !configuration.TryGetMapData(x, z, out var config);
					bool hasBiome = config.Biome != default(WorldGenConfiguration.BiomeType);
					short tilesHigh = config.Height;

					// Reset per column, so each water column draws its variant once and reuses it
					// for every water cell in this chunk.
					bool isWaterColumn = false;
					uint waterHigh = 0U;

					int y = key.Y;
					while (y < (key.Y + 8))
					{
						if (isBorderColumn)
						{
							// A border column has no ground: water at y<=0 and air above.
							if (!isWaterColumn)
							{
								isWaterColumn = true;
								waterHigh = GenerateVariant(_waterConfig, z, x, random.NextFloat(0.0f, 1.0f));
							}

							facade.Write(x, y, z, y <= 0 ? _waterConfig.MakeTile(waterHigh).ChunkTile : _air.ChunkTile);
						}
						else if (y > 0 && y > tilesHigh)
						{
							// Tested before the submerged case, so a column below sea level still
							// gets air above y=0, not water.
							facade.Write(x, y, z, _air.ChunkTile);
						}
						else if (tilesHigh <= 0)
						{
							// Submerged column. Example height -3: y=-2..0 becomes water, y<=-3
							// becomes sand-topped rock, and y>0 was already made air above.
							if (!isWaterColumn)
							{
								isWaterColumn = true;
								waterHigh = GenerateVariant(_waterConfig, z, x, random.NextFloat(0.0f, 1.0f));
							}

							if (y > tilesHigh)
							{
								facade.Write(x, y, z, _waterConfig.MakeTile(waterHigh).ChunkTile);
							}
							else if (y <= tilesHigh)
							{
								// The sand band uses topHeight 1, so the top two rock-free cells,
								// height-1 and height, are sand.
								WriteRock(facade, x, y, z, tilesHigh, 1, _sand);
							}
						}
						else if (tilesHigh <= 3)
						{
							// Shore heights 1..3 get the same sand top with no water. Example
							// height 2: y=1..2 sand, y=0 rock4, y=-1 rock3, y=-2 rock2, below that
							// rock1.
							WriteRock(facade, x, y, z, tilesHigh, 1, _sand);
						}
						else
						{
							// Above the configured maximum, only the top cell is snow rock
							// (topHeight 0), and the rock bands sit directly under it.
							if (tilesHigh > configuration.MaxHeight)
							{
								WriteRock(facade, x, y, z, tilesHigh, 0, _snowRock1);
							}
							else
							{
								// Everything more than five below the surface is rock1 without
								// calling WriteRock; the top six cells go through the banded path.
								if (y < (tilesHigh - 5))
								{
									facade.Write(x, y, z, _rock1.ChunkTile);
								}
								else
								{
									// Dirt surface when the column has a biome or the Dirt surface
									// flag; otherwise bare rock5 with no dirt.
									if (hasBiome || WorldGenConfiguration.SurfaceAltTypeHelper.HasFlag(config.SurfaceAlt, WorldGenConfiguration.SurfaceAltType.Dirt))
									{
										// topHeight 2 gives three dirt cells, height-2 to height,
										// which Grassify can later turn into grass on the top one.
										WriteRock(facade, x, y, z, tilesHigh, 2, _dirt);
									}
									else
									{
										WriteRock(facade, x, y, z, tilesHigh, 0, _rock5);
									}
								}
							}
						}
						y++;
					}
				}
			}
		}

		/// <summary>
		/// Picks a tile by depth below tilesHigh: rock1 deepest, then rock2, rock3 and rock4 one
		/// cell each, then surfaceTile for the top topHeight+1 cells. Example tilesHigh 10,
		/// topHeight 2: y&lt;5 rock1, 5 rock2, 6 rock3, 7 rock4, 8..10 surface. Callers only pass y
		/// values at or below the surface, since higher ones were already made air.
		/// </summary>
		private void WriteRock(ChunkFacade facade, int x, int y, int z, int tilesHigh, int topHeight, Tile surfaceTile)
		{
			if (y < (tilesHigh - (topHeight + 3)))
			{
				facade.Write(x, y, z, _rock1.ChunkTile);
			}
			else if (y < (tilesHigh - (topHeight + 2)))
			{
				facade.Write(x, y, z, _rock2.ChunkTile);
			}
			else if (y < (tilesHigh - (topHeight + 1)))
			{
				facade.Write(x, y, z, _rock3.ChunkTile);
			}
			else if (y < (tilesHigh - topHeight))
			{
				facade.Write(x, y, z, _rock4.ChunkTile);
			}
			else
			{
				facade.Write(x, y, z, surfaceTile.ChunkTile);
			}
		}

		/// <summary>
		/// Turns exposed dirt into biome grass outside structures. Inside structure regions it only
		/// re-rolls existing grass, or grasses dirt where the region allows extra generation.
		/// </summary>
		protected override void Grassify(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			for (var adjZ = key.Z; adjZ < (key.Z + 8); adjZ++)
			{
				for (var adjX = key.X; adjX < (key.X + 8); adjX++)
				{
					// Border columns have no ground to grass.
					if (!configuration.TryGetMapData(adjX, adjZ, out var mapData))
					{
						continue;
					}
					var worldPosition = new Vector3I(adjX, 0, adjZ);

					var biomeType = mapData.Biome;
					var isForest = biomeType == WorldGenConfiguration.BiomeType.Forest;
					var isMeadow = biomeType == WorldGenConfiguration.BiomeType.Meadow;

					for (var adjY = key.Y; adjY < (key.Y + 8); adjY++)
					{
						var theseBits = facade.Read(adjX, adjY, adjZ).TileId;
						if (theseBits == _airConfig.Mapping) continue;

						worldPosition.Y = adjY;
						var isStructure = configuration.TryGetStructureRegion(worldPosition, mapData, out var region);
						// At the top layer this reads y+1 from the chunk above.
						var tileAboveIsAir = facade.Read(adjX, adjY + 1, adjZ).TileId == _airConfig.Mapping;
						// A solid cell is treated only if air is above it, or if a structure
						// region there allows extra generation.
						if (!(tileAboveIsAir || (isStructure && region.AllowExtraGeneration)))
						{
							continue;
						}
						if (!isStructure)
						{
							// No structure here

							if (theseBits != _dirtConfig.Mapping)
							{
								continue;
							}

							TileConfiguration configFlipped;
							TileConfiguration config;
							if (isForest)
							{
								configFlipped = _forestGrass2Config;
								config = _forestGrass1Config;
							}
							else if (isMeadow)
							{
								configFlipped = _meadowGrass2Config;
								config = _meadowGrass1Config;
							}
							else
							{
								configFlipped = _grass2Config;
								config = _grass1Config;
							}

							// The Grass surface flag swaps in the layer 2 configuration of the
							// same biome.
							config = WorldGenConfiguration.SurfaceAltTypeHelper.HasFlag(mapData.SurfaceAlt, WorldGenConfiguration.SurfaceAltType.Grass) ? configFlipped : config;

							var variant = GenerateVariant(config, adjZ, adjX, random.NextFloat(0.0f, 1.0f));
							facade.Write(adjX, adjY, adjZ, config.MakeTile(variant).ChunkTile);
						}
						else
						{
							// Structure region

							var grass1Alt = isForest ? _forestGrass1Config : isMeadow ? _meadowGrass1Config : _grass1Config;
							var grass2Alt = isForest ? _forestGrass2Config : isMeadow ? _meadowGrass2Config : _grass2Config;
							TileConfiguration transform;
							// Inside a structure, grass of this biome's own layers gets a fresh
							// variant. Dirt becomes grass only if the region allows extra
							// generation. Any other tile is kept as the structure wrote it.
							if (theseBits == grass1Alt.Mapping)
							{
								transform = grass1Alt;
							}
							else if (theseBits == grass2Alt.Mapping)
							{
								transform = grass2Alt;
							}
							else if ((theseBits == _dirtConfig.Mapping) && region.AllowExtraGeneration)
							{
								transform = WorldGenConfiguration.SurfaceAltTypeHelper.HasFlag(mapData.SurfaceAlt, WorldGenConfiguration.SurfaceAltType.Grass) ? grass2Alt : grass1Alt;
							}
							else
							{
								continue; // Structure overrides
							}

							// The variant comes from the base class helper, fed the z and x
							// position and one draw from the chunk random.
							var variant = GenerateVariant(transform, adjZ, adjX, random.NextFloat(0.0f, 1.0f));
							facade.Write(adjX, adjY, adjZ, transform.MakeTile(variant).ChunkTile);
						}
					}
				}
			}
		}

		/// <summary>
		/// Places flowers or debris in air cells that sit on flower-growing ground, in noise
		/// patches and thinned by the configured flower amount.
		/// </summary>
		protected override void PlaceDaisies(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			var structureIntersection = configuration.IntersectsOccupiedRegion(key, WorldGenConfiguration.IntersectPlane.Both);
			// Returns when the whole chunk lies inside an occupied region; a partial overlap is
			// then checked per cell.
			if (structureIntersection == WorldGenConfiguration.IntersectType.Inside)
			{
				return;
			}

			var villageIntersection = configuration.IntersectsVillageRegion(key, WorldGenConfiguration.IntersectPlane.Both);

			var occupiedIntersection = structureIntersection == WorldGenConfiguration.IntersectType.Intersect;
			var villageIntersect = villageIntersection == WorldGenConfiguration.IntersectType.Intersect;

			var tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode);
			// Prefetches this chunk and the one below it, because the bottom layer reads the cell
			// under it at key.Y-1.
			facade.PrefetchChunk(new ChunkKey(key.Vector3I()));
			facade.PrefetchChunk(new ChunkKey(key.Vector3I() + new Vector3I(0, -8, 0)));

			var map = GameContext.TileMapping;
			for (var adjZ = key.Z; adjZ < (key.Z + 8); adjZ++)
			{
				for (var adjX = key.X; adjX < (key.X + 8); adjX++)
				{
					if (!configuration.TryGetMapData(adjX, adjZ, out var mapData))
					{
						continue;
					}

					var worldPosition = new Vector3I(adjX, 0, adjZ);

					var biomeType = mapData.Biome;
					var isForest = biomeType == WorldGenConfiguration.BiomeType.Forest;
					var isMeadow = biomeType == WorldGenConfiguration.BiomeType.Meadow;

					var biomeStipple = mapData.BiomeStipple;

					for (var adjY = key.Y; adjY < (key.Y + 8); adjY++)
					{
						worldPosition.Y = adjY;
						var forest = isForest;
						var meadow = isMeadow;
						// In a structure region a cell is skipped unless the region allows extra
						// generation or the column is stippled. Forest and meadow pools then apply
						// only on stippled columns; other columns fall back to the shared flower
						// options.
						if (occupiedIntersection && configuration.TryGetStructureRegion(worldPosition, mapData, out var region))
						{
							if (!(region.AllowExtraGeneration || biomeStipple))
							{
								continue;
							}
							forest &= biomeStipple;
							meadow &= biomeStipple;
						}

						if (villageIntersect)
						{
							if (configuration.TryGetVillageRegion(worldPosition, mapData, out region))
							{
								if (!(region.AllowExtraGeneration || biomeStipple))
								{
									continue;
								}
								// Village regions only limit the biome pools when they disallow
								// biome generation.
								if (!region.AllowBiomeGeneration)
								{
									forest &= biomeStipple;
									meadow &= biomeStipple;
								}
							}
						}

						// The cell must still be air: the low 16 bits of its data must equal the
						// sky mapping.
						if ((facade.Read(adjX, adjY, adjZ).Data & 0xFFFF) != tileConfiguration.Mapping)
						{
							continue;
						}

						// The tile below, looked up through the tile mapping by the same low 16
						// bits, must allow flowers.
						if (!map[facade.Read(adjX, adjY - 1, adjZ).Data & 0xFFFF].V.CanGrowFlowers)
						{
							continue;
						}

						// Noise sampled at a tenth of the x and z coordinates makes flowers appear
						// in patches, only where the noise is positive.
						if (!(noiseSource.Generate(adjX * 0.1f, adjZ * 0.1f) > 0.0f))
						{
							continue;
						}

						// FlowerAmount is compared against a 0..1 draw, so for example 0.3 keeps
						// cells whose draw is below 0.3.
						if (random.NextFloat(0.0f, 1.0f) >= configuration.FlowerAmount)
						{
							continue;
						}

						// Order of choice: forest pool, meadow pool, then the terrain generator's
						// shared flower options for every other column.
						var tileAlt = forest ? _forestFlowers.Pick(random) : meadow ? _meadowFlowers.Pick(random) : TerrainGenerator.FlowerOptions.Pick(random);
						var variant = (uint)random.Next(0xFFFF);
						// A random variant gets the picked alt set in it and is then masked by the
						// configuration for placement.
						variant = tileAlt.Config.MaskPlacementVariant(tileAlt.Config.UpdateVariantWithNewAlt(variant, tileAlt.Alt));
						facade.Write(adjX, adjY, adjZ, tileAlt.Config.MakeTile(variant).ChunkTile);
					}
				}
			}
		}

		/// <summary>
		/// Writes every structure placement the configuration assigns to this chunk, or nothing
		/// when there are none.
		/// </summary>
		protected override void GenerateBuildings(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			if (!configuration.TryGetStructurePlacements(key, out var coords))
			{
				return;
			}

			foreach (var placement in coords)
			{
				// Placements marked TryPlace go through TryPlaceChunk with a null last argument;
				// the rest are stamped with the day view.
				if (placement.TryPlace)
				{
					placement.Template.TryPlaceChunk(this, key, placement.Location, placement.Rotation, facade, random, null);
				}
				else
				{
					placement.Template.StampChunk(this, key, placement.Location, placement.Rotation, facade, random, dayView);
				}
			}
		}

		/// <summary>
		/// Writes path tiles, lightposts and waypoints on the surface cell of columns whose path
		/// mask asks for them.
		/// </summary>
		protected override void GeneratePaths(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			// Skips chunks lying wholly below y=0. For example key.Y=-8 covers y=-8..-1, and -8+8
			// is 0.
			if ((key.Y + 8) <= 0)
			{
				return;
			}

			for (var adjZ = key.Z; adjZ < (key.Z + 8); adjZ++)
			{
				for (var adjX = key.X; adjX < (key.X + 8); adjX++)
				{
					if (!configuration.TryGetMapData(adjX, adjZ, out var mapData))
					{
						continue;
					}

					var tilesHigh = mapData.Height;
					// Only columns whose surface height falls inside this chunk are handled, so
					// each column is handled by one chunk only.
					if (!key.Contains(adjX, tilesHigh, adjZ))
					{
						continue;
					}

					var pathType = mapData.Path;

					// The lightpost is tried at the surface even when the column is not flagged as
					// a path.
					if (WorldGenConfiguration.PathMaskHelper.HasFlag(pathType, WorldGenConfiguration.PathMask.HasLightpost))
					{
						_lightpostTemplate.TryPlace(this, key, adjX, tilesHigh, adjZ, 0U, facade, random, null, false);
					}

					if (!WorldGenConfiguration.PathMaskHelper.HasFlag(pathType, WorldGenConfiguration.PathMask.IsPath))
					{
						continue;
					}

					if (WorldGenConfiguration.PathMaskHelper.HasFlag(pathType, WorldGenConfiguration.PathMask.HasWaypoint))
					{
						// The waypoint is registered one cell above the path tile, where walkers
						// stand.
						ServerContext.VillageDirector.Village.WaypointManager.PathFinder.RequestRegisterWaypoint(WaypointDatabase.Pathing, new Vector3I(adjX, tilesHigh + 1, adjZ));
					}

					var variant = GenerateVariant(_pathConfig, adjZ, adjX, random.NextFloat(0.0f, 1.0f));
					// The path tile replaces the surface tile itself, not the air above it.
					facade.Write(adjX, tilesHigh, adjZ, _pathConfig.MakeTile(variant).ChunkTile);
				}
			}
		}

		/// <summary>
		/// Tries one tree or boulder at each cell of the chunk, chosen by the column biome and
		/// limited by structure and village regions.
		/// </summary>
		protected override void GenerateTrees(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			// bottomOffset 2 requires the sampled surface to be at least two cells above the chunk
			// bottom.
			if (!ChunkIntersectsHeightmap(key, configuration, 2))
			{
				return; //No point generating trees below ground
			}

			// Whole chunks inside an occupied or village region are skipped; partial overlaps are
			// checked per cell.
			var structureIntersection = configuration.IntersectsOccupiedRegion(key, WorldGenConfiguration.IntersectPlane.Both);
			if (structureIntersection == WorldGenConfiguration.IntersectType.Inside)
			{
				return;
			}

			var villageIntersection = configuration.IntersectsVillageRegion(key, WorldGenConfiguration.IntersectPlane.Both);
			if (villageIntersection == WorldGenConfiguration.IntersectType.Inside)
			{
				return;
			}

			var occupiedIntersection = structureIntersection == WorldGenConfiguration.IntersectType.Intersect;
			var villageIntersect = villageIntersection == WorldGenConfiguration.IntersectType.Intersect;

			for (var adjZ = key.Z; adjZ < (key.Z + 8); adjZ++)
			{
				for (var adjX = key.X; adjX < (key.X + 8); adjX++)
				{
					if (!configuration.TryGetMapData(adjX, adjZ, out var mapData))
					{
						continue;
					}

					var biomeType = mapData.Biome;
					var isNormal = biomeType == WorldGenConfiguration.BiomeType.Normal;
					var isForest = biomeType == WorldGenConfiguration.BiomeType.Forest;
					var isMeadow = biomeType == WorldGenConfiguration.BiomeType.Meadow;
					var isMountain = biomeType == WorldGenConfiguration.BiomeType.Mountain;
					var isBeach = biomeType == WorldGenConfiguration.BiomeType.Beach;

					var biomeStipple = mapData.BiomeStipple;

					for (var adjY = key.Y; adjY < (key.Y + 8); adjY++)
					{
						var worldPosition = new Vector3I(adjX, adjY, adjZ);

						var forest = isForest;
						var meadow = isMeadow;
						var normal = isNormal;
						var beach = isBeach;
						var spawnGeneral = true;
						var spawnThematic = true;
						// Any cell inside a structure region gets nothing.
						if (occupiedIntersection && configuration.TryGetStructureRegion(worldPosition, mapData, out var region))
						{
							continue;
						}

						if (villageIntersect)
						{
							// In a chunk that touches a village, boulders are off for every cell,
							// even cells outside the village region itself.
							spawnThematic = false;
							spawnGeneral = false;
							if (configuration.TryGetVillageRegion(worldPosition, mapData, out region))
							{
								if (!(region.AllowExtraGeneration || biomeStipple))
								{
									continue;
								}

								// Biome trees are limited to stippled columns only where the
								// village region disallows biome generation; normal columns are
								// not limited.
								if (!region.AllowBiomeGeneration)
								{
									forest &= biomeStipple;
									meadow &= biomeStipple;
									beach &= biomeStipple;
								}
							}
						}

						if (TreeAttemptChance < random.NextFloat(0.0f, 1.0f))
						{
							continue;
						}

						StructureTemplate structure = null;
						if (forest)
						{
							// About 15% of attempts roll a boulder first, if the 0..1 draw is
							// uniform. An empty boulder pick falls through to the biome tree pool.
							if (spawnGeneral && (random.NextFloat(0.0f, 1.0f) >= 0.85f))
							{
								structure = FromMaybe(_generalBoulderPool.Pick(random));
							}

							if (structure == null)
							{
								structure = FromMaybe(_forestTreePool.Pick(random));
							}
						}
						else if (meadow)
						{
							if (spawnGeneral && (random.NextFloat(0.0f, 1.0f) >= 0.85f))
							{
								structure = FromMaybe(_generalBoulderPool.Pick(random));
							}

							if (structure == null)
							{
								structure = FromMaybe(_meadowTreePool.Pick(random));
							}
						}
						else if (normal)
						{
							if (spawnGeneral && (random.NextFloat(0.0f, 1.0f) >= 0.85f))
							{
								structure = FromMaybe(_generalBoulderPool.Pick(random));
							}

							if (structure == null)
							{
								structure = FromMaybe(_normalTreePool.Pick(random));
							}
						}
						else if (beach)
						{
							// Beach columns never roll boulders.
							structure = FromMaybe(_beachTreePool.Pick(random));
						}
						else if (spawnThematic)
						{
							if (isMountain)
							{
								// Mountain columns get only boulders, on the same 0.85 threshold,
								// and no trees.
								spawnThematic = random.NextFloat(0.0f, 1.0f) >= 0.85f;
								if (spawnThematic)
								{
									structure = FromMaybe(_mountainBoulderPool.Pick(random));
								}
							}
						}
						else
						{
							// Columns of other biome types, or any column left without a tree in a
							// village chunk, get nothing.
							continue;
						}

						if (structure != null)
						{
							// No ground or air check is made here; each candidate position is
							// handed to TryPlace together with the configuration.
							structure.TryPlace(this, worldPosition.X, worldPosition.Y, worldPosition.Z, facade, random, configuration);
						}
					}
				}
			}
		}

		/// <summary>
		/// Turns an empty pool pick into null, so the callers above can test for "no structure"
		/// with a single null check.
		/// </summary>
		private static StructureTemplate FromMaybe(Maybe<StructureTemplate> maybe)
		{
			return maybe.HasValue ? maybe.Value : null;
		}

		/// <summary>
		/// Places at most one catchable and one harvestable gatherable per chunk, at random air
		/// cells next to a solid face.
		/// </summary>
		protected override void PlaceGatherables(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView)
		{
			var harvestables = GameContext.PlantDatabase.GetHarvestableGatherables();
			var catchables = GameContext.ItemDatabase.GetCatchableGatherables();
			if ((harvestables.Count == 0) && (catchables.Count == 0))
			{
				return;
			}

			// topOffset 32 admits chunks whose bottom is up to 32 cells above a sampled surface
			// height.
			if (!ChunkIntersectsHeightmap(key, configuration, bottomOffset: 0, topOffset: 32))
			{
				return;
			}

			var structureIntersection = configuration.IntersectsOccupiedRegion(key, WorldGenConfiguration.IntersectPlane.Both);
			var villageIntersection = configuration.IntersectsVillageRegion(key, WorldGenConfiguration.IntersectPlane.Both);

			// Unlike trees, a chunk wholly inside a region is not skipped; each cell's region
			// decides through AllowGatherableGeneration.
			var occupiedIntersection = structureIntersection != WorldGenConfiguration.IntersectType.None;
			var villageIntersect = villageIntersection != WorldGenConfiguration.IntersectType.None;

			// A flag that starts true counts that kind as already done, so no such gatherable is
			// tried; if both start true the method returns.
			var catchablePlaced = random.NextDouble() <= 0.5d;
			var harvestablePlaced = random.NextDouble() <= 0.0d;
			if (catchablePlaced & harvestablePlaced)
			{
				return;
			}

			// Cloned so that the shuffle leaves the shared identity array untouched for the next
			// chunk.
			var locationIndices = (int[])_chunkLocationIndices.Clone();
			locationIndices.Shuffle(random);

			for (var i = 0; i < locationIndices.Length; i++)
			{
				var loc = key.ToWorldCoordinate(locationIndices[i]);
				// Only air cells qualify, and only those with at least one non-air neighbour among
				// their six faces.
				if (facade.Read(loc.X, loc.Y, loc.Z).TileId != _airConfig.Mapping)
				{
					continue;
				}

				if ((facade.Read(loc.X, loc.Y - 1, loc.Z).TileId == _airConfig.Mapping)
					&& (facade.Read(loc.X, loc.Y + 1, loc.Z).TileId == _airConfig.Mapping)
					&& (facade.Read(loc.X - 1, loc.Y, loc.Z).TileId == _airConfig.Mapping)
					&& (facade.Read(loc.X + 1, loc.Y, loc.Z).TileId == _airConfig.Mapping)
					&& (facade.Read(loc.X, loc.Y, loc.Z - 1).TileId == _airConfig.Mapping)
					&& (facade.Read(loc.X, loc.Y, loc.Z + 1).TileId == _airConfig.Mapping))
				{
					continue;
				}

				if (!configuration.TryGetMapData(loc.X, loc.Z, out var mapData))
				{
					continue;
				}

				WorldGenConfiguration.OccupiedRegion region;
				var isStructure = false;
				if (occupiedIntersection)
				{
					// Cells in structure or village regions that disallow gatherables are skipped;
					// the region results also tell the placer whether the cell is structural or
					// thematic.
					isStructure = configuration.TryGetStructureRegion(loc, mapData, out region);
					if (isStructure && !region.AllowGatherableGeneration)
					{
						continue;
					}
				}
				var isThematic = false;
				if (villageIntersect)
				{
					isThematic = configuration.TryGetVillageRegion(loc, mapData, out region);
					if (isThematic && !region.AllowGatherableGeneration)
					{
						continue;
					}
				}

				if (!catchablePlaced && (catchables.Count > 0) && TerrainGenerator.PlaceCatchable(facade, random, loc, isThematic, isStructure, dayView, mapData.Biome))
				{
					catchablePlaced = true;
				}

				if (!harvestablePlaced && (harvestables.Count > 0) && TerrainGenerator.PlaceHarvestable(facade, random, loc, isThematic, isStructure, dayView, mapData.Biome))
				{
					harvestablePlaced = true;
				}

				// Stops at the first cell where both kinds are done; otherwise every one of the
				// 512 cells is tried.
				if (catchablePlaced & harvestablePlaced)
				{
					break;
				}
			}

			if (catchablePlaced | harvestablePlaced)
			{
				// The chunk is added under "gatheringChunks" whenever either flag ended true.
				ServerContext.ChunkActivityDatabase.Add("gatheringChunks", key);
			}
		}

		/// <summary>
		/// Samples the surface height at columns (X,Z), (X+8,Z), (X,Z+8) and (X+8,Z+8) and returns
		/// true if any passes. Example with bottomOffset 2: key.Y=16 and height 20 pass (16&lt;=18,
		/// 24&gt;=20), but height 17 fails (16&lt;=15 is false).
		/// </summary>
		private static bool ChunkIntersectsHeightmap(ChunkKey key, WorldGenConfiguration configuration, int bottomOffset = 0, int topOffset = 0)
		{
			// Chunks lying wholly below y=0 never count, whatever the heights.
			if ((key.Y + 8) <= 0)
			{
				return false;
			}

			if (configuration.TryGetMapData(key.X, key.Z, out var mapData))
			{
				var height = mapData.Height;
				if (((key.Y - topOffset) <= (height - bottomOffset)) && ((key.Y + 8) >= height))
				{
					return true;
				}
			}

			if (configuration.TryGetMapData(key.X + 8, key.Z, out mapData))
			{
				var height = mapData.Height;
				if (((key.Y - topOffset) <= (height - bottomOffset)) && ((key.Y + 8) >= height))
				{
					return true;
				}
			}

			if (configuration.TryGetMapData(key.X, key.Z + 8, out mapData))
			{
				var height = mapData.Height;
				if (((key.Y - topOffset) <= (height - bottomOffset)) && ((key.Y + 8) >= height))
				{
					return true;
				}
			}

			if (configuration.TryGetMapData(key.X + 8, key.Z + 8, out mapData))
			{
				var height = mapData.Height;
				if (((key.Y - topOffset) <= (height - bottomOffset)) && ((key.Y + 8) >= height))
				{
					return true;
				}
			}

			return false;
		}
	}
}
