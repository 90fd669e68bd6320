/*
 * Holds the server's shared services as static properties, and builds, starts and tears them down.
 * Initialize brings up the base GameContext first, then constructs every service, then calls each
 * one's Initialize in a fixed order that ends with VillageDirector, so construction and startup
 * are two separate passes. InitializeDatabases sets up only the content databases and quest
 * builders, without GameContext, rights, commands, storage or statistics. Deinitialize releases
 * whatever exists in roughly reverse order and finishes with GameContext, while
 * DeinitializeDatabases releases the village, script and festival databases and the quest
 * builders. Callers reach services through these properties, which start out null until a setup
 * call assigns them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior;
using Dornenor.Commands;
using Dornenor.Festivals;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Rights;
using Dornenor.Server;
using Dornenor.Storage;
using Dornenor.TileBlobStorage;
using Dornenor.WorldGen.Biomes;
using Dornenor.WorldGen.Structures;

namespace Dornenor {
	public static class ServerContext {
		
		public static RightsManager RightsManager { get; private set; }

		public static CommandsManager CommandsManager { get; private set; }
		
		public static ChunkActivityDatabase ChunkActivityDatabase { get; private set; }
		
		public static TileBlobDatabase TileBlobDatabase { get; private set; }
		
		public static EntityStorage.EntityBlobDatabase EntityBlobDatabase { get; private set; }
		
		public static DirectorFacade DirectorFacade { get; private set; }
		
		public static BlobStorage BlobStorage { get; private set; }
		
		public static ScriptDatabase ScriptDatabase { get; private set; }
		
		public static VillagerPersonalityDatabase VillagerPersonalityDatabase { get; private set; }
		
		public static VillagerJobDatabase VillagerJobDatabase { get; private set; }
		
		public static VillagerLogicDatabase VillagerLogicDatabase { get; private set; }
		
		public static VillagerDefinitionDatabase VillagerDefinitionDatabase { get; private set; }
		
		public static FestivalDatabase FestivalDatabase { get; private set; }

		public static VillageDirector VillageDirector { get; private set; }
		
		public static StructureDatabase StructureDatabase { get; private set; }
		
		public static BiomeDatabase BiomeDatabase { get; private set; }
		
		public static StatisticsMonitor Statistics { get; private set; }
		
		public static int ReloadRevision { get; private set; }

		public static Dictionary<string, IQuestDefinitionBuilder> QuestDefBuilders { get; private set; }

		private static string _storageName;

		/// <summary>
		/// startDatabase controls whether the chunk activity, tile blob and entity blob databases
		/// are created; when it is false those properties keep their previous value (null on first
		/// use) and Deinitialize skips them. revalidate is both turned into GameContext flags and
		/// passed on to the structure and villager definition databases.
		/// </summary>
		public static void Initialize(bool startDatabase, bool revalidate, string storageName) {
			_storageName = storageName;
			// For example, revalidate = true gives GameContextInitFlags.Revalidate and false gives
			// None.
			var flags = revalidate ? GameContextInitFlags.Revalidate : GameContextInitFlags.None;
			GameContext.Initialize(flags, storageName);
			StructureDatabase = new StructureDatabase();
			BiomeDatabase = new BiomeDatabase();
			RightsManager = new RightsManager();
			CommandsManager = new CommandsManager();
			if (startDatabase) {
				ChunkActivityDatabase = new ChunkActivityDatabase();
				TileBlobDatabase = new TileBlobDatabase();
				EntityBlobDatabase = new EntityStorage.EntityBlobDatabase();
			}
			DirectorFacade = new DirectorFacade();
			BlobStorage = new BlobStorage();
			ScriptDatabase = new ScriptDatabase();
			VillagerPersonalityDatabase = new VillagerPersonalityDatabase();
			VillagerJobDatabase = new VillagerJobDatabase();
			VillagerLogicDatabase = new VillagerLogicDatabase();
			VillagerDefinitionDatabase = new VillagerDefinitionDatabase();
			FestivalDatabase = new FestivalDatabase();
			Statistics = new StatisticsMonitor();
			// Every service is constructed before any Initialize call below, so all properties are
			// already set when the first Initialize runs.
			VillageDirector = new VillageDirector();
			Statistics.Initialize();
			RightsManager.Initialize();
			BlobStorage.Initialize();
			StructureDatabase.Initialize(revalidate);
			BiomeDatabase.Initialize();
			if (startDatabase)
				ChunkActivityDatabase.Initialize();
			ScriptDatabase.Initialize();
			VillagerPersonalityDatabase.Initialize();
			VillagerJobDatabase.Initialize();
			VillagerLogicDatabase.Initialize();
			VillagerDefinitionDatabase.Initialize(revalidate);
			FestivalDatabase.Initialize();
			// Each loaded IQuestDefinitionBuilder is stored under the string returned by its
			// Kind(), giving a lookup from quest kind to builder.
			QuestDefBuilders = Loader.Instance<IQuestDefinitionBuilder>().ToStringKeyedDictionary(x => x.Kind());
			// VillageDirector starts last, after the villager, festival and script databases and
			// the quest builders are ready.
			VillageDirector.Initialize();
		}

		/// <summary>
		/// Sets up only the content databases and quest builders, with revalidation always off;
		/// GameContext, rights, commands, blob storage, statistics and the village director are not
		/// touched.
		/// </summary>
		public static void InitializeDatabases(string storageName) {
			_storageName = storageName;
			StructureDatabase = new StructureDatabase();
			BiomeDatabase = new BiomeDatabase();
			ScriptDatabase = new ScriptDatabase();
			VillagerPersonalityDatabase = new VillagerPersonalityDatabase();
			VillagerJobDatabase = new VillagerJobDatabase();
			VillagerLogicDatabase = new VillagerLogicDatabase();
			VillagerDefinitionDatabase = new VillagerDefinitionDatabase();
			FestivalDatabase = new FestivalDatabase();
			StructureDatabase.Initialize(false);
			BiomeDatabase.Initialize();
			ScriptDatabase.Initialize();
			VillagerPersonalityDatabase.Initialize();
			VillagerJobDatabase.Initialize();
			VillagerLogicDatabase.Initialize();
			VillagerDefinitionDatabase.Initialize(false);
			FestivalDatabase.Initialize();
			QuestDefBuilders = Loader.Instance<IQuestDefinitionBuilder>().
				ToStringKeyedDictionary(x => x.Kind());
		}
	
		/// <summary>
		/// Each service is torn down and set to null only if present, so services that were never
		/// created are skipped. VillageDirector goes first, before the databases it was started
		/// after, and GameContext goes last, mirroring its place at the start of Initialize.
		/// </summary>
		public static void Deinitialize() {
			if (VillageDirector != null) {
				VillageDirector.Deintialize();
				VillageDirector = null;
			}
			if (VillagerPersonalityDatabase != null) {
				VillagerPersonalityDatabase.Deinitialize();
				VillagerPersonalityDatabase = null;
			}
			if (VillagerJobDatabase != null) {
				VillagerJobDatabase.Deinitialize();
				VillagerJobDatabase = null;
			}
			if (VillagerLogicDatabase != null) {
				VillagerLogicDatabase.Deinitialize();
				VillagerLogicDatabase = null;
			}
			if (VillagerDefinitionDatabase != null) {
				VillagerDefinitionDatabase.Deinitialize();
				VillagerDefinitionDatabase = null;
			}
			if (ScriptDatabase != null) {
				ScriptDatabase.Deintialize();
				ScriptDatabase = null;
			}
			if (FestivalDatabase != null) {
				FestivalDatabase.Dispose();
				FestivalDatabase = null;
			}
			if (BiomeDatabase != null) {
				BiomeDatabase.Dispose();
				BiomeDatabase = null;
			}
			if (ChunkActivityDatabase != null) {
				ChunkActivityDatabase.Dispose();
				ChunkActivityDatabase = null;
			}
			if (TileBlobDatabase != null) {
				TileBlobDatabase.Dispose();
				TileBlobDatabase = null;
			}
			if (EntityBlobDatabase != null) {
				EntityBlobDatabase.Dispose();
				EntityBlobDatabase = null;
			}
			if (BlobStorage != null) {
				BlobStorage.Dispose();
				BlobStorage = null;
			}
			if (QuestDefBuilders != null) {
				QuestDefBuilders.Clear();
				QuestDefBuilders = null;
			}
			if (Statistics != null) {
				Statistics.Dispose();
				Statistics = null;
			}
			if (StructureDatabase != null) {
				StructureDatabase.Dispose();
				StructureDatabase = null;
			}
			// These two are only dropped, with no teardown call.
			RightsManager = null;
			CommandsManager = null;
			GameContext.Deinitialize(false);
		}
		
		/// <summary>
		/// Releases the village, script and festival databases and the quest builders, leaving the
		/// structure and biome databases and all non-database services in place.
		/// </summary>
		public static void DeinitializeDatabases() {
			if (VillagerPersonalityDatabase != null) {
				VillagerPersonalityDatabase.Deinitialize();
				VillagerPersonalityDatabase = null;
			}
			if (VillagerJobDatabase != null) {
				VillagerJobDatabase.Deinitialize();
				VillagerJobDatabase = null;
			}
			if (VillagerLogicDatabase != null) {
				VillagerLogicDatabase.Deinitialize();
				VillagerLogicDatabase = null;
			}
			if (VillagerDefinitionDatabase != null) {
				VillagerDefinitionDatabase.Deinitialize();
				VillagerDefinitionDatabase = null;
			}
			if (ScriptDatabase != null) {
				ScriptDatabase.Deintialize();
				ScriptDatabase = null;
			}
			if (FestivalDatabase != null) {
				FestivalDatabase.Dispose();
				FestivalDatabase = null;
			}
			if (QuestDefBuilders != null) {
				QuestDefBuilders.Clear();
				QuestDefBuilders = null;
			}
		}
	}
}
