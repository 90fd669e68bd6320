/*
 * Implements a consumable manure item that turns a wilted plant back into its healthy growth
 * stage. Pressing the main control only queues the manure entity action. Apply does the work: it
 * reads the tile above the anchor the entity is looking at and finds that plant's configuration.
 * It then grows a fresh plant from seed to the matching healthy stage and replaces the tile.
 * Finally it spends one manure outside creative mode and registers the result with the farming
 * database. The builder that created the tool supplies the shared renderer.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.Farming.Manure {
	internal sealed class ManureTool : Item {
		private readonly ManureToolBuilder _builder;

		/// <summary>
		/// Restores the configuration and blob data at once, so a tool can be used as soon as it is
		/// built; the base kind string matches the builder's Kind.
		/// </summary>
		public ManureTool(ManureToolBuilder builder, ItemConfiguration config, Blob blob) : base("dornenor.item.Manure") {
			_builder = builder;
			this.Restore(config, blob);
		}

		public override string GetItemCode() {
			return Configuration.Code;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) {
				entity.Logic.ActionFacade.NextAction(ManureEntityAction.KindCode());
			}
		}

		/// <summary>
		/// Returns false without changing anything when there is no looked-at anchor, the tile
		/// above cannot be read, the tile is not a known plant, the plant is not wilted or the
		/// replacement is refused. It returns true only after the tile has changed.
		/// </summary>
		public bool Apply(Entity entity, EntityUniverseFacade facade) {

			Vector3I location;
			if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location)) {
				return false;
			}

			Tile tile;
			if (!facade.ReadTile(location + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
				return false;
			}

			PlantConfiguration plantInfo;
			if (!GameContext.PlantDatabase.TryGetByTile(tile, out plantInfo)) {
				return false;
			}

			if (plantInfo.IsWiltedTile(tile)) {

				PlantConfiguration.PlantGrowthStage wiltedStage = plantInfo.GetGrowthStage(tile);
				// Starts equal to the wilted code, so if the search below finds no match the
				// equality check after it catches that.
				string stetForRetro = wiltedStage.Code;
				// Finds the healthy stage whose wilted form is the current stage; if none matches,
				// the plant is left as it is.
				foreach (KeyValuePair<string, PlantConfiguration.PlantGrowthStage> aPair in plantInfo._stages) {
					if (aPair.Value.Wilted == wiltedStage.Code) {
						stetForRetro = aPair.Value.Code;
						break;
					}
				}
				if (stetForRetro == wiltedStage.Code) {
					return false;
				}

				// Read before the tile is overwritten below, because this check needs the wilted
				// tile as it was found in the world.
				var isRetroToQuestStage = plantInfo.IsQuestPlantStage(tile);
				// Rather than editing the tile, a new seed is grown one step at a time until its
				// stage code matches. For example, a current stage ripeWilted that is listed as
				// the Wilted of stage ripe makes the loop stop at ripe.
				tile = plantInfo.MakePlantedSeed(GameContext.RandomSource);
				while (plantInfo.GetGrowthStage(tile).Code != stetForRetro) {
					tile = plantInfo.MakeGrowTile(tile, GameContext.RandomSource);
				}

				// The flags make the replacement ignore entities and honour totem protection,
				// telling the player when it blocks. A refused change returns before any manure is
				// spent.
				if (!ChangeTile(location + Vector3I.Up, tile, facade, plantInfo.GatherableIsHarvestable, entity, TileAccessFlags.IgnoreEntities | TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection)) {
					return false;
				}

				// One manure is spent once the tile change has succeeded, except in creative
				// mode.
				if (!entity.PlayerEntityLogic.CreativeModeEnabled()) {
					entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");
				}
							
				GameContext.FarmingDatabase.RegisterOrDeregisterPlant(isRetroToQuestStage, tile, plantInfo, facade, location + Vector3I.Up);

				return true;
			}

			return false;


		}

		/// <summary>
		/// Calls CanReplaceTile with the same flags, fetch kind and entity id before ReplaceTile,
		/// so the replacement runs only when it is allowed.
		/// </summary>
		private static bool ChangeTile(Vector3I location, Tile tile, EntityUniverseFacade universe, bool isGatherable, Entity playerEntity, TileAccessFlags flags) {
			if (!universe.CanReplaceTile(playerEntity, location, tile, flags, ChunkFetchKind.PlayerAction, playerEntity.Id)) {
				return false;
			}
			universe.ReplaceTile(playerEntity, location, tile, null, flags, ChunkFetchKind.PlayerAction, playerEntity.Id);

			return true;
		}

		protected override void AssignFrom(Item item) {
			var bucket = (ManureTool)item;
			Configuration = bucket.Configuration;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer;
		}

		/// <summary>
		/// Two manure tools count as the same item only when their item codes match.
		/// </summary>
		public override bool Same(Item item) {
			var bucket = item as ManureTool;

			return bucket != null && item.GetItemCode() == this.GetItemCode();
		}

		public override Components GetComponents() {
			return Configuration.Components;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		/// <summary>
		/// Offers the interact verb only for tiles that are waterable or growable; otherwise verb
		/// stays null.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = null;
			if (GameContext.FarmingDatabase.IsMaterialWaterable(lookedAtTile) == false && GameContext.PlantDatabase.IsGrowable(lookedAtTile) == false) {
				return false;
			}

			verb = this.InteractVerb();
			return true;
		}
	}
}
