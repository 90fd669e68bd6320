/*
 * Picks the world generation version from a saved state file, then for version v1 sets up or loads
 * the world generation configuration. It fills chunks by handing each one to a biome, together
 * with the configuration and a view of the current day. Initialise must run before Generate and
 * the query methods, since it sets WorldGenInfo and _configuration. Update refreshes the day view
 * that Generate passes on. Under v0 no configuration is created, and biomes are looked up or
 * stored per location in the tile blob database.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;
using Dornenor.WorldGen.Structures;

namespace Dornenor.WorldGen {
	sealed class WorldGenerator {
		private WorldGenConfiguration _configuration;
		/// <summary>
		/// Passed to every biome.Generate call. Update rewrites it only when the day changes, so
		/// generation between updates sees one consistent day.
		/// </summary>
		private DayView _view = new DayView {
			CurrentDay = 0,
			CurrentSeason = 0,
			CurrentWeather = "",
			CurrentFestival = ""
		};
		/// <summary>
		/// Starts at -1 so the first Update fills _view, unless the cycle itself reports day -1.
		/// </summary>
		private int _day = -1;

		public WorldGenInfo WorldGenInfo;

		public const string WorldGenVersion1 = "v1";
		public const string WorldGenVersion0 = "v0";
		private const string WorldGenVersionCurrent = WorldGenVersion1;

		public void Initialise(ServerWorldManager manager, string seed, float? worldSize, int? farmCount) {
			// Placeholder values; only the v1 branch replaces them from the configuration, so a v0
			// world keeps them.
			WorldGenInfo = new WorldGenInfo {
				WorldGenVersion = GetWorldGenVersion(),
				WorldSeed = "",
				WorldSize = 1.0f,
				FarmCount = 1,
				DornenorVersion = "20171030233357803",
				CreationDate = WorldGenConfiguration.MinimumCreationDate,
				FormatVersion = 0,
				WorldOffset = Vector2I.Zero
			};
			switch (WorldGenInfo.WorldGenVersion) {
				case WorldGenVersion0:
					Logger.SetServerWorldDescriptor("WorldGen ver: 0.");
					break;
				case WorldGenVersion1:
					InitialiseWorldGenV1(seed, worldSize, farmCount);
					WorldGenInfo.WorldSeed = _configuration.NamedSeed;
					WorldGenInfo.WorldSize = _configuration.WorldSize;
					WorldGenInfo.FarmCount = _configuration.FarmCount;
					WorldGenInfo.DornenorVersion = _configuration.DornenorVersion;
					WorldGenInfo.CreationDate = _configuration.CreationDate;
					WorldGenInfo.FormatVersion = _configuration.CreationFormatVersion;
					WorldGenInfo.WorldOffset = _configuration.Offset;
					Logger.SetServerWorldDescriptor(string.Format(
						"WorldGen ver: 1. WorldDornenorVersion: {0}. Creation Date: {1}",
						_configuration.DornenorVersion, _configuration.CreationDate
					));
					break;
				default:
					// A state file naming any version other than v0 or v1 stops the start here.
					throw new Exception("Invalid world generation version");
			}
			// The file is written after initialising. It keeps the version already recorded, or
			// the current version for a new world.
			SaveWorldGenVersion();
			Logger.WriteLine("World generator version: " + WorldGenInfo.WorldGenVersion);
			Logger.WriteLine(string.Format("World created on {0} for dornenor version {1}", WorldGenInfo.CreationDate, WorldGenInfo.DornenorVersion));
		}

		private static void InitialiseDefaults(SpawnDefaults defaults) {
			// Writes the spawn location and heading into the shared Constants.
			Constants.DefaultSpawn = defaults.SpawnLocation;
			Constants.DefaultHeading = defaults.SpawnHeading;
		}

		private void InitialiseWorldGenV1(string seed, float? worldSize, int? farmCount) {
			Blob worldGenBlob;
			try {
				// A saved configuration takes priority: it is loaded, and the seed, size and farm
				// count arguments are ignored.
				if (WorldGenConfiguration.CanLoadConfig(Constants.WorldGenFile)) {
					_configuration = new WorldGenConfiguration();
					InitialiseDefaults(_configuration.LoadConfig(Constants.WorldGenFile));
					return;
				}
			} catch (Exception e) {
				// The start stops here rather than generate an island over the saved layout.
				Logger.LogCriticalException("Failed to load worldgen config file", e);
				throw;
			}
			// Reached only for a new world. It generates from the bundled worldGen.config
			// resource, then saves, so the next start takes the load path above.
			worldGenBlob = GameContext.Resources.FetchBlob("worldGen.config");
			_configuration = new WorldGenConfiguration();
			InitialiseDefaults(_configuration.GenerateIsland(
				worldGenBlob, seed, worldSize, farmCount
			));
			Blob.Deallocate(ref worldGenBlob);
			_configuration.SaveConfig(Constants.WorldGenFile);
		}

		private static void SaveWorldGenVersion() {
			string path = Constants.WorldGenStateFile;
			var blob = BlobAllocator.Blob(true);
			string dest = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, path);
			// Loading first keeps any other keys in the state file. Only worldGenVersion is set,
			// and it keeps its existing value if there is one.
			if (PathFacade.FileExists(dest)) {
				using (var stream = GameContext.ContentLoader.ReadLocalStream(path, true)) {
					blob.LoadJsonStream(stream);
				}
			}
			blob.SetString("worldGenVersion", blob.GetString("worldGenVersion", WorldGenVersionCurrent));
			using (var stream = new MemoryStream()) {
				blob.SaveJsonStream(stream);
				// Rewinds after writing, so the stream is read from its start rather than its end.
				stream.Seek(0L, SeekOrigin.Begin);
				AtomicFile.WriteStream(dest, stream);
			}
			Blob.Deallocate(ref blob);
		}

		private static string GetWorldGenVersion() {
			string path = Constants.WorldGenStateFile;
			var blob = BlobAllocator.Blob(true);
			if (PathFacade.FileExists(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, path))) {
				using (var stream = GameContext.ContentLoader.ReadLocalStream(path, true)) {
					blob.LoadJsonStream(stream);
				}
			}
			// With no state file, or no key in it, the current version v1 is returned, so new
			// worlds start as v1.
			var val = blob.GetString("worldGenVersion", WorldGenVersionCurrent);
			Blob.Deallocate(ref blob);
			return val;
		}

		public void Generate(ChunkKey key, ChunkFacade facade, ChunkGenerationLevel level) {
			var location = key.Vector3I();
			Biome biome;
			switch (WorldGenInfo.WorldGenVersion) {
				case WorldGenVersion0:
					// v0 reuses the biome stored for this location, and on the first visit it
					// creates and stores the dummy biome.
					if (!TryFindBiome(location, out biome))
						biome = GenerateBiomeV0(location);
					break;
				case WorldGenVersion1:
					// v1 uses the same test biome for every chunk.
					biome = ServerContext.BiomeDatabase.Get(TestBiomeBuilder.KindCode());
					break;
				default:
					throw new Exception("Invalid world generation version");
			}
			biome.Generate(key, facade, level, _configuration, _view);
		}

		public bool HasBuilding(ChunkKey key) {
			// False when no configuration exists, as under v0.
			return _configuration != null && _configuration.HasStructurePlacements(key);
		}

		public bool TryFindBiome(Vector3I location, out Biome biome) {
			Blob blob;
			if (!ServerContext.TileBlobDatabase.TryGet("biomes", location, out blob)) {
				biome = null;
				return false;
			}
			biome = ServerContext.BiomeDatabase.Get(blob.GetString("kind"));
			// Released after kind is read; on the false path there is no blob to release.
			Blob.Deallocate(ref blob);
			return true;
		}

		private static Biome GenerateBiomeV0(Vector3I location) {
			var kind = DummyBiomeBuilder.KindCode();
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", kind);
			ServerContext.TileBlobDatabase.Set("biomes", location, blob);
			return ServerContext.BiomeDatabase.Get(kind);
		}

		/// <summary>
		/// Does nothing until the day number changes. Then day, season, weather and festival are
		/// refreshed together, and the festival clears to empty when none is active.
		/// </summary>
		public void Update(EntityUniverseFacade facade) {
			var newDay = facade.DayNightCycle();
			if (newDay.Day == _day) {
				return;
			}
			_day = newDay.Day;
			_view.CurrentDay = newDay.Day;
			_view.CurrentSeason = newDay.GetSeason();
			_view.CurrentWeather = facade.GetWeather();
			_view.CurrentFestival = "";
			FestivalDefinition festivalDefiniton;
			if (facade.TryGetFestival(out festivalDefiniton)) {
				_view.CurrentFestival = festivalDefiniton.Code;
			}
		}

		public void QueryWorldGenVillageLocations(Lyst<Vector3I> locations) {
			// Forwards to the configuration, which Initialise creates only for v1.
			_configuration.QueryWorldGenVillageLocations(locations);
		}

		public void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, WorldGenConfiguration.MapData, Vector3I, bool> findLocationFunc, Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit) {
			_configuration.SparseQueryWorldGenMapData(findLocationFunc, results, resultOffset, searchLimit);
		}

		public bool QueryWorldGenStructureData(string structure, out StructureTemplate template, out Vector3I location, out uint rotation) {
			return _configuration.QueryWorldGenStructureData(structure, out template, out location, out rotation);
		}
	}
}
