/*
 * Holds every client-side subsystem in a static property and controls their lifetime together with
 * GameContext. Initialize brings up GameContext with the Client flag and creates the subsystems.
 * It then runs the modding hook, the optional resource setup and tip loading, and initializes the
 * subsystems in a fixed order. Deinitialize disposes them and clears the references before tearing
 * down GameContext and, last, the GPU resources. Reload runs both with the reload flag, which
 * keeps the browser core and platform manager alive across the cycle; the chunk renderer is
 * created per session through StartChunkRenderer.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Browser;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Mumble;
using Dornenor.Particles;
using Dornenor.Peripherals;
using Dornenor.Platform;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Sky;
using Dornenor.Sound;
using Dornenor.Trace;
using Dornenor.Translation;
using Dornenor.Weather;

#endregion

namespace Dornenor {

	public static class ClientContext {
		/// <summary>
		/// Remembered so that Reload can pass the same value back into Initialize.
		/// </summary>
		private static bool _disablePlatform;

		public static ChunkRenderer ChunkRenderer { get; private set; }
		public static UniverseRenderer UniverseRenderer { get; private set; }
		public static EntityRenderer EntityRenderer { get; private set; }
		public static OverlayRenderer OverlayRenderer { get; private set; }
		public static SkyBoxRenderer SkyBoxRenderer { get; private set; }
		public static GpuResources GpuResources { get; private set; }
		public static SoundManager SoundManager { get; private set; }
		public static ParticleManager ParticleManager { get; private set; }
		public static OptionProcessor OptionProcessor { get; private set; }
		public static WebOverlayRenderer WebOverlayRenderer { get; private set; }
		public static NameTagRenderer NameTagRenderer { get; private set; }
		public static OverlayController OverlayController { get; private set; }
		public static MumblePositionalAudioProvider MumblePositionalAudioProvider { get; private set; }
		public static PlatformManager PlatformManager { get; private set; }
		public static PlayerFacade PlayerFacade { get; private set; }
		public static LastPlayedCharacterStorage LastPlayedCharacter { get; private set; }
		public static UserInput UserInput { get; private set; }
		public static OptionsStorage OptionsStorage { get; private set; }
		public static BrowserCore BrowserCore { get; private set; }

		/// <summary>
		/// Neither Initialize nor Deinitialize touches this list, so its contents survive reloads.
		/// </summary>
		public static readonly List<ResolutionOption> SupportedResolutions = new List<ResolutionOption>();

		public static LocalServerManager LocalServerManager { get; private set; }
		public static InputSource InputSource { get; private set; }
		public static ItemRendererManager ItemRendererManager { get; private set; }
		public static LanguageDatabase LanguageDatabase { get; private set; }
		public static WeatherRenderer WeatherRenderer { get; private set; }
		public static LagThresholdEstimator ServerLagEstimator { get; private set; }
		public static SingleplayerWorldDatabase WorldDatabase { get; private set; }
		public static TextToSpeechDatabase TextToSpeechDatabase { get; private set; }
		public static PeripheralsManager PeripheralsManager { get; private set; }
		public static ShippingUnlockDatabaseClient UnlockDatabase { get; private set; }

		public static string[] NightTransitionTipCodes { get; private set; }
		public static bool IsSinglePlayer = false;

		/// <summary>
		/// Starts at 0 and goes up by one on each Reload, between teardown and rebuild.
		/// </summary>
		public static int ReloadRevision { get; private set; }

		/// <summary>
		/// Example: Initialize(true, false) passes SkipResourceInits | Client to GameContext, and
		/// Reload passes Reload | Client.
		/// </summary>
		public static void Initialize(bool skipResourceInitializations, bool disableSteam, bool reload = false) {
			GameContextInitFlags flags = (reload ? GameContextInitFlags.Reload : GameContextInitFlags.None);
			if(skipResourceInitializations) {
				flags |= GameContextInitFlags.SkipResourceInits;
			}
			// GameContext is set up before anything else because later steps read its resources,
			// asset bundles and modding controller.
			GameContext.Initialize(flags | GameContextInitFlags.Client, null);
			_disablePlatform = disableSteam;

			// Created only on the first initialization; Deinitialize(true) leaves these two alive,
			// so a reload reuses them.
			if(!reload) {
				using(new TraceScope(TraceKeys.BrowserCoreInitialization)) {
					BrowserCore = new BrowserCore();
					BrowserCore.Initialize();
				}

				using(new TraceScope(TraceKeys.StreamInitialization)) {
					PlatformManager = new PlatformManager(_disablePlatform);
				}
			}
			// Every subsystem is constructed before any of them is initialized below.
			GpuResources = new GpuResources();
			UniverseRenderer = new UniverseRenderer();
			EntityRenderer = new EntityRenderer();
			OverlayRenderer = new OverlayRenderer();
			SkyBoxRenderer = new SkyBoxRenderer();
			ParticleManager = new ParticleManager();
			OptionProcessor = new OptionProcessor();
			SoundManager = new SoundManager();
			WebOverlayRenderer = new WebOverlayRenderer();
			NameTagRenderer = new NameTagRenderer();
			OverlayController = new OverlayController();
			MumblePositionalAudioProvider = new MumblePositionalAudioProvider();
			PlayerFacade = new PlayerFacade();
			LastPlayedCharacter = new LastPlayedCharacterStorage();
			UserInput = new UserInput();
			OptionsStorage = new OptionsStorage();
			LocalServerManager = new LocalServerManager();
			InputSource = new InputSource();
			ItemRendererManager = new ItemRendererManager();
			LanguageDatabase = new LanguageDatabase();
			WeatherRenderer = new WeatherRenderer();
			ServerLagEstimator = new LagThresholdEstimator();
			WorldDatabase = new SingleplayerWorldDatabase();
			TextToSpeechDatabase = new TextToSpeechDatabase();
			PeripheralsManager = new PeripheralsManager();
			UnlockDatabase = new ShippingUnlockDatabaseClient();

			// Runs after every subsystem object exists but before any of their Initialize calls.
			GameContext.ModdingController.ClientContextInitializeBefore();

			// When skipped, ResourceIntializations, including the modding after-hook, does not run
			// here; the method is public, so it can be called later.
			if(!skipResourceInitializations) {
				ResourceIntializations();
			}

			Blob gameplayTips = BlobResourceLoader.FetchBlob(GameContext.Resources, "gameplayTips.config");
			// ToArray forces the lazy Select before the blob is deallocated on the next line;
			// without it, the codes would be read from a freed blob.
			NightTransitionTipCodes = gameplayTips.GetList("tipCodes")
					.Select(x => x.GetString()).ToArray();
			Blob.Deallocate(ref gameplayTips);

			PeripheralsManager.Initialize();
			LanguageDatabase.Initialize(false);
			InputSource.Initialize();
			UserInput.Initialize();
			OverlayController.Initialize();
			WorldDatabase.Initialize();
			SoundManager.Initialize();
			MumblePositionalAudioProvider.Initialize();
			LocalServerManager.Initialize();
			SkyBoxRenderer.Initialize();
			PostInitialization();
		}

		public static void ResourceIntializations() {
			WeatherRenderer.Initialize();
			TextToSpeechDatabase.Initialize();
			GameContext.ModdingController.ClientContextInitializeAfter();
		}

		public static void PostInitialization() {
			GameContext.CharacterDesignDatabase.ClearAllAccessoryItemCaches();
		}

		/// <summary>
		/// Every dispose is null-checked, so this works after a partial Initialize or a second
		/// call. Only some subsystems are disposed; the rest just have their references cleared. On
		/// reload, the browser core and platform manager are neither disposed nor cleared.
		/// </summary>
		public static void Deinitialize(bool reload = false) {

			// The modding controller is told first, while the subsystems are still alive.
			if(GameContext.ModdingController != null) {
				GameContext.ModdingController.ClientContextDeinitialize();
			}

			if(TextToSpeechDatabase != null) {
				TextToSpeechDatabase.Dispose();
			}

			if (OverlayRenderer != null) {
				OverlayRenderer.Dispose();
			}

			if (SkyBoxRenderer != null) {
				SkyBoxRenderer.Dispose();
			}

			if (ChunkRenderer != null) {
				ChunkRenderer.Dispose();
			}

			if (ParticleManager != null) {
				ParticleManager.Dispose();
			}

			if (NameTagRenderer != null) {
				NameTagRenderer.Dispose();
			}

			if(WebOverlayRenderer != null) {
				WebOverlayRenderer.Dispose();
			}

			if (MumblePositionalAudioProvider != null) {
				MumblePositionalAudioProvider.Dispose();
			}

			if(UserInput != null) {
				UserInput.Dispose();
			}

			if(LocalServerManager != null) {
				LocalServerManager.Dispose();
			}

			if(InputSource != null) {
				InputSource.Dispose();
			}

			if(ItemRendererManager != null) {
				ItemRendererManager.Dispose();
			}

			if(WeatherRenderer != null) {
				WeatherRenderer.Dispose();
			}
			if(SoundManager != null) {
				SoundManager.Dispose();
			}
			// The value image database is reached through GameContext but is disposed here, before
			// GameContext.Deinitialize runs.
			if (GameContext.ValueImageDatabase != null) {
				GameContext.ValueImageDatabase.Dispose();
			}
			if (PeripheralsManager != null) {
				PeripheralsManager.Dispose();
			}
			if(!reload) {
				if(BrowserCore != null) {
					BrowserCore.Dispose();
				}
				if (PlatformManager != null) {
					PlatformManager.Dispose();
				}
				BrowserCore = null;
				PlatformManager = null;
			}
			ChunkRenderer = null;
			UniverseRenderer = null;
			EntityRenderer = null;
			OverlayRenderer = null;
			SkyBoxRenderer = null;
			SoundManager = null;
			ParticleManager = null;
			OptionProcessor = null;
			WebOverlayRenderer = null;
			NameTagRenderer = null;
			OverlayController = null;
			MumblePositionalAudioProvider = null;
			PlayerFacade = null;
			LastPlayedCharacter = null;
			UserInput = null;
			OptionsStorage = null;
			LocalServerManager = null;
			InputSource = null;
			ItemRendererManager = null;
			LanguageDatabase = null;
			WeatherRenderer = null;
			WorldDatabase = null;
			TextToSpeechDatabase = null;
			PeripheralsManager = null;
			UnlockDatabase = null;
			NightTransitionTipCodes = null;
			// GPU resources are released only after GameContext is deinitialized, which makes them
			// the last thing torn down.
			GameContext.Deinitialize(reload);
			if (GpuResources != null) {
				GpuResources.Dispose();
			}
			GpuResources = null;
		}

		/// <summary>
		/// Throws before any teardown if there is no modding controller. The controller is checked
		/// again after Initialize because GameContext was rebuilt, and the after-hook is called on
		/// whatever instance it now holds.
		/// </summary>
		public static void Reload() {
			Logger.WriteLine("Reloading ClientContext");
			if(GameContext.ModdingController == null) {
				throw new NullReferenceException("GameContext.ModdingController");
			}
			GameContext.ModdingController.ClientContextReloadBefore();
			Deinitialize(true);
			ReloadRevision++;
			Initialize(false, _disablePlatform, true);

			if(GameContext.ModdingController == null) {
				throw new NullReferenceException("GameContext.ModdingController");
			}
			GameContext.ModdingController.ClientContextReloadAfter();
			Logger.WriteLine("Done reloading ClientContext");
		}

		/// <summary>
		/// Throws if a chunk renderer already exists, so ClearCaches or Deinitialize has to dispose
		/// the previous one first.
		/// </summary>
		public static void StartChunkRenderer() {
			if(ChunkRenderer != null) throw new Exception("Chunk renderer was not null. Did we not dispose of it?");
			ChunkRenderer = new ChunkRenderer();
		}

		/// <summary>
		/// Disposes and clears only the chunk renderer, which lets StartChunkRenderer run again.
		/// </summary>
		public static void ClearCaches() {
			if(ChunkRenderer != null) {
				ChunkRenderer.Dispose();
				ChunkRenderer = null;
			}
		}

		/// <summary>
		/// Resets per-session state without disposing anything. Each call is skipped when its
		/// subsystem is null, so this is harmless before Initialize.
		/// </summary>
		public static void CleanupOldSession() {
			if(GameContext.ModdingController != null)
					GameContext.ModdingController.CleanupOldSession();
			if(NameTagRenderer != null)
				NameTagRenderer.Cleanup();
			if(ParticleManager != null)
				ParticleManager.Cleanup();
			if(OverlayController != null)
				OverlayController.CleanupOldSession();
		}
	}

	public static class GameContextInitFlagsHelper {
		/// <summary>
		/// True only when every bit of accessFlag is set in value. Example: Client | Reload checked
		/// against Reload gives true; checked against Reload | SkipResourceInits it gives false.
		/// </summary>
		public static bool HasFlag(GameContextInitFlags value, GameContextInitFlags accessFlag) {
			return (value & accessFlag) == accessFlag;
		}
	}
}
