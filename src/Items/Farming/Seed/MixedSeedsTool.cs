/*
 * Seed item that plants a randomly chosen plant and rerolls the choice after every successful
 * planting. The plant to plant next is kept in _nextPlant, which is stored in and restored from
 * the blob. TryGetNextPlant chooses it from one of the component's plant pools, keeps only plants
 * of the current season and weights them by price. Place and TryResolveMainInteractVerb both
 * reroll when the kept plant is missing or out of season, so the hint and the planting use the
 * same plant. The weighting buffer is static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.Items.Farming.Seed {
	internal sealed class MixedSeedsTool : Item, IPlacingItem {
		/// <summary>
		/// Null until a plant has been chosen or restored; Store writes it as an empty string while
		/// null.
		/// </summary>
		private PlantConfiguration _nextPlant;
		private MixedSeedsComponent _component;
		/// <summary>
		/// Reused buffer of weight and plant pairs. It is only ever replaced by a larger array, so
		/// for a given roll only its first list.Count entries are valid.
		/// </summary>
		private static KeyValuePair<double, PlantConfiguration>[] _plantPriceCache;

		private readonly MixedSeedsToolBuilder _builder;

		public MixedSeedsTool(MixedSeedsToolBuilder builder) : base(builder.Kind()) {
			this._builder = builder;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {}

		protected override void AssignFrom(Item item) {
			var source = (MixedSeedsTool)item;
			this.Configuration = source.Configuration;
			// The component is re-read from the new configuration; _nextPlant keeps its value.
			this._component = this.Configuration.Components.GetOrDefault<MixedSeedsComponent>();
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) entity.Logic.ActionFacade.NextAction(SeedEntityAction.KindCode());
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			blob.SetString("nextPlant", this._nextPlant == null ? "" : this._nextPlant.Code);
		}

		public override void Restore(ItemConfiguration configuration, Blob blob) {
			// The blob's code is overwritten before anything is read, so a configuration built
			// here from the blob sees the mixed seeds code.
			blob.SetString("code", "dornenor.item.tool.MixedSeeds");
			if (configuration == null) configuration = new ItemConfiguration(blob, false, false);
			base.Restore(configuration, blob);
			this._component = this.Configuration.Components.GetOrDefault<MixedSeedsComponent>();
			// Cleared first, so a blob with no nextPlant, or an empty one, leaves no plant from
			// earlier.
			this._nextPlant = null;

			var plant = blob.GetString("nextPlant", "");
			if (!string.IsNullOrEmpty(plant)) this._nextPlant = GameContext.PlantDatabase.Get(plant);
		}

		public bool Place(Entity entity, Vector3I location, EntityUniverseFacade facade, bool firstPlacementAttempt) {
			// Without a MixedSeedsComponent there are no pools to choose from, so nothing can be
			// planted.
			if (this._component == null) return false;

			if (facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is IDirtLogic dirtLogic) {
				var season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());
				// Rerolls when no plant is kept or the kept plant does not live in the current
				// season. If no plant can be found, the placement fails.
				if (this._nextPlant == null || !this._nextPlant.LivesInSeason(season))
					if (!this.TryGetNextPlant(facade, season, out this._nextPlant))
						return false;

				// The last argument is true on every attempt after the first.
				if (!dirtLogic.PlacePlantSeed(entity, facade, 0, this._nextPlant, this, !firstPlacementAttempt))
					return false;

				// The next plant is rolled right after a success and the result is ignored. A
				// failed roll leaves _nextPlant null, and the next call rolls again.
				this.TryGetNextPlant(facade, season, out this._nextPlant);
				return true;
			}

			var playerLogic = entity.PlayerEntityLogic;
			if (playerLogic == null) return false;
			// Only the first attempt shows the notice to the player; later attempts stay silent.
			if (firstPlacementAttempt) {
				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.needTilledTile", entity.Step, NotificationParams.EmptyParams);
				playerLogic.ShowNotification(notification);
			}

			return false;
		}

		/// <summary>
		/// Picks a pool, gets all plants that match its required filters and none of its excluded
		/// ones, keeps those that live in currentSeason, weights each by price and draws one. Fails
		/// when the pool's required entry is null or no plant matches the filters.
		/// </summary>
		private bool TryGetNextPlant(EntityUniverseFacade facade, Season currentSeason, out PlantConfiguration config) {
			config = null;
			var random = GameContext.RandomSource;
			var pair = this._component.PlantPools.Pick(random);

			if (pair.Key == null) return false;

			var requiredFilter = PlantDatabase.CreateFilters(pair.Key);
			var excludedFilter = PlantDatabase.CreateFilters(pair.Value);

			var list = GameContext.PlantDatabase.GetConfigsByFilter(
				requiredFilter,
				excludedFilter);

			if (!(list.Count > 0)) return false;
			list.RemoveAll(entry => !entry.Value.LivesInSeason(currentSeason));

			// Replaced with a larger array only when the current one is too short.
			if (_plantPriceCache == null || _plantPriceCache.Length < list.Count) _plantPriceCache = new KeyValuePair<double, PlantConfiguration>[list.Count];

			var maxValue = 0.0;

			for (var i = 0; i < list.Count; i++) {
				var iPlant = list[i];
				var component = iPlant.Value.Components.GetOrDefault<PricingComponent>();
				// A plant without a PricingComponent counts as priced 0.1.
				var plantPricePair = new KeyValuePair<double, PlantConfiguration>(component == null ? 0.1f : component.Value, iPlant.Value);
				if (maxValue < plantPricePair.Key) maxValue = plantPricePair.Key;
				_plantPriceCache[i] = plantPricePair;
			}

			for (var i = 0; i < list.Count; i++) {
				// With D and S the two multipliers and prices 1 and 4 (maxValue 4), the price-1
				// plant gets D*4/1 + S*(4-1+1) = 4D + 4S and the price-4 plant gets D + S. So when
				// both multipliers are positive, cheaper plants weigh more.
				var newValue = (Constants.MixedSeedDivisionMultiplier * maxValue / _plantPriceCache[i].Key) + (Constants.MixedSeedSubtractionMultiplier * (maxValue - _plantPriceCache[i].Key + 1));
				_plantPriceCache[i] = new KeyValuePair<double, PlantConfiguration>(newValue, _plantPriceCache[i].Value);
			}

			// Only the filled part of the buffer is sorted, ascending by weight, before the
			// weighted draw over those same entries.
			Array.Sort(_plantPriceCache, 0, list.Count, PlantPriceComparer.Comparer);
			config = random.WeighedChoice(_plantPriceCache, list.Count);

			return config != null;
		}

		public override ItemRenderer FetchRenderer() {
			return this._builder.Renderer;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		/// <summary>
		/// Any two mixed seeds items match, whatever plant each has queued.
		/// </summary>
		public override bool Same(Item item) {
			return item is MixedSeedsTool;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = null;
			if (!facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out var tile)) return false;
			var season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());
			// Rolling here can set _nextPlant, so the plant checked for the hint is the one Place
			// will use next.
			if (this._nextPlant == null || !this._nextPlant.LivesInSeason(season))
				if (!this.TryGetNextPlant(facade, season, out this._nextPlant)) return false;
			if (this._nextPlant == null || !this._nextPlant.CheckPlantability(entity, location, tile, facade)) return false;
			verb = this.InteractVerb();
			return true;
		}

		/// <summary>
		/// Orders weight and plant pairs by weight alone, ascending; the single shared instance is
		/// used for sorting.
		/// </summary>
		private class PlantPriceComparer : IComparer<KeyValuePair<double, PlantConfiguration>> {
			public int Compare(KeyValuePair<double, PlantConfiguration> x, KeyValuePair<double, PlantConfiguration> y) {
				return x.Key.CompareTo(y.Key);
			}

			public static readonly PlantPriceComparer Comparer = new PlantPriceComparer();
		}
	}
}
