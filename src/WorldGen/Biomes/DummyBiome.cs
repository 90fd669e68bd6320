/*
 * Generates chunks for one biome: layered dirt-and-rock terrain with grass on top near two fixed
 * heights, plus daisies, trees and a one-time starting farm near the default spawn. DummyBiome
 * overrides per-chunk stages of Biome. PreGeneration sets _generateTopLayer, and the terrain and
 * grass stages read it to choose between their own code and the base versions. Farm state is
 * loaded from the tile blob database in the constructor and written back after stamping.
 * ShouldPauseGeneration uses that state to skip grass, daisies and trees over the farm.
 * DummyBiomeBuilder creates and caches a single instance.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;
using Dornenor.WorldGen.Terrains;

namespace Dornenor.WorldGen.Biomes {

  public struct ColourationGenerator {
    /// <summary>
    /// Each noise sample is clamped to [-1,1] and mapped to [0,1], so -0.4 becomes 0.3. The two
    /// colour fields use scales 0.01 and 0.03 and change slowly across tiles, while the alt field
    /// uses scale 1.0 and changes from tile to tile.
    /// </summary>
    public static uint GenerateColourVariant(TileConfiguration tileConfig, int x, int z, float rotation)
    {
      var nsGrassColorA = (Simplex.Noise.Generate(x * 0.01f, z * 0.01f).Clamp(-1.0f, 1.0f) + 1.0f) * 0.5f;
      var nsGrassColorB = (Simplex.Noise.Generate(x * 0.03f, z * 0.03f).Clamp(-1.0f, 1.0f) + 1.0f) * 0.5f;
      var nsGrassAlt = (Simplex.Noise.Generate(x * 1.0f, z * 1.0f).Clamp(-1.0f, 1.0f) + 1.0f) * 0.5f;

      var variant = tileConfig.BuildVariant(nsGrassColorA, nsGrassColorB, rotation, nsGrassAlt);

      return variant;
    }
  }

  class DummyBiome : Biome {
    /// <summary>
    /// At 1.0 the skip test in GenerateTrees fails for every draw from NextFloat(0, 1), so every
    /// position gets a tree attempt.
    /// </summary>
    private const float TreeAttemptChance = 1.0f;

    private readonly StructurePool _treePool;
    private readonly StructurePool _farmPool;

    /// <summary>
    /// Set once the farm is stamped, or restored from the database, and it gates both farm creation
    /// and ShouldPauseGeneration.
    /// </summary>
    private bool _farmSpawned;
    private Vector3I _farmChunkLocation;
    private Vector3I _farmSpawnLocation;
    /// <summary>
    /// Picked lazily on the first GenerateStartingFarm call and reused after that.
    /// </summary>
    private StructureTemplate _farmStructure;
    /// <summary>
    /// Key is the farm's minimum corner and Value is its exclusive maximum corner.
    /// </summary>
    private KeyValuePair<Vector3I, Vector3I> _farmLocationBounds;

    private readonly TileConfiguration _air;

    /// <summary>
    /// Written by PreGeneration on the shared instance, so later stages of the same chunk depend on
    /// PreGeneration having run first.
    /// </summary>
    private bool _generateTopLayer;

    public DummyBiome(Blob config) {
      Map.LoadCurvesConfig(config);
      Map.ReadConfig(config);
      // These layer names must match the Query names used in GenerateBaseTerrain and Grassify.
      SetupLayers(
        "yOffset",
        "dirtThickness",
        "grassThickness",
        "grassColorA",
        "grassColorB",
        "grassAlt");

      _treePool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.Dummy");
      _farmPool = ServerContext.StructureDatabase.GetStructurePool("dornenor.structurePool.FarmSpawn");

      // Each spawn axis is snapped to a multiple of 8 and then Y is lowered one chunk. A spawn Y
      // of 100 gives 96, then 88, so the spawn location ends up at 94.
      _farmChunkLocation = new Vector3I(NearestChunkLocation((int)Constants.DefaultSpawn.X), NearestChunkLocation((int)Constants.DefaultSpawn.Y), NearestChunkLocation((int)Constants.DefaultSpawn.Z));
      _farmChunkLocation.Y -= 8;

      _farmSpawnLocation = _farmChunkLocation;
      _farmSpawnLocation.Y += 6;

      _farmLocationBounds = new KeyValuePair<Vector3I, Vector3I>();

      _air = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode);

      // With no database, the farm starts unspawned every time an instance is built.
      if (ServerContext.TileBlobDatabase == null) {
        return;
      }

      Blob result;
      // Stored state is used only when the record at the farm chunk belongs to this biome kind.
      if (!ServerContext.TileBlobDatabase.TryGet("biomes", _farmChunkLocation, out result) || result.GetString("kind") != DummyBiomeBuilder.KindCode()) {
        return;
      }

      _farmSpawned = result.GetBool("farmSpawned", false);
      if (_farmSpawned) {
        _farmLocationBounds = new KeyValuePair<Vector3I, Vector3I>(result.GetBlob("farmBoundsMin").GetVector3I(), result.GetBlob("farmBoundsMax").GetVector3I());
      }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so 13 gives 8 and -13 gives -8, rounding toward zero.
    /// </summary>
    private static int NearestChunkLocation(int loc) {
      return loc - loc % 8;
    }

    protected override void PreGeneration(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource,
        WorldGenConfiguration configuration, DayView dayView) {
      _generateTopLayer = true;
      // Offsets within 5000 of 50000 or 100000 snap to that value and get the custom top layer.
      // Any other offset falls back to the base terrain and grass.
      if (this.YOffset >= 45000 && this.YOffset <= 55000) {
        this.YOffset = 50000;
      } else if (this.YOffset >= 95000 && this.YOffset <= 105000) {
        this.YOffset = 100000;
      } else {
        _generateTopLayer = false;
      }
    }

    protected override void GenerateBaseTerrain(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random,
        Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
      if (!_generateTopLayer) {
        base.GenerateBaseTerrain(key, facade, random, noiseSource, configuration, dayView);
        return;
      }
      var dirt = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt").MakeTile();
      var rock1 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.1").MakeTile();
      var rock2 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.2").MakeTile();
      var rock3 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.3").MakeTile();
      var rock4 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.4").MakeTile();
      var rock5 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.5").MakeTile();

      var qYOffset = new Query("yOffset");
      var qDirtThickness = new Query("dirtThickness");

      Wrapper<Query>[] queries =
        { new Wrapper<Query>(qYOffset), new Wrapper<Query>(qDirtThickness) };

      for (var z = key.Z; z < key.Z + 8; z++) {
        for (var x = key.X; x < key.X + 8; x++) {
          QueryLayers(x, z, queries);

          var offset = (int)Math.Round(qYOffset.Value);
          var dirtThickness = (int)Math.Round(qDirtThickness.Value);

          // This is how far the chunk's lowest row sits above the surface. Above 32 the whole
          // column is air, and below -40 the whole column is Rock.1. Otherwise each tile is
          // layered.
          var depth = key.Y - this.YOffset - offset;
          if (depth - 32 > 0) {
            for (var y = key.Y; y < key.Y + 8; y++) {
              facade.Write(x, y, z, _air.MakeTile().ChunkTile);
            }
          } else if (depth + 8 + 32 < 0) {
            for (var y = key.Y; y < key.Y + 8; y++) {
              facade.Write(x, y, z, rock1.ChunkTile);
            }
          } else {
            for (var y = key.Y; y < key.Y + 8; y++) {
              // Zero or less means at or below the surface. Adding dirtThickness shifts the bands
              // down. With a thickness of 2 and the surface at 50010, y 50010 and 50009 are dirt,
              // then Rock.4, Rock.3 and Rock.2 follow, and Rock.1 is used from 50006 down.
              var topAchievedIdx = y - (this.YOffset + offset);

              if (topAchievedIdx <= 0) {
                topAchievedIdx += dirtThickness;
                // With no dirt, the extra +1 makes the surface tile Rock.5 and keeps the rock
                // bands one row higher.
                if (dirtThickness <= 0) {
                  topAchievedIdx++;
                }

                if (topAchievedIdx > 0) {
                  facade.Write(x, y, z, dirtThickness <= 0 ? rock5.ChunkTile : dirt.ChunkTile);
                } else if (topAchievedIdx > -1) {
                  facade.Write(x, y, z, rock4.ChunkTile);
                } else if (topAchievedIdx > -2) {
                  facade.Write(x, y, z, rock3.ChunkTile);
                } else if (topAchievedIdx > -3) {
                  facade.Write(x, y, z, rock2.ChunkTile);
                } else {
                  facade.Write(x, y, z, rock1.ChunkTile);
                }
              } else {
                facade.Write(x, y, z, _air.MakeTile().ChunkTile);
              }
            }
          }
        }
      }
    }

    protected override void Grassify(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random,
        Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
      if (ShouldPauseGeneration(key)) {
        return;
      }

      if (!_generateTopLayer) {
        base.Grassify(key, facade, random, noiseSource, configuration, dayView);
        return;
      }
      var tileConfiguration = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt");
      var grassConfiguration1 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.GrassLayer.1");
      var grassConfiguration2 = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.GrassLayer.2");

      var qYOffset = new Query("yOffset");
      var qGrassThickness = new Query("grassThickness");
      var qGrassColorA = new Query("grassColorA");
      var qGrassColorB = new Query("grassColorB");
      var qGrassAlt = new Query("grassAlt");

      Wrapper<Query>[] queries =
        { new Wrapper<Query>(qYOffset), new Wrapper<Query>(qGrassThickness), new Wrapper<Query>(qGrassColorA),
          new Wrapper<Query>(qGrassColorB), new Wrapper<Query>(qGrassAlt) };

      for (var z = key.Z; z < key.Z + 8; z++) {
        for (var x = key.X; x < key.X + 8; x++) {
          QueryLayers(x, z, queries);

          float offset = qYOffset.Value;
          var depth = key.Y - this.YOffset - offset;
          // Skips the same far-from-surface columns as the terrain stage, but it uses the
          // unrounded offset.
          if (depth - 32 > 0 || depth + 8 + 32 < 0) {
            continue;
          }

          float thickness = qGrassThickness.Value;
          // Thickness up to 0.5 gives no grass, up to 1.5 gives GrassLayer.1, and above that gives
          // GrassLayer.2.
          if (thickness <= 0.5f) {
            continue;
          }
          TileConfiguration grassConfiguration = grassConfiguration1;
          if (thickness > 1.5f) {
            grassConfiguration = grassConfiguration2;
          }

          float grassColorA = qGrassColorA.Value.Clamp(0.0f, 1.0f);
          float grassColorB = qGrassColorB.Value.Clamp(0.0f, 1.0f);
          float grassAlt = qGrassAlt.Value.Clamp(0.0f, 1.0f);

          for (var y = key.Y; y < key.Y + 8; y++) {
            // Only dirt with air directly above it is turned into grass. For the top row this
            // reads y + 1, which is in the chunk above.
            if (facade.Read(x, y, z).TileId != tileConfiguration.Mapping || facade.Read(x, y + 1, z).TileId != _air.Mapping) {
              continue;
            }

            // The random draw supplies the rotation, so grass orientation follows the chunk's
            // deterministic random sequence.
            var tileVariant = grassConfiguration.BuildVariant(grassColorA, grassColorB, random.NextFloat(0, 1), grassAlt);
            facade.Write(x, y, z, grassConfiguration.MakeTile(tileVariant).ChunkTile);
          }
        }
      }
    }

    private void GenerateStartingFarm(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random) {
      if (_farmSpawned) {
        return;
      }

      if (_farmPool == null) {
        return;
      }

      // The template is picked on the first call from whichever chunk runs first, before the
      // location check, and that same template is used when the farm chunk arrives.
      if (_farmStructure == null) {
        var structure = _farmPool.Pick(random);
        if (!structure.HasValue) {
          return;
        }

        _farmStructure = structure.Value;
      }

      if (key.Vector3I() != _farmChunkLocation) {
        return;
      }

      var dimensions = _farmStructure.Dimensions;
      var air = _air.MakeTile();
      var spawnPosition = _farmStructure.Offset + _farmSpawnLocation;
      var endPosition = spawnPosition + dimensions;
      _farmLocationBounds = new KeyValuePair<Vector3I, Vector3I>(spawnPosition, endPosition);

      // The linear index is read as i = z*X*Y + y*X + x. With dimensions (4,3,5), i = 29 gives z
      // 2, remainder 5, y 1 and x 1.
      var volumeDimensionXY = dimensions.X * dimensions.Y;
      var volume = dimensions.Volume();
      for (var i = 0; i < volume; i++) {
        var pointIdx = i;
        var pos = pointIdx / volumeDimensionXY;
        pointIdx -= pos * volumeDimensionXY;
        var posY = pointIdx / dimensions.X;
        var posX = pointIdx % dimensions.X;

        facade.Write(posX + spawnPosition.X, posY + spawnPosition.Y, pos + spawnPosition.Z, air.ChunkTile);
      }

      var rock = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.rock.Rock.1").MakeTile();
      // Under the footprint, each column is filled with Rock.1 downward from one row below the
      // spawn height until a non-air tile is read. This gives the structure a solid base.
      for (var z = spawnPosition.Z; z < endPosition.Z; z++) {
        for (var x = spawnPosition.X; x < endPosition.X; x++) {
          for (var y = _farmSpawnLocation.Y - 1;; y--) {
            if (facade.Read(x, y, z).TileId != _air.Mapping) {
              break;
            }

            facade.Write(x, y, z, rock.ChunkTile);
          }
        }
      }

      // The structure is stamped at the spawn location. The stored bounds add the template's
      // Offset to that location.
      _farmStructure.Stamp(this, _farmSpawnLocation.X, _farmSpawnLocation.Y, _farmSpawnLocation.Z, facade, random);

      // This is set before persistence, so the farm is not placed again by this instance even when
      // no record can be saved.
      _farmSpawned = true;

      if (ServerContext.TileBlobDatabase == null) {
        return;
      }

      Blob result;
      // Only an existing biome record is updated. If none is found, the farm state is kept only in
      // memory.
      if (!ServerContext.TileBlobDatabase.TryGet("biomes", _farmChunkLocation, out result)) {
        return;
      }

      result.SetBool("farmSpawned", _farmSpawned);
      result.FetchBlob("farmBoundsMin").SetVector3I(_farmLocationBounds.Key);
      result.FetchBlob("farmBoundsMax").SetVector3I(_farmLocationBounds.Value);

      ServerContext.TileBlobDatabase.Set("biomes", _farmChunkLocation, result);
    }

    protected override void GenerateBuildings(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random,
        Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
      GenerateStartingFarm(key, facade, random);
    }

    protected override void PlaceDaisies(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random,
        Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
      if (ShouldPauseGeneration(key)) {
        return;
      }

      // Daisies are skipped over the farm, like grass and trees.
      TerrainGenerator.PlaceDaisies(key, facade, random, configuration, noiseSource);
    }

    protected override void GenerateTrees(ChunkKey key, Server.ChunkFacade facade, DeterministicRandom random,
        Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
      if (_treePool == null) {
        return;
      }

      if (ShouldPauseGeneration(key)) {
        return;
      }

      // The loop covers every one of the 8×8×8 positions, and TryPlace decides whether a picked
      // tree actually fits.
      for (var y = key.Y; y < key.Y + 8; y++) {
        for (var z = key.Z; z < key.Z + 8; z++) {
          for (var x = key.X; x < key.X + 8; x++) {
            if (TreeAttemptChance < random.NextFloat(0, 1)) {
              continue;
            }
            var structure = _treePool.Pick(random);
            if (!structure.HasValue) {
              continue;
            }

            structure.Value.TryPlace(this, x, y, z, facade, random, null);
          }
        }
      }
    }

    /// <summary>
    /// Returns true only when the chunk's X and Z span lies inside the farm bounds and ends
    /// strictly before the maximum corner; Y is ignored. With a maximum X of 20, a chunk at x 8
    /// pauses because 16 &lt; 20. A chunk at x 16 does not, because 24 ≥ 20, so chunks that only
    /// partly overlap still generate.
    /// </summary>
    private bool ShouldPauseGeneration(ChunkKey key) {
      if (!_farmSpawned) {
        return false;
      }

      var pos = key.Vector3I();

      return pos.X >= _farmLocationBounds.Key.X && pos.Z >= _farmLocationBounds.Key.Z && pos.X + 8 < _farmLocationBounds.Value.X && pos.Z + 8 < _farmLocationBounds.Value.Z;
    }
  }

  public class DummyBiomeBuilder : IBiomeBuilder, IDisposable {
    private DummyBiome _cachedBiome;

    public static string KindCode() {
      return "dornenor.biome.DummyBiome";
    }

    public string Kind() {
      return KindCode();
    }

    public void Load() {}

    /// <summary>
    /// The config blob is loaded and a biome built only on the first call. The blob is freed right
    /// after construction, and every later call returns the same instance, which shares farm state
    /// and _generateTopLayer.
    /// </summary>
    public Biome Create() {
      if (_cachedBiome == null) {
        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/biomes/dummy.biome");
        _cachedBiome = new DummyBiome(blob);
        Blob.Deallocate(ref blob);
      }

      return _cachedBiome;
    }

    public void Dispose() {}
  }
}
