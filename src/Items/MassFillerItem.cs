/*
 * A fill tool. Alt click picks a material from the looked-at tile. Two main clicks that resolve to
 * the same tile in a row flood a connected region of sky tiles with the picked material. The
 * picked material, the armed flag and the armed location are written by Store, read back by
 * Restore and copied by AssignFrom. The flood walks face neighbours breadth first and is capped at
 * 5000 tiles. In safe mode it writes nothing if the cap cut the search short.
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
	internal sealed class MassFillerItem : Item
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

		private readonly MassFillerItemBuilder _builder;

		internal MassFillerItem(MassFillerItemBuilder builder, ItemConfiguration config, Blob blob) : base(KindCode())
		{
			_builder = builder;
			Restore(config, blob);
		}

		public static string KindCode()
		{
			return "dornenor.item.MassFiller";
		}

		public override void Restore(ItemConfiguration configuration, Blob blob)
		{
			// An absent or empty "material" clears the selection, matching the empty string Store
			// writes when nothing is picked.
			var id = blob.GetString("material", "");
			if (!id.IsNullOrEmpty()) {
				TileConfig = GameContext.TileDatabase.GetTileConfiguration(id);
			} else {
				TileConfig = null;
			}

			// Loaded only on the first Restore; later restores of a reused instance keep it.
			if (_config == null) {
				_config = new MassReplacerItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/MassFiller.config"));
			}

			// Configuration is set before base.Restore because that call receives it.
			Configuration = configuration ?? new ItemConfiguration(_config);
			_firstCommited = blob.GetBool("firstCommited", false);
			// Without a stored location the armed position starts at the origin.
			_location = blob.Contains("location") ? blob.FetchBlob("location").GetVector3I() : new Vector3I(0, 0, 0);
			base.Restore(Configuration, blob);
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			// Resolves the looked-at tile to its compound core, so a multi-tile object is picked
			// by its core's configuration. A successful pick records the location and disarms any
			// pending fill. A failed lookup leaves all state unchanged.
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
				TileConfig = tile.Configuration;
				_location = endTileLocation;
				_firstCommited = false;
				Logger.WriteLine("MRI.Selected " + TileConfig.Code + " from " + _location);
			}
			if (main.DownClick) {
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

				Vector3I compoundPreviousTileLocation;
				// The previous tile is resolved to its compound core; that core location is what
				// gets armed and compared.
				if (!facade.FindCompoundTileCore(previousTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out compoundPreviousTileLocation)) {
					return;
				}
				previousTileLocation = compoundPreviousTileLocation;
				if (!facade.ReadTile(previousTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					return;
				}

				Logger.WriteLine("MRI.Apply " + TileConfig.Code + " to " + _location + " " + previousTileLocation + " " + _firstCommited);

				// Clicking a different tile than the armed one resets the sequence, so this click
				// re-arms on the new tile instead of firing.
				if (previousTileLocation != _location) {
					_firstCommited = false;
				}

				// Example: a click at (4,10,2) arms with _location=(4,10,2). A second click
				// resolving to (4,10,2) disarms and fills, while a click at (5,10,2) instead
				// re-arms there.
				if (!_firstCommited) {
					_firstCommited = true;
					_location = previousTileLocation;
				} else {
					_firstCommited = false;
					// With alt held, the fill starts at the previous tile itself. Otherwise it
					// starts at the tile mirrored across the looked-at tile: end (4,10,2) and
					// previous (4,11,2) give (4,9,2), one past the looked-at tile. The looked-at
					// location here is not resolved to a compound core.
					if (alt.Down) {
						if (Replace(previousTileLocation, GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky"), TileConfig, facade, true)) {
							return;
						}
					} else {
						if (Replace(endTileLocation + (endTileLocation - previousTileLocation), GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky"), TileConfig, facade, true)) {
							return;
						}
					}
					return;
				}
			}
		}

		public override bool Same(Item item)
		{
			return item is MassFillerItem;
		}

		/// <summary>
		/// Collects tiles whose configuration equals sourceMaterial by a breadth-first flood from
		/// location, then rewrites each with targetMaterial. It returns false when safe is set and
		/// the cap left work queued, or when a collected tile can no longer be read. Tiles written
		/// before that failing read stay written.
		/// </summary>
		private static bool Replace(Vector3I location, TileConfiguration sourceMaterial, TileConfiguration targetMaterial, EntityUniverseFacade facade, bool safe)
		{
			var pendingQueue = new UniqueQueue<Vector3I>();
			var visitedSet = new HashSet<Vector3I>();
			var sourceSet = new HashSet<Vector3I>();

			// The zero offset lets the first expansion test the start tile itself.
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
					// A position is marked visited whether it matched, mismatched or failed to
					// read, so each position is read at most once during the search.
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
				// The cap is tested before each dequeue. One expansion can add up to six tiles, so
				// sourceSet may end slightly above 5000.
				if (sourceSet.Count >= 5000) {
					break;
				}
				enqueueAdjacentSameTiles(pendingQueue.Dequeue());
			}

			Console.WriteLine(pendingQueue.Count);

			// A non-empty queue means matching tiles were left unexplored, so in safe mode nothing
			// is written.
			if (safe && pendingQueue.Count > 0) {
				Logger.WriteLine("Failed to fill, too large area");
				return false;
			}
			foreach (var pos in sourceSet) {
				Tile tile;
				if (!facade.ReadTile(pos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
					return false;
				}
				// The new tile takes the old tile's variant after the target's
				// MaskPlacementVariant has been applied to it.
				facade.DirectWriteTile(pos, targetMaterial.MakeTile(targetMaterial.MaskPlacementVariant(tile.Variant())), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
			}

			return true;
		}

		public override bool HasAltAction()
		{
			return true;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
		{
		}

		public override string GetItemCode()
		{
			// Falls back to the loaded definition's code when the configuration has none.
			return Configuration.Code ?? _config.Code;
		}

		public override ItemRenderer FetchRenderer()
		{
			return _builder.Renderer;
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
			// Copies only the tool state, not Configuration; the cast throws if the item is not a
			// MassFillerItem.
			var itm = (MassFillerItem)item;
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
