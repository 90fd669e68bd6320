/*
 * Runs a fishing rod as a sequence of server-side steps that share the private `_state` field, so
 * each step only acts when the earlier ones have moved `_state` on. `Hit` picks the looked-at tile
 * and a catch, and schedules a random bite time. `CastSuccess` records where the bobber sits,
 * `Wait` holds until the bite time, and `Hook` tells the player. `StartReel` sends a randomized
 * catching description to the client, `SetFishingResult` records the outcome, `Catch` drops the
 * fish, and `End` resets. `RodStateLogic` holds the bobber data that is saved with the item and
 * read by the renderer; `Update` copies the "wasRodCast" action cookie into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Sky;
using Dornenor.Tiles;

namespace Dornenor.Items.Gathering.Rod {
	internal sealed class RodTool : Item {
		private readonly RodToolBuilder _builder;
		private readonly List<ItemConfiguration> _fishables;
		/// <summary>
		/// Absolute step at which `Wait` reports a bite; `Hit` sets it from the current step plus a
		/// random offset.
		/// </summary>
		private Timestep _waitTime;
		/// <summary>
		/// Progress of the fishing sequence; see the enum below for which method moves it to which
		/// value.
		/// </summary>
		private FishingState _state;
		private CatchingData _catchingData;
		/// <summary>
		/// First stack of the catch list chosen in `Hit`; `Catch` drops it and counts it in the
		/// statistics.
		/// </summary>
		private ItemStack _fish;
		/// <summary>
		/// Set by `Hit` to the x/z centre of the hit tile, lifted to its top; cast effects, the
		/// catch effect and the dropped fish are all placed relative to it.
		/// </summary>
		private Vector3D _effectLocation;
		internal RodStateLogic StateLogic { get; private set; }

		public ParticleSource ParticleSource;
		public bool ParticleSourceReady;

		/// <summary>
		/// The component's wait seconds are multiplied by this before being added to a step value.
		/// </summary>
		private const int TicksPerSecond = 1000000;

		/// <summary>
		/// Action cookie key: `Update` copies its value into `StateLogic.WasCast`, and `HideRodUi`
		/// clears it.
		/// </summary>
		public const string WasCastCookieParam = "wasRodCast";
		public const string DisallowCancelFishing = "disallowCancelFishing";

		/// <summary>
		/// The fishable item configurations are fetched once here and reused by
		/// `TryResolveMainInteractVerb` on every call.
		/// </summary>
		public RodTool(RodToolBuilder builder) : base(builder.Kind()) {
			_builder = builder;
			_fishables = GameContext.ItemDatabase.GetFishableGatherables();
			_state = FishingState.None;
		}

		/// <summary>
		/// Measures from the entity position to `HitLocation`, which is the tile's corner rather
		/// than its centre, and needs a strictly smaller distance than `UseableRange`.
		/// </summary>
		internal bool IsWithinDistance(Entity entity) {
			var distance = entity.Physics.Position - StateLogic.HitLocation;
			var dl = distance.Length();
			return dl < UseableRange();
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			StateLogic.StoreBobber(blob);
		}

		/// <summary>
		/// A null configuration is rebuilt from the blob. On the first restore `StateLogic` is
		/// created with default bobber fields; on later restores, such as a spare reused by the
		/// builder, the bobber fields are read back from the blob.
		/// </summary>
		public override void Restore(ItemConfiguration configuration, Blob blob) {
			if (configuration == null) {
				configuration = new ItemConfiguration(blob, false, false);
			}

			base.Restore(configuration, blob);

			if (StateLogic == null) {
				StateLogic = new RodStateLogic {
					Component = Configuration.Components.Get<FishingComponent>()
				};
			} else {
				StateLogic.RestoreBobber(blob);
			}
		}

		/// <summary>
		/// Does nothing without an action facade. A change in the cast cookie marks the inventory
		/// for storage, so `Store` writes the new bobber state.
		/// </summary>
		public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade) {
			if (entity.Logic.ActionFacade == null) {
				return;
			}

			var wasCasting = StateLogic.WasCast;
			var isCasting = entity.Logic.ActionFacade.GetActionCookie(WasCastCookieParam, false);
			StateLogic.WasCast = isCasting;

			if (wasCasting != isCasting) {
				entity.Inventory.ItemStoreNeedsStorage();
			}
			// Leaving the range while cast sets `Finished`, which makes `Wait` and `Catch` return
			// false until `End` resets it.
			if (isCasting && !IsWithinDistance(entity)) {
				_state = FishingState.Finished;
			}
		}

		/// <summary>
		/// Only the main button queues the rod action; the alt state is ignored here.
		/// </summary>
		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) {
				entity.Logic.ActionFacade.NextAction(RodEntityAction.KindCode());
			}
		}

		public bool Hit(Entity entity, EntityUniverseFacade facade) {
			Vector3I hitLocation;
			Vector3I previousHitLocation;
			if (!entity.Logic.ItemFacade.LookingAtTile(out hitLocation, out previousHitLocation)) {
				return false;
			}

			Tile lookingAtTile;
			if (!facade.ReadTile(hitLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookingAtTile)) {
				return false;
			}

			// Stored before the range check because `IsWithinDistance` reads it; it stays set even
			// when the cast is rejected.
			StateLogic.HitLocation = hitLocation.ToVector3D();

			if (!IsWithinDistance(entity)) {
				// Only the too-far case resets the state; the other failures leave `_state` as it
				// was, and non-player entities get no notification.
				_state = FishingState.None;
			
				var player = entity.PlayerEntityLogic;
				if (player == null) {
					return false;
				}

				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.fishing.tooFarAway", entity.Step, NotificationParams.EmptyParams, false);
				player.ShowNotification(notification);
				return false;
			}

			// `fishing` may be null here; then no pool override is passed and the catching speed
			// is 1.
			var fishing = Configuration.Components.GetOrDefault<FishingComponent>();
			string fishPoolOverride = null;
			if (fishing != null) {
				fishPoolOverride = fishing.FishPoolOverride;
			}

			var catchList = GetCatch(lookingAtTile.Configuration.Code, facade, entity, fishPoolOverride);
			if (catchList == null || catchList.Count <= 0) {
				var player = entity.PlayerEntityLogic;
				if (player == null) {
					return false;
				}

				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.fishing.noFish", entity.Step, NotificationParams.EmptyParams, false);
				player.ShowNotification(notification);
				return false;
			}

			_fish = catchList.First();

			var cc = _fish.Item.Configuration.Components.Get<GatherableComponent>();
			if (fishing != null) {
				// `CatchingData` divides all its timings by this speed, so a speed of 2 halves
				// every window.
				_catchingData = new CatchingData(GameContext.RandomSource, cc.Fishing.Size, fishing.FishingSpeed);
			} else {
				_catchingData = new CatchingData(GameContext.RandomSource, cc.Fishing.Size, 1);
			}

			_state = FishingState.Waiting;

			// The offset lies between the component's min and max wait, scaled; for example, Min 5
			// and Max 15 give an offset of about 5,000,000 to 15,000,000 added to the current
			// step.
			var waitTimeSeconds = GameContext.RandomSource.Next(StateLogic.Component.MinWaitSeconds * TicksPerSecond, StateLogic.Component.MaxWaitSeconds * TicksPerSecond);
			_waitTime = new Timestep(facade.Step.Step + waitTimeSeconds);

			_effectLocation = StateLogic.HitLocation + new Vector3D(0.5, 1.0 + lookingAtTile.Configuration.TopOffset, 0.5);
			return true;
		}

		/// <summary>
		/// Plays the cast effect at `_effectLocation`, so `Hit` must have run first; the effect is
		/// gated on the component's `Indicator` being non-empty. `CastLocation` is the tile's x/z
		/// centre one unit up, and the tile's top offset is kept separately so the renderer can bob
		/// the bobber around it.
		/// </summary>
		public bool CastSuccess(Entity entity, EntityUniverseFacade facade) {
			var t = GetComponents().Get<FishingComponent>();
			if (!string.IsNullOrEmpty(t.Indicator)) {
				TriggerEffect(entity, StateLogic.Component.CastEffect, StateLogic.Component.CastSoundGroup);
			}
			var p = new Vector3I((int)StateLogic.HitLocation.X, (int)StateLogic.HitLocation.Y, (int)StateLogic.HitLocation.Z);
			Tile tile;
			if (!facade.ReadTile(p, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
				return false;
			}

			StateLogic.CastLocation = StateLogic.HitLocation + new Vector3D(0.5, 1.0, 0.5);
			StateLogic.CastTopOffset = tile.Configuration.TopOffset;

			return true;
		}

		/// <summary>
		/// Returns true only on the call that moves the state to `Hooking`; any state except
		/// `Finished` is accepted.
		/// </summary>
		public bool Wait(Entity entity, EntityUniverseFacade facade) {
			if (_state == FishingState.Finished) {
				return false;
			}

			var step = facade.Step;
			var hasGamePaused = facade.IsGamePaused();

			// While paused, a wait time more than MaxWaitSeconds beyond the current step is pulled
			// back to that step. With step 100,000,000 and Max 15, a wait time of 120,000,000
			// becomes 100,000,000, so the bite comes as soon as the game resumes.
			if (hasGamePaused) {
				if (step < _waitTime - StateLogic.Component.MaxWaitSeconds * TicksPerSecond) {
					_waitTime = step;
				}
			}

			if (hasGamePaused || step < _waitTime) {
				return false;
			}

			_state = FishingState.Hooking;
			return true;
		}

		/// <summary>
		/// Skips only when both names are empty; either one alone is still emitted at
		/// `_effectLocation`.
		/// </summary>
		private void TriggerEffect(Entity entity, string particles, string sound) {
			if (particles.IsNullOrEmpty() && sound.IsNullOrEmpty()) {
				return;
			}
			Effects.BaseEffects.EmitParticlesAndSounds(entity, _effectLocation, particles, sound);
		}
		
		/// <summary>
		/// Non-player entities get neither the notification nor the reel effect.
		/// </summary>
		public void Hook(Entity entity) {
			var player = entity.PlayerEntityLogic;
			if (player == null) {
				return;
			}

			var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.fishing.fishHooked", entity.Step, NotificationParams.EmptyParams, false);
			player.ShowNotification(notification);
			TriggerEffect(entity, StateLogic.Component.ReelEffect, StateLogic.Component.ReelSoundGroup);
		}

		/// <summary>
		/// Acts only in `Hooking`, and a non-player entity stays in `Hooking`. The catching data is
		/// serialized into a new blob and sent with a Show command; the state then waits in
		/// `Catching` for `SetFishingResult`.
		/// </summary>
		public void StartReel(Entity entity, EntityUniverseFacade facade) {
			if (!(_state == FishingState.Hooking)) {
				return;
			}

			var player = entity.PlayerEntityLogic;
			if (player == null) {
				return;
			}

			var data = BlobAllocator.Blob(true);
			_catchingData.Store(data);

			facade.AddFishingCommand(entity.Id, new FishingManager.FishingData {
				Command = FishingManager.FishingCommand.Show,
				Data = data,
			});

			_state = FishingState.Catching;
		}

		/// <summary>
		/// Ignored outside `Catching`. Success leads to `Caught` (read by `IsCaught`); failure
		/// leads to `Finished` and, for players, a got-away notification.
		/// </summary>
		public void SetFishingResult(Entity entity, bool success) {
			if (!(_state == FishingState.Catching)) {
				return;
			}

			var player = entity.PlayerEntityLogic;
			if (player != null) {
				if (!success) {
					var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.fishing.fishGotAway", entity.Step, NotificationParams.EmptyParams, false);
					player.ShowNotification(notification);
				}
			}

			_state = success ? FishingState.Caught : FishingState.Finished;
		}

		public bool IsCaught() {
			return _state == FishingState.Caught;
		}

		/// <summary>
		/// Proceeds from any state but `Finished`, and sets `Finished` first so a second call
		/// returns false. The catch effect needs the tile at `HitLocation` to be readable and sits
		/// 0.25 above `_effectLocation`. The fish is dropped 0.5 above it, moving upward, with a
		/// pickup attempt.
		/// </summary>
		public bool Catch(Entity entity, EntityUniverseFacade facade) {
			if (_state == FishingState.Finished) {
				return false;
			}

			_state = FishingState.Finished;

			var fishing = GetComponents().Get<FishingComponent>();
			if (!string.IsNullOrEmpty(fishing.CatchEffect) || !string.IsNullOrEmpty(fishing.CatchSoundGroup)) {
				var p = new Vector3I((int)StateLogic.HitLocation.X, (int)StateLogic.HitLocation.Y, (int)StateLogic.HitLocation.Z);
				Tile tile;
				if (facade.ReadTile(p, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					Effects.BaseEffects.EmitParticlesAndSounds(entity, _effectLocation + Vector3D.UnitY * 0.25, fishing.CatchEffect, fishing.CatchSoundGroup);
				}
			}

			var player = entity.PlayerEntityLogic;
			if (player != null) {
				facade.AddFishingCommand(entity.Id, new FishingManager.FishingData {
					Command = FishingManager.FishingCommand.Hide,
					Data = null,
				});
			}

			Entities.ItemEntityBuilder.SpawnDroppedItem(entity, facade, _fish, _effectLocation + Vector3D.UnitY * 0.5, Vector3D.UnitY, Vector3D.UnitY, Entities.SpawnDroppedFlags.AchievementValid | Entities.SpawnDroppedFlags.SpawnJitter | Entities.SpawnDroppedFlags.AttemptPickup, -1, 0.0);
			ServerContext.Statistics.UpdateStatistic(_fish.Item, Statistic.FishCaught, 1);

			return true;
		}

		/// <summary>
		/// Turns `Finished` back into `None` so the next `Hit` starts cleanly; the rod UI is hidden
		/// in every state.
		/// </summary>
		public void End(Entity entity, EntityUniverseFacade facade) {
			if (_state == FishingState.Finished) {
				_state = FishingState.None;
			}
			HideRodUi(entity, facade);
		}

		private static List<ItemStack> GetCatch(string tileCode, EntityUniverseFacade facade, Entity catcher, string fishPoolOverride) {
			return GameContext.TreasureDatabase.SpawnFishable(tileCode, facade, catcher, fishPoolOverride);
		}

		public bool IsFinished() {
			return _state == FishingState.Finished;
		}

		/// <summary>
		/// Does nothing unless the cast cookie is set. Otherwise it marks the inventory for
		/// storage, sends Hide to players and clears the cookie, which `Update` then copies into
		/// `WasCast`.
		/// </summary>
		public static void HideRodUi(Entity entity, EntityUniverseFacade facade) {
			var isCasting = entity.Logic.ActionFacade.GetActionCookie(WasCastCookieParam, false);
			if (!isCasting) {
				return;
			}
			entity.Inventory.ItemStoreNeedsStorage();
			var player = entity.PlayerEntityLogic;
			if (player != null) {
				facade.AddFishingCommand(entity.Id, new FishingManager.FishingData {
					Command = FishingManager.FishingCommand.Hide,
					Data = null,
				});
			}

			entity.Logic.ActionFacade.SetActionCookie(WasCastCookieParam, false);
		}

		public override Components GetComponents() {
			return Configuration.Components;
		}

		/// <summary>
		/// `Hit` sets `Waiting`, `Wait` sets `Hooking`, `StartReel` sets `Catching`,
		/// `SetFishingResult` sets `Caught` or `Finished`, `Catch` sets `Finished`, and `End` turns
		/// `Finished` into `None`.
		/// </summary>
		private enum FishingState {
			None,
			Waiting,
			Hooking,
			Catching,
			Caught,
			Finished
		}

		/// <summary>
		/// Copies only the configuration and clears `ParticleSourceReady`, so the renderer rebuilds
		/// the particle source for the new configuration.
		/// </summary>
		protected override void AssignFrom(Item item) {
			var t = (RodTool)item;
			Configuration = t.Configuration;
			ParticleSourceReady = false;
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer.ReadyRenderer(this);
		}

		public override bool PlacementTilePreview(Client.AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		public override bool Same(Item item) {
			return (item is RodTool) && item.GetItemCode() == GetItemCode();
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		public override bool TryResolveAltInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			if (base.TryResolveAltInteractVerb(entity, facade, location, lookedAtTile, out verb)) {
				return true;
			}

			// The cancel hint is offered only while a cast is shown, and only if the base class
			// offered no verb.
			if (!StateLogic.WasCast) {
				return false;
			}

			verb = Constants.ControlHintVerbCancel;
			return true;
		}

		/// <summary>
		/// Offers the rod's verb only when not cast and when at least one fishable matches the
		/// season, time of day, looked-at tile and weather; the first match ends the search.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = null;

			if (StateLogic.WasCast) {
				return false;
			}

			if (_fishables == null || _fishables.Count <= 0) {
				return false;
			}

			var cycle = facade.DayNightCycle();

			foreach (var item in _fishables) {
				var gc = item.Components.Get<GatherableComponent>();

				if (!SeasonHelper.HasFlag(gc.Fishing.Seasons, SeasonHelper.FromInt(cycle.GetSeason()))) {
					continue;
				}

				var phase = cycle.Phase;

				// If X < Y, the window is the inclusive range from X to Y. Otherwise it wraps past
				// the end of the cycle: with X=0.8 and Y=0.2, phase 0.5 is skipped while 0.9 and
				// 0.1 match.
				if (gc.Fishing.DayTimePeriod.X < gc.Fishing.DayTimePeriod.Y) {
					if (phase > gc.Fishing.DayTimePeriod.Y || phase < gc.Fishing.DayTimePeriod.X) {
						continue;
					}
				} else {
					if (phase > gc.Fishing.DayTimePeriod.Y && phase < gc.Fishing.DayTimePeriod.X) {
						continue;
					}
				}

				if (!gc.Fishing.SpawnsOn.Contains(lookedAtTile.Code)) {
					continue;
				}

				if (!GatheringDatabase.IsSpawnableWeather(gc.Fishing.Weathers, facade.GetWeather())) {
					continue;
				}

				verb = Configuration.InteractVerb;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Shared with the renderer. Only `WasCast`, `CastLocation` and `CastTopOffset` are saved;
		/// `HitLocation` and `Component` are not.
		/// </summary>
		public class RodStateLogic {
			internal bool WasCast;
			internal Vector3D CastLocation;
			internal double CastTopOffset;
			internal Vector3D HitLocation;
			internal FishingComponent Component;

			public void StoreBobber(Blob blob) {
				blob.SetBool("wasCast", WasCast);
				blob.FetchBlob("castLocation").SetVector3D(CastLocation);
				blob.SetDouble("castTopOffset", CastTopOffset);
			}

			public void RestoreBobber(Blob blob) {
				WasCast = blob.GetBool("wasCast", false);
				// A blob without a cast location gives a zero location.
				CastLocation = blob.Contains("castLocation") ? blob.GetBlob("castLocation").GetVector3D() : Vector3D.Zero;
				CastTopOffset = blob.GetDouble("castTopOffset", 0.0);
			}
		}

		/// <summary>
		/// Random tension windows for the catching step sent to the client; size picks the base
		/// timings and tension count, and speed divides them.
		/// </summary>
		private struct CatchingData {
			private const int Version = 1;
			private readonly int _totalTime;
			private readonly int _startTime;
			private readonly TensionPeriod[] _tensions;

			public CatchingData(DeterministicRandom random, GatherableComponent.FishSize size, float speed) {
				int maxTime, startTime, minReleaseTime, maxReleaseTime, tensionCount;
				switch (size) {
					case GatherableComponent.FishSize.Small:
						maxTime = (int)(9000.0f / speed);
						startTime = (int)(1500.0f / speed);
						minReleaseTime = (int)(1500.0f / speed);
						maxReleaseTime = (int)(2500.0f / speed);
						tensionCount = 2;
						break;
					case GatherableComponent.FishSize.Medium:
						maxTime = (int)(9000.0f / speed);
						startTime = (int)(1500.0f / speed);
						minReleaseTime = (int)(1500.0f / speed);
						maxReleaseTime = (int)(3000.0f / speed);
						tensionCount = 3;
						break;
					case GatherableComponent.FishSize.Large:
						maxTime = (int)(13000.0f / speed);
						startTime = (int)(2000.0f / speed);
						minReleaseTime = (int)(2000.0f / speed);
						maxReleaseTime = (int)(3000.0f / speed);
						tensionCount = 4;
						break;
					case GatherableComponent.FishSize.Legendary:
						maxTime = (int)(13000.0f / speed);
						startTime = (int)(1000.0f / speed);
						minReleaseTime = (int)(2000.0f / speed);
						maxReleaseTime = (int)(4000.0f / speed);
						tensionCount = 5;
						break;
					default:
						throw new ArgumentOutOfRangeException("size", size, null);
				}

				_totalTime = maxTime;
				_startTime = startTime;
				_tensions = new TensionPeriod[tensionCount];

				// The time left after a 500 lead-in past the start and a 1000 tail is split
				// evenly. For Small at speed 1: (9000 - 2000 - 1000) / 2 = 3000, and the first
				// segment starts at 2000.
				var maxTimeSegment = (maxTime - (startTime + 500) - 1000) / tensionCount;
				var segmentStart = startTime + 500;

				for (var i = 0; i < tensionCount; i++) {
					_tensions[i].ReleaseTime = random.Next(minReleaseTime, maxReleaseTime);
					// Each release starts inside its segment but before `maxTime - 1000`. For
					// Small the first start is drawn from 2000 to 5000; a 2000 release then moves
					// the next segment start to 4000.
					_tensions[i].ReleaseStart = random.Next(segmentStart, Math.Min(segmentStart + maxTimeSegment, maxTime - 1000));
					// Moves the next segment forward by the release time or the full segment,
					// whichever is smaller.
					segmentStart += Math.Min(maxTimeSegment, _tensions[i].ReleaseTime);
				}
			}

			/// <summary>
			/// A blob without a version (read as 0) has its older keys deleted before the current
			/// fields are written. Each tension goes under its index as a string key.
			/// </summary>
			public void Store(Blob config) {
				var version = config.GetLong("version", 0);

				if (version == 0) {
					config.Delete("maxErrors");
					config.Delete("timeout");
					config.Delete("comboCount");
					config.Delete("combos");
				}
				config.SetLong("version", Version);
				config.SetLong("totalTime", _totalTime);
				config.SetLong("startTime", _startTime);
				config.SetLong("tensionCount", _tensions.Length);
				var v = config.FetchBlob("tensions");
				for (var i = 0; i < _tensions.Length; ++i) {
					_tensions[i].Store(v.FetchBlob(IntegerStrings.ToString(i)));
				}
			}

			private struct TensionPeriod {
				public int ReleaseStart;
				public int ReleaseTime;

				public void Store(Blob config) {
					config.SetLong("releaseStart", ReleaseStart);
					config.SetLong("releaseTime", ReleaseTime);
				}
			}
		}
	}
}
