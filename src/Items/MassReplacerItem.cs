/*
 * A replace tool. Alt click picks a material from a looked-at tile. Two main clicks on the same
 * tile replace the connected region of that tile's current material with the picked one. Tiles
 * that are compound components are refused, with a notification, for both picking and applying.
 * The picked material and the two-click state are persisted by Store and Restore and copied by
 * AssignFrom. The flood is capped at 5000 tiles, and when the cap is hit the collected part is
 * still replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Items
{
	internal sealed class MassReplacerItem : Item
	{
		public TileConfiguration TileConfig { get; private set; }

		/// <summary>
		/// Definition loaded from a resource blob. Restore uses it when no configuration is passed,
		/// and GetItemCode uses it when Configuration.Code is null.
		/// </summary>
		private MassReplacerItemConfig _config;
		/// <summary>
		/// Together with _location this forms a two-click confirmation: the first main click arms
		/// on a tile, and a second on the same tile fires.
		/// </summary>
		private bool _firstCommited;
		private Vector3I _location;

		private readonly MassReplacerItemBuilder _builder;

		internal MassReplacerItem(MassReplacerItemBuilder builder, ItemConfiguration config, Blob blob) : base(KindCode())
		{
			_builder = builder;
			Restore(config, blob);
		}

		public static string KindCode()
		{
			return "dornenor.item.MassReplacer";
		}

		public override string GetItemCode()
		{
			return Configuration.Code ?? _config.Code;
		}

		public override bool Same(Item item)
		{
			return item is MassReplacerItem;
		}

		public override void Restore(ItemConfiguration configuration, Blob blob)
		{
			// An absent or empty "material" clears the selection, matching what Store writes when
			// nothing is picked.
			var id = blob.GetString("material", "");
			if (!id.IsNullOrEmpty()) {
				TileConfig = GameContext.TileDatabase.GetTileConfiguration(id);
			} else {
				TileConfig = null;
			}

			// Loaded only on the first Restore; a reused instance keeps it.
			if (_config == null) {
				_config = new MassReplacerItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/MassReplacer.config"));
			}

			// Configuration is set before base.Restore because that call receives it.
			Configuration = configuration ?? new ItemConfiguration(_config);
			_firstCommited = blob.GetBool("firstCommited", false);
			_location = blob.Contains("location") ? blob.FetchBlob("location").GetVector3I() : new Vector3I(0, 0, 0);
			base.Restore(Configuration, blob);
		}

		public override ItemRenderer FetchRenderer()
		{
			return _builder.Renderer;
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			// Picks from the compound core of the looked-at tile. A failed lookup returns without
			// changing state.
			if (alt.DownClick) {    // just picked material
				Vector3I endTileLocation;
				Vector3I previousTileLocation;
				if (!entity.Logic.ItemFacade.LookingAtTile(out endTileLocation, out previousTileLocation)) {
					return;
				}
				Vector3I compoundEndTileLocation;
				if (!facade.FindCompoundTileCore(endTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out compoundEndTileLocation)) {
					return;
				}
				endTileLocation = compoundEndTileLocation;
				Tile tile;
				if (!facade.ReadTile(endTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					return;
				}

				// A compound component tile is refused: the previous selection and armed state
				// stay as they were.
				if (tile.Configuration.CompoundComponent) {
					var playerEntityLogic = entity.PlayerEntityLogic;
					playerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.DebugTools.SelectBlock", entity.Step, NotificationParams.EmptyParams));
					Logger.WriteLine("MRI.Selected denied, compound not allowed, " + tile.Configuration.Code + " from " + _location);
				} else {
					TileConfig = tile.Configuration;
					_location = endTileLocation;
					_firstCommited = false;
					Logger.WriteLine("MRI.Selected " + TileConfig.Code + " from " + _location);
				}
			}
			if (main.DownClick) {   // just replaced material
				Vector3I endTileLocation;
				Vector3I previousTileLocation;

				if (!entity.Logic.ItemFacade.LookingAtTile(out endTileLocation, out previousTileLocation)) {
					return;
				}

				Tile tile;
				// With no material picked, the player is told to select a block and nothing is
				// armed.
				if (TileConfig == null) {
					var playerEntityLogic = entity.PlayerEntityLogic;
					playerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.DebugTools.SelectBlock", entity.Step, NotificationParams.EmptyParams));
					return;
				}

				Vector3I compoundEndTileLocation;
				// Unlike the fill tool, this works on the looked-at tile itself, resolved to its
				// compound core.
				if (!facade.FindCompoundTileCore(endTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out compoundEndTileLocation)) {
					return;
				}
				endTileLocation = compoundEndTileLocation;
				if (!facade.ReadTile(endTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					return;
				}

				if (tile.Configuration.CompoundComponent) {
					var playerEntityLogic = entity.PlayerEntityLogic;
					playerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.DebugTools.SelectBlock", entity.Step, NotificationParams.EmptyParams));
					Logger.WriteLine("MRI.Apply denied, compound not allowed, " + TileConfig.Code + " from " + _location);
				} else {
					Logger.WriteLine("MRI.Apply " + TileConfig.Code + " to " + _location + " " + endTileLocation + " " + _firstCommited);

					// A click on a different tile than the armed one resets the sequence, so it
					// re-arms there instead of replacing.
					if (endTileLocation != _location) {
						_firstCommited = false;
					}

					// Example: a click at (3,8,1) arms. A second click at (3,8,1) disarms and
					// replaces, while one at (3,8,2) re-arms at (3,8,2).
					if (!_firstCommited) {
						_firstCommited = true;
						_location = endTileLocation;
					} else {
						_firstCommited = false;
						// The source is the clicked tile's current material. Clicking a stone tile
						// with glass picked replaces the stone connected to it.
						Replace(endTileLocation, tile.Configuration, TileConfig, facade);
					}
				}
			}
		}

		/// <summary>
		/// Breadth-first flood over face neighbours from location, collecting tiles whose
		/// configuration equals sourceMaterial, then rewriting each as targetMaterial. There is no
		/// safe check, so a region larger than the cap is partly replaced. A failed read stops the
		/// writes with earlier tiles already changed.
		/// </summary>
		private static void Replace(Vector3I location, TileConfiguration sourceMaterial, TileConfiguration targetMaterial, EntityUniverseFacade facade)
		{
			var pendingQueue = new UniqueQueue<Vector3I>();
			var visitedSet = new HashSet<Vector3I>();
			var sourceSet = new HashSet<Vector3I>();

			// The zero offset makes the first expansion test the start tile itself.
			var offsets = new Vector3I[]{
				new Vector3I(0, 0, 0),
				new Vector3I(-1, 0, 0),
				new Vector3I(1, 0, 0),
				new Vector3I(0, -1, 0),
				new Vector3I(0, 1, 0),
				new Vector3I(0, 0, -1),
				new Vector3I(0, 0, 1)
			};

			var enqueueAdjacentSameTiles = new Action<Vector3I>((position) => {
				foreach (var offset in offsets) {
					var pos = position + offset;
					// Every position checked is marked visited, matching or not, so each position
					// is read at most once during the search.
					if (!visitedSet.Contains(pos)) {
						Tile tile;
						if (facade.ReadTile(pos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
							if (tile.Configuration == sourceMaterial) {
								sourceSet.Add(pos);
								pendingQueue.Enqueue(pos);
							}
						}
						visitedSet.Add(pos);
					}
				}
			});
			enqueueAdjacentSameTiles(location);
			while (pendingQueue.Count > 0) {
				// Checked before each dequeue; one expansion can add up to six tiles, so the set
				// may pass 5000 slightly.
				if (sourceSet.Count >= 5000) {
					break;
				}
				enqueueAdjacentSameTiles(pendingQueue.Dequeue());
			}

			foreach (var pos in sourceSet) {
				Tile tile;
				if (!facade.ReadTile(pos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					return;
				}
				// The old tile's variant passes through the target's MaskPlacementVariant before
				// the new tile is made.
				facade.DirectWriteTile(pos, targetMaterial.MakeTile(targetMaterial.MaskPlacementVariant(tile.Variant())), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
			}
		}

		public override bool HasAltAction()
		{
			return true;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
		{
		}

		public override void Store(Blob blob)
		{
			base.Store(blob);
			blob.SetBool("firstCommited", _firstCommited);
			// These keys match what Restore reads; an empty material string restores as no
			// selection.
			blob.FetchBlob("location").SetVector3I(_location);
			if (TileConfig != null) {
				blob.SetString("material", TileConfig.Code);
			} else {
				blob.SetString("material", "");
			}
		}

		protected override void AssignFrom(Item item)
		{
			// Copies only tool state, not Configuration; the cast throws for any other item type.
			var itm = (MassReplacerItem)item;
			TileConfig = itm.TileConfig;
			_firstCommited = itm._firstCommited;
			_location = itm._location;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
		{
			return false;
		}

		public override bool HasAssociatedToolComponent(Components components)
		{
			return false;
		}

	}
}
