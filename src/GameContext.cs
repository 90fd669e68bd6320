/*
 * Keeps the process-wide game services, databases and component builder tables as static
 * properties, which Initialize builds and Deinitialize tears down. Initialize resolves the content
 * and storage folders through ContentPath and Properties.ContentRoot, then creates loader, patch
 * and worker services and reads the DLL block list. It next gathers component builders through
 * Loader.Instance into one dictionary per builder interface and constructs every database. Unless
 * resource loading is skipped, ResourceInitializations then loads those databases in a fixed order
 * between two mod hooks. Other code reads these properties directly, so it must run after
 * Initialize and must not rely on them after Deinitialize, which sets most of them to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Characters;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Draw;
using Dornenor.EntityActions;
using Dornenor.Expressions;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Farming;
using Dornenor.Gatherables;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Journal;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Merchants;
using Dornenor.Modding;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Rendering.Palettes;
using Dornenor.Reputation;
using Dornenor.Sound;
using Dornenor.TileStates;
using Dornenor.TileStates.Totems;
using Dornenor.Tiles;
using Dornenor.Treasures;
using Dornenor.Weather;
using Dornenor.Docks;
using Dornenor.Lighting;
using Dornenor.Voxel;
using Dornenor.Behavior;
using Dornenor.Effects;
using Dornenor.Behavior.Conversation;
using Dornenor.ValueImage;
using Dornenor.Behavior.Conversation.DialogueCommands;

namespace Dornenor {
    public static class GameContext {
        /// <summary>
        /// Holds the Revalidate flag of the most recent Initialize call, assigned after the
        /// teardown that Initialize may run.
        /// </summary>
        public static bool Revalidate = false;
        public static bool StoreBundle = false;
        /// <summary>
        /// Starts at -1 and goes up by one in each Initialize and each Deinitialize, so any change
        /// in the value marks a rebuild or a teardown. A full Initialize goes through both: -1
        /// becomes 0, then the inner Deinitialize makes it 1.
        /// </summary>
        public static int ReloadRevision = -1;
        /// <summary>
        /// Becomes true only as the last step of ResourceInitializations and is cleared first thing
        /// in Deinitialize, so it stays false when Initialize runs with SkipResourceInits or when
        /// loading throws.
        /// </summary>
        public static bool ResourcesInitialised = false;

        /// <summary>
        /// The storage name from the last Initialize call, which ContentPath uses to choose a
        /// per-name subfolder of LocalContent.
        /// </summary>
        private static string _storageName;

        /// <summary>
        /// Strongly reseeded by every Initialize call, so each context starts from fresh random
        /// state.
        /// </summary>
        public static DeterministicRandom RandomSource = new DeterministicRandom();
        /// <summary>
        /// The only service that survives a reload: Initialize creates it only without the Reload
        /// flag, and Deinitialize keeps it when its reload argument is true.
        /// </summary>
        public static AssetBundleManager AssetBundleManager { get; private set; }
        public static ContentLoader ContentLoader { get; private set; }
        public static ResourceManager Resources { get; private set; }
        public static PatchDatabase Patches { get; private set; }
        public static WorkerManager Worker { get; private set; }

        public static EntityFactory EntityFactory { get; private set; }
        public static GraphicalContextFlag GraphicalContextFlag { get; private set; }
        public static ColorCorrectionDatabase ColorCorrectionDatabase { get; private set; }
        public static ParticleDatabase ParticleDatabase { get; private set; }
        public static DockDatabase DockDatabase { get; private set; }
        public static TileDatabase TileDatabase { get; private set; }
        public static ItemDatabase ItemDatabase { get; private set; }
        public static CategoryDatabase CategoryDatabase { get; private set; }
        public static AchievementDatabase AchievementDatabase { get; private set; }
        public static AnimationDatabase AnimationDatabase { get; private set; }
        public static SoundDatabase SoundDatabase { get; private set; }
        public static SystemStatus SystemStatus { get; private set; }
        public static PlantDatabase PlantDatabase { get; private set; }
        public static ReactionDatabase ReactionDatabase { get; private set; }
        public static RecipeDatabase RecipeDatabase { get; private set; }
        public static FarmingDatabase FarmingDatabase { get; private set; }
        public static GatheringDatabase GatheringDatabase { get; private set; }
        public static EmoteDatabase EmoteDatabase { get; private set; }
        public static LightingWorker LightingWorker { get; private set; }
        public static WaypointDatabase WaypointDatabase { get; private set; }
        public static CollectionDatabase CollectionDatabase { get; private set; }
        public static ExpressionDatabase ExpressionDatabase { get; private set; }
        public static EntityActionDatabase EntityActionDatabase { get; private set; }
        public static EffectDatabase EffectDatabase { get; private set; }
        public static PaletteDatabase PaletteDatabase { get; private set; }
        public static CharacterDesignDatabase CharacterDesignDatabase { get; private set; }
        public static TileStateDatabase TileStateDatabase { get; private set; }
        public static TreasureDatabase TreasureDatabase { get; private set; }
        public static ModdingController ModdingController { get; private set; }
        public static FarmAnimalBehaviourDatabase FarmAnimalBehaviourDatabase { get; private set; }
        public static FarmAnimalDatabase FarmAnimalDatabase { get; private set; }
        public static MerchantDatabase MerchantDatabase { get; private set; }
        public static WeatherDatabase WeatherDatabase { get; private set; }
        public static NotificationDatabase NotificationDatabase { get; private set; }
        public static PetDatabase PetDatabase { get; private set; }
        public static TotemDatabase TotemDatabase { get; private set; }
        public static DialogueCommandsManager DialogueCommandsManager { get; private set; }
        public static DialogueDatabase DialogueDatabase { get; private set; }
        public static ValueImageDatabase ValueImageDatabase { get; private set; }
        public static MailDatabase MailDatabase { get; private set; }
        public static JournalQuestDatabase JournalQuestDatabase { get; private set; }
        public static ReputationDatabase ReputationDatabase { get; private set; }
        public static DornenorNetRelays DornenorNetRelays { get; private set; }
        public static OnScreenGuidesDatabase OnScreenGuidesDatabase { get; private set; }
        /// <summary>
        /// Forwards to the TraceRecorder singleton, so Initialize and Deinitialize never replace or
        /// clear it.
        /// </summary>
        public static Dornenor.Trace.TraceRecorder Recorder { get { return Dornenor.Trace.TraceRecorder.Instance; } }

        public static DebugGraphics DebugGraphics = new DebugGraphics();

        /// <summary>
        /// Neither Initialize nor Deinitialize sets or clears these two arrays.
        /// </summary>
        public static Tiles.TileConfigurationHolder[] TileMapping;
        public static bool[] SolidTileMapping;

        /// <summary>
        /// Each builder table maps a builder's Kind() string to the single builder registered for
        /// that kind; the Process methods below fill them during Initialize.
        /// </summary>
        public static Dictionary<string, IComponentBuilder> GeneralComponentBuilders { get; private set; }
        public static Dictionary<string, IItemComponentBuilder> ItemComponentBuilders { get; private set; }
        public static Dictionary<string, ITileComponentBuilder> TileComponentBuilders { get; private set; }
        public static Dictionary<string, IWeatherComponentBuilder> WeatherComponentBuilders { get; private set; }

        /// <summary>
        /// Sets the content root to the current directory combined with Properties.ContentRoot.
        /// Because that root ends with a separator, the "../LocalContent/" step makes the storage
        /// folder a sibling of it: a root of "/game/content/" gives "/game/LocalContent/". A
        /// non-empty storage name such as "alpha" then gives "/game/LocalContent/alpha/". Both
        /// storage folders are created if they do not exist yet.
        /// </summary>
        public static void ContentPath(string storageName, out string fullContentRootPath, out string fullStoragePath) {
            // The outputs start empty so the error message in the catch block shows how far path
            // resolution got before the failure.
            fullContentRootPath = "";
            fullStoragePath = "";
            try {
                fullContentRootPath = PathFacade.GetFullPath(PathFacade.Combine(PathFacade.GetCurrentDirectory(), Properties.ContentRoot));
                fullStoragePath =
                    PathFacade.GetFullPath(
                        PathFacade.Combine(fullContentRootPath, ".." + PathFacade.DirectorySeparatorChar + "LocalContent" + PathFacade.DirectorySeparatorChar));
                PathFacade.CreateDirectory(fullStoragePath);
                // A null or empty name leaves the storage path at the shared LocalContent folder,
                // and no name check takes place.
                if (!storageName.IsNullOrEmpty()) {
                    if (!storageName.IsValidServername()) {
                        throw new Exception("Storage name must be between 3 and 16 characters long, contain no invalid characters (e.g. ?). '" + storageName + "'");
                    }
                    fullStoragePath =
                        PathFacade.GetFullPath(
                            PathFacade.Combine(fullStoragePath, "." + PathFacade.DirectorySeparatorChar + storageName + (PathFacade.DirectorySeparatorChar)));
                    PathFacade.CreateDirectory(fullStoragePath);
                }
            } catch(Exception except) {
                throw new Exception("Failed to setup ContentPath for storageName: "
                    + storageName + " fullContentRootPath:" + fullContentRootPath + " fullStoragePath:"
                    + fullStoragePath, except);
            }
        }

        /// <summary>
        /// Builds the same three paths as ContentPath but creates no folders and skips the
        /// IsValidServername check. It returns false only when one of the path calls throws.
        /// </summary>
        public static bool ValidateContentPath(string storageName) {
            try {
                string fullContentRootPath = PathFacade.GetFullPath(PathFacade.Combine(PathFacade.GetCurrentDirectory(), Properties.ContentRoot));
                string fullStoragePath = PathFacade.GetFullPath(PathFacade.Combine(fullContentRootPath, ".." + PathFacade.DirectorySeparatorChar + "LocalContent" + PathFacade.DirectorySeparatorChar));
                PathFacade.GetFullPath(PathFacade.Combine(fullStoragePath, "." + PathFacade.DirectorySeparatorChar + storageName + (PathFacade.DirectorySeparatorChar)));
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Reads the list registered under IItemComponentBuilder's full type name and keys each
        /// builder by its Kind(). A null entry, an object that does not implement the interface, or
        /// a second builder with a kind already taken aborts initialisation; a duplicate never
        /// replaces the first builder. The key must exist in builders or the indexer throws
        /// KeyNotFoundException, which Initialize prevents by adding all four keys first.
        /// </summary>
        private static Dictionary<string, IItemComponentBuilder> ProcessItemComponentBuilders(Dictionary<string, List<object>> builders) {
            Dictionary<string, IItemComponentBuilder> result = new Dictionary<string, IItemComponentBuilder>();
            List<object> defs = builders[typeof(IItemComponentBuilder).FullName];
            foreach(object o in defs) {
                if(o == null) {
                    throw new ArgumentNullException("One of the entries to builders is null.");
                }
                IItemComponentBuilder def = o as IItemComponentBuilder;
                if(def == null) {
                    throw new Exception(@"Not a IItemComponentBuilder: " + o.GetType());
                }
                if(result.ContainsKey(def.Kind())) {
                    throw new Exception("Duplicate IItemComponentBuilder registered with kind '"
                        + def.Kind() + "' typed: " + def.GetType() + " and: " + result[def.Kind()].GetType());
                }
                result.Add(def.Kind(), def);
            }
            return result;
        }

        /// <summary>
        /// Applies the same null, type and duplicate-kind checks as ProcessItemComponentBuilders,
        /// for the IComponentBuilder list.
        /// </summary>
        private static Dictionary<string, IComponentBuilder> ProcessComponentBuilders(Dictionary<string, List<object>> builders) {
            Dictionary<string, IComponentBuilder> result = new Dictionary<string, IComponentBuilder>();
            List<object> defs = builders[typeof(IComponentBuilder).FullName];
            foreach(object o in defs) {
                if(o == null) {
                    throw new ArgumentNullException("One of the entries to builders is null.");
                }
                IComponentBuilder def = o as IComponentBuilder;
                if(def == null) {
                    throw new Exception(@"Not a IComponentBuilder: " + o.GetType());
                }
                if(result.ContainsKey(def.Kind())) {
                    throw new Exception("Duplicate IComponentBuilder registered with kind '"
                        + def.Kind() + "' typed: " + def.GetType() + " and: " + result[def.Kind()].GetType());
                }
                result.Add(def.Kind(), def);
            }
            return result;
        }
        /// <summary>
        /// Applies the same checks for the ITileComponentBuilder list.
        /// </summary>
        private static Dictionary<string, ITileComponentBuilder> ProcessTileComponentBuilders(Dictionary<string, List<object>> builders) {
            Dictionary<string, ITileComponentBuilder> result = new Dictionary<string, ITileComponentBuilder>();
            List<object> defs = builders[typeof(ITileComponentBuilder).FullName];
            foreach(object o in defs) {
                if (o == null) {
                    throw new ArgumentNullException("One of the entries to builders is null.");
                }
                ITileComponentBuilder def = o as ITileComponentBuilder;
                if (def == null) {
                    throw new Exception(@"Not a ITileComponentBuilder: " + o.GetType());
                }
                if (result.ContainsKey(def.Kind())) {
                    throw new Exception("Duplicate ITileComponentBuilder registered with kind '"
                        + def.Kind() + "' typed: " + def.GetType() + " and: " + result[def.Kind()].GetType());
                }
                result.Add(def.Kind(), def);
            }
            return result;
        }
        /// <summary>
        /// Applies the same checks for the IWeatherComponentBuilder list.
        /// </summary>
        private static Dictionary<string, IWeatherComponentBuilder> ProcessWeatherComponentBuilders(Dictionary<string, List<object>> builders) {
            Dictionary<string, IWeatherComponentBuilder> result = new Dictionary<string, IWeatherComponentBuilder>();
            List<object> defs = builders[typeof(IWeatherComponentBuilder).FullName];
            foreach(object o in defs) {
                if (o == null) {
                    throw new ArgumentNullException("One of the entries to builders is null.");
                }
                IWeatherComponentBuilder def = o as IWeatherComponentBuilder;
                if(def == null) {
                    throw new Exception(@"Not a IWeatherComponentBuilder: " + o.GetType());
                }
                if(result.ContainsKey(def.Kind())) {
                    throw new Exception("Duplicate IWeatherComponentBuilder registered with kind '"
                        + def.Kind() + "' typed: " + def.GetType() + " and: " + result[def.Kind()].GetType());
                }
                result.Add(def.Kind(), def);
            }
            return result;
        }

        /// <summary>
        /// Builds the whole context in dependency order: paths, core services, asset bundles, mods,
        /// patches, block list, builders, database construction, then optional resource loading,
        /// checks and bundle storage. Any exception stops the sequence partway, leaving some
        /// properties set and ResourcesInitialised false.
        /// </summary>
        public static void Initialize(GameContextInitFlags flags, string storageName) {
            // Properties.Initialize returns early once a content root is set, so only the first
            // call reads content_root.txt, and a root set through SetContentRoot is kept.
            Properties.Initialize();
            ReloadRevision++;

            bool reload = GameContextInitFlagsHelper.HasFlag(flags, GameContextInitFlags.Reload);
            bool revalidate = GameContextInitFlagsHelper.HasFlag(flags, GameContextInitFlags.Revalidate);
            bool skipResourceInits = GameContextInitFlagsHelper.HasFlag(flags, GameContextInitFlags.SkipResourceInits);
            bool client = GameContextInitFlagsHelper.HasFlag(flags, GameContextInitFlags.Client);
            bool storeBundle = GameContextInitFlagsHelper.HasFlag(flags, GameContextInitFlags.StoreBundle);

            // Without Reload, the previous context is fully disposed first, including
            // AssetBundleManager, which is rebuilt below. With Reload nothing is disposed here,
            // and every service except AssetBundleManager is replaced by a new instance.
            if(!reload) {
                Deinitialize();
            }

            Revalidate = revalidate;
            StoreBundle = storeBundle;

            // This check runs after the teardown, so a rejected flag combination leaves the
            // previous context already cleared.
            if(revalidate && skipResourceInits) {
                throw new Exception("Cannot revalidate but also skipResourceInitializations");
            }

            _storageName = storageName;

            RandomSource.StrongReseed();

            string fullContentRootPath, fullStoragePath;

            // Throws on an invalid storage name before any service below is created.
            ContentPath(_storageName, out fullContentRootPath, out fullStoragePath);

            SystemStatus = new SystemStatus();

            ContentLoader = new ContentLoader(fullContentRootPath, fullStoragePath);

            Resources = new ResourceManager();
            Patches = new PatchDatabase();
            Worker = new WorkerManager();

            // On reload the existing manager is reused, together with whatever it loaded before.
            if(!reload) {
                AssetBundleManager = new AssetBundleManager(fullContentRootPath);
                AssetBundleManager.Initialize(storeBundle);
            }

            // Mod files are set up before patches, the block list and the builder scan below.
            ModdingController = new ModdingController();
            ModdingController.InitilizeModFiles();

            Patches.Initialize(revalidate);

            // The block list is cleared and refilled from the "dlls" list in modblocklist.config
            // before Loader.Instance runs, so the scan sees the complete list. The blob is
            // released as soon as it has been read.
            Loader.ResetBlockList();

            var blocklist = BlobResourceLoader.FetchBlob(Resources, "modblocklist.config");
            foreach(var entry in blocklist.FetchList("dlls")) {
                Loader.RegisterBlockedDll(entry.GetString());
            }
            Blob.Deallocate(ref blocklist);

            // All four keys must be present before Loader.Instance runs, because each Process
            // method indexes its key directly.
            Dictionary<string, List<object>> builders = new Dictionary<string, List<object>>();
            builders.Add(typeof (IItemComponentBuilder).FullName, new List<object>());
            builders.Add(typeof (IComponentBuilder).FullName, new List<object>());
            builders.Add(typeof (ITileComponentBuilder).FullName, new List<object>());
            builders.Add(typeof (IWeatherComponentBuilder).FullName, new List<object>());

            Loader.Instance(builders);
            ItemComponentBuilders = ProcessItemComponentBuilders(builders);
            GeneralComponentBuilders = ProcessComponentBuilders(builders);
            TileComponentBuilders = ProcessTileComponentBuilders(builders);
            WeatherComponentBuilders = ProcessWeatherComponentBuilders(builders);

            // The mod hook runs once the builder tables exist and before any database is
            // constructed.
            ModdingController.GameContextInitializeInit();

            // Only constructors run here; the data itself is loaded in ResourceInitializations,
            // whose order differs from this one.
            CategoryDatabase = new CategoryDatabase();

            EntityFactory = new EntityFactory();
            GraphicalContextFlag = new GraphicalContextFlag(false);
            ColorCorrectionDatabase = new ColorCorrectionDatabase();
            ParticleDatabase = new ParticleDatabase();
            DockDatabase = new DockDatabase();
            // TileDatabase is the only constructor here that receives the client flag.
            TileDatabase = new TileDatabase(client);
            ItemDatabase = new ItemDatabase();
            AchievementDatabase = new AchievementDatabase();
            AnimationDatabase = new AnimationDatabase();
            SoundDatabase = new SoundDatabase();
            PlantDatabase = new PlantDatabase();
            ReactionDatabase = new ReactionDatabase();
            RecipeDatabase = new RecipeDatabase();
            FarmingDatabase = new FarmingDatabase();
            GatheringDatabase = new GatheringDatabase();
            EmoteDatabase = new EmoteDatabase();
            LightingWorker = new LightingWorker();
            WaypointDatabase = new WaypointDatabase();
            ExpressionDatabase = new ExpressionDatabase();
            EntityActionDatabase = new EntityActionDatabase();
            EffectDatabase = new EffectDatabase();
            PaletteDatabase = new PaletteDatabase();
            CharacterDesignDatabase = new CharacterDesignDatabase();
            TileStateDatabase = new TileStateDatabase();
            TreasureDatabase = new TreasureDatabase();
            FarmAnimalBehaviourDatabase = new FarmAnimalBehaviourDatabase();
            FarmAnimalDatabase = new FarmAnimalDatabase();
            MerchantDatabase = new MerchantDatabase();
            WeatherDatabase = new WeatherDatabase();
            NotificationDatabase = new NotificationDatabase();
            PetDatabase = new PetDatabase();
            TotemDatabase = new TotemDatabase();
            DialogueCommandsManager = new DialogueCommandsManager();
            DialogueDatabase = new DialogueDatabase();
            ValueImageDatabase = new ValueImageDatabase();
            MailDatabase = new MailDatabase();
            JournalQuestDatabase = new JournalQuestDatabase();
            ReputationDatabase = new ReputationDatabase();
            DornenorNetRelays = new DornenorNetRelays();
            CollectionDatabase = new CollectionDatabase();
            OnScreenGuidesDatabase = new OnScreenGuidesDatabase();

            // With SkipResourceInits the databases exist but hold no loaded data, and
            // ResourcesInitialised stays false. That is why the combination with revalidate is
            // rejected above.
            if(!skipResourceInits) {
                ResourceInitializations(revalidate, client, storeBundle);
            }
            // The tile state check runs after ResourceInitializations, which has already called
            // Validate when revalidating.
            if(revalidate) {
                TileDatabase.CheckTileStates();
            }
            // Voxel resources are validated before the bundle is written; on reload the bundle
            // belongs to the manager created by an earlier Initialize.
            if(storeBundle) {
                VoxelResourceLoader.Validate();
                AssetBundleManager.StoreBundle();
            }

            ModdingController.LogMods(fullContentRootPath);
        }

        /// <summary>
        /// Loads every database constructed by Initialize, so Initialize must have run first; it is
        /// public and can be called later after an Initialize with SkipResourceInits. The calls run
        /// in a fixed order between the mods' Before and After hooks. The Dock, Tile, Item,
        /// Expression and Achievement databases receive the negation of client as their second
        /// argument. DialogueCommandsManager, DornenorNetRelays and GraphicalContextFlag are
        /// constructed in Initialize but get no call here.
        /// </summary>
        public static void ResourceInitializations(bool revalidate, bool client, bool storeBundle) {

            ModdingController.GameContextInitializeBefore();

            // Colour correction, value images, palettes, sound and categories load before all the
            // other databases; add new databases after the ones they read from.
            ColorCorrectionDatabase.Initialize();
            ValueImageDatabase.Initialize();
            PaletteDatabase.Initialize();
            SoundDatabase.Initialize();
            CategoryDatabase.Initialize();

            ParticleDatabase.Initialize();
            AnimationDatabase.Initialize();
            EffectDatabase.Initialize();
            DockDatabase.Initialize(revalidate, !client);
            TileDatabase.Initialize(revalidate, !client, storeBundle);
            ItemDatabase.Initialize(revalidate, !client);
            PlantDatabase.Initialize(revalidate);
            FarmingDatabase.Initialize();
            GatheringDatabase.Initialize();
            EmoteDatabase.Initialize(revalidate);
            LightingWorker.Initialize();
            WaypointDatabase.Initialize();
            ExpressionDatabase.Initialize(revalidate, !client);
            EntityFactory.Initialize();
            EntityActionDatabase.Initialize();
            TileStateDatabase.Initialize();
            CharacterDesignDatabase.Initialize(revalidate);
            ReactionDatabase.Initialize(revalidate);
            RecipeDatabase.Initialize(revalidate);
            PetDatabase.Initialize();
            TreasureDatabase.Initialize(revalidate);
            FarmAnimalBehaviourDatabase.Initialize();
            FarmAnimalDatabase.Initialize();
            MerchantDatabase.Initialize(revalidate);
            WeatherDatabase.Initialize();
            NotificationDatabase.Initialize();
            TotemDatabase.Initialize(revalidate);
            AchievementDatabase.Initialize(revalidate, !client);
            ReputationDatabase.Initialize();
            MailDatabase.Initialize();
            JournalQuestDatabase.Initialize();
            DialogueDatabase.Initialize(revalidate);
            CollectionDatabase.Initialize();
            OnScreenGuidesDatabase.Initialize();
            // Validation runs before the After hook, so mods see data that has already been
            // checked.
            if(revalidate) {
                Validate(client);
            }

            ModdingController.GameContextInitializeAfter();

            // Set last, so an exception anywhere above leaves the flag false.
            ResourcesInitialised = true;
        }

        /// <summary>
        /// Cross-checks the loaded data of nine databases. ResourceInitializations calls it only
        /// when revalidating, after every database has loaded.
        /// </summary>
        public static void Validate(bool client) {
            PlantDatabase.Validate();
            EmoteDatabase.Validate();
            FarmAnimalDatabase.Validate();
            MerchantDatabase.Validate();
            WeatherDatabase.Validate();
            PetDatabase.Validate();
            TreasureDatabase.Validate();
            TileDatabase.Validate();
            OnScreenGuidesDatabase.Validate();
        }

        /// <summary>
        /// Disposes services in a fixed order and sets each property to null. The null checks make
        /// a repeated call, or a call before any Initialize, do nothing beyond bumping
        /// ReloadRevision. Initialize calls it with the default reload of false, which also drops
        /// AssetBundleManager.
        /// </summary>
        public static void Deinitialize(bool reload = false) {
            ReloadRevision++;
            ResourcesInitialised = false;

            // The mods' teardown hook runs before any database or worker is disposed, and the
            // controller is cleared right after it.
            if(ModdingController != null) {
                ModdingController.GameContextDeinitialize();
                ModdingController = null;
            }

            if(ValueImageDatabase != null) {
                ValueImageDatabase.Dispose();
                ValueImageDatabase = null;
            }

            // DialogueDatabase is shut down with Deinitialize instead of Dispose.
            if(DialogueDatabase != null) {
                DialogueDatabase.Deinitialize();
                DialogueDatabase = null;
            }

            if(EntityActionDatabase != null) {
                EntityActionDatabase.Dispose();
                EntityActionDatabase = null;
            }
            if(EffectDatabase != null) {
                EffectDatabase.Dispose();
                EffectDatabase = null;
            }
            if(TileStateDatabase != null) {
                TileStateDatabase.Dispose();
                TileStateDatabase = null;
            }

            if(LightingWorker != null) {
                LightingWorker.Dispose();
                LightingWorker = null;
            }
            if (Worker != null) {
                Worker.Dispose();
                Worker = null;
            }
            if (Resources != null) {
                Resources.Dispose();
                Resources = null;
            }
            if (SystemStatus != null) {
                SystemStatus.Dispose();
                SystemStatus = null;
            }

            if(ModdingController != null) {
                ModdingController.Dispose();
                ModdingController = null;
            }
            if(FarmAnimalBehaviourDatabase != null) {
                FarmAnimalBehaviourDatabase.Dispose();
                FarmAnimalBehaviourDatabase = null;
            }
            if(FarmAnimalDatabase != null) {
                FarmAnimalDatabase.Dispose();
                FarmAnimalDatabase = null;
            }
            if(PetDatabase != null) {
                PetDatabase.Dispose();
                PetDatabase = null;
            }
            if (TotemDatabase != null) {
                TotemDatabase.Dispose();
                TotemDatabase = null;
            }
            if(MerchantDatabase != null) {
                MerchantDatabase.Dispose();
                MerchantDatabase = null;
            }
            if(WeatherDatabase != null) {
                WeatherDatabase.Dispose();
                WeatherDatabase = null;
            }

            if (SoundDatabase != null) {
                SoundDatabase.Dispose();
                SoundDatabase = null;
            }
            if (ParticleDatabase != null) {
                ParticleDatabase.Dispose();
                ParticleDatabase = null;
            }
            if (AchievementDatabase != null) {
                AchievementDatabase.Dispose();
                AchievementDatabase = null;
            }
            if (TileDatabase != null) {
                TileDatabase.Dispose();
                TileDatabase = null;
            }
            if(ItemDatabase != null) {
                ItemDatabase.Dispose();
                ItemDatabase = null;
            }
            if(EmoteDatabase != null) {
                EmoteDatabase.Dispose();
                EmoteDatabase = null;
            }

            if(MailDatabase != null) {
                MailDatabase.Dispose();
                MailDatabase = null;
            }

            if(PlantDatabase != null) {
                PlantDatabase.Dispose();
                PlantDatabase = null;
            }

            if(CharacterDesignDatabase != null) {
                CharacterDesignDatabase.Dispose();
                CharacterDesignDatabase = null;
            }

            if(RecipeDatabase != null) {
                RecipeDatabase.Dispose();
                RecipeDatabase = null;
            }

            if(ReactionDatabase != null) {
                ReactionDatabase.Dispose();
                ReactionDatabase = null;
            }

            if(CollectionDatabase != null) {
                CollectionDatabase.Dispose();
                CollectionDatabase = null;
            }

            if(OnScreenGuidesDatabase != null) {
                OnScreenGuidesDatabase.Dispose();
                OnScreenGuidesDatabase = null;
            }

            // Patches is the last service disposed, after every database.
            if (Patches != null) {
                Patches.Dispose();
                Patches = null;
            }

            // These services are only set to null and get no Dispose call.
            DialogueCommandsManager = null;
            ContentLoader = null;
            ExpressionDatabase = null;
            EntityFactory = null;
            DockDatabase = null;
            ColorCorrectionDatabase = null;
            AnimationDatabase = null;
            FarmingDatabase = null;
            GatheringDatabase = null;
            EntityActionDatabase = null;
            EffectDatabase = null;
            PaletteDatabase = null;
            TileStateDatabase = null;
            TreasureDatabase = null;
            CategoryDatabase = null;
            NotificationDatabase = null;
            JournalQuestDatabase = null;
            ReputationDatabase = null;
            DornenorNetRelays = null;
            WaypointDatabase = null;
            // When reload is true, the bundle manager stays alive for the next Initialize to
            // reuse.
            if(!reload) {
                AssetBundleManager = null;
            }
        }
    }
}
