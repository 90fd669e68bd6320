/*
 * Draws the client's overlays: the crosshair and item wheel in Draw, the full-screen UI pages in
 * DrawTop, and the in-world selection cursor with its outlines and previews in
 * DrawSelectionCursor. DrawSelectionCursor first runs the CheckAndSet helpers, which fill
 * per-frame scratch lists and choose cursor colours. It then renders in stencil passes: a stipple
 * shader writes a mask, and the outline shader fills it with the chosen colour. At the end of
 * every call it empties the scratch lists, resets the totem flag and releases stale cached
 * drawables. A single-entry cursor drawable cache, a timed builder cache and the totem particle
 * state carry over between frames.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Docks;
using Dornenor.Draw;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.TileStates.Totems;
using Dornenor.Trace;
using Dornenor.Client;
using Dornenor.Behaviour;

namespace Dornenor.Rendering {
	/// <summary>
	/// Owns one instance of each page renderer and releases them in Dispose, so a caller must
	/// dispose this object once it is done with it.
	/// </summary>
	public sealed class OverlayRenderer : IDisposable {
		/// <summary>
		/// Public so other code can queue text; DrawTop draws it after every page renderer.
		/// </summary>
		public TextRenderer TextRenderer = new TextRenderer(useScale: true);
		/// <summary>
		/// Counts queued through DrawInteger in DrawCraftPreview are drawn and then purged near the
		/// end of each DrawSelectionCursor call, so a queued number lasts one frame.
		/// </summary>
		public BillboardNumberRenderer BillboardRenderer = new BillboardNumberRenderer();
		/// <summary>
		/// Read-only access to the same inventory renderer that DrawTop draws and Dispose releases.
		/// </summary>
		public InventoryRenderer InventoryRenderer {
			get { return this._inventoryRenderer; }
		}

		private ItemWheelRenderer _itemWheel = new ItemWheelRenderer();
		private CharacterCreatorRenderer _characterCreatorRenderer = new CharacterCreatorRenderer();
		private CreativeCatalogueRenderer _catalogueRenderer = new CreativeCatalogueRenderer();
		private InventoryRenderer _inventoryRenderer = new InventoryRenderer();
		private WardrobeRenderer _wardrobeRenderer = new WardrobeRenderer();
		private CollectionsPageRenderer _collectionsRenderer = new CollectionsPageRenderer();
		private AchievementsPageRenderer _achievementsRenderer = new AchievementsPageRenderer();
		private ShippingCatalogueRenderer _shippingCatalogueRenderer = new ShippingCatalogueRenderer();
		private NotificationRenderer _notificationRenderer = new NotificationRenderer();
		private MailboxRenderer _mailboxRenderer = new MailboxRenderer();
		private RecipeBookRenderer _recipeBookRenderer = new RecipeBookRenderer();
		/// <summary>
		/// Created lazily in Draw and disposed when the device context reports a refresh, so it is
		/// rebuilt against the current GraphicsDevice.
		/// </summary>
		private SpriteBatch _batch;
		/// <summary>
		/// Wireframe cube built once in the constructor and drawn by DrawGridCursor at the cursor
		/// and at each placement preview.
		/// </summary>
		private readonly VertexDrawable _lineCube;
		/// <summary>
		/// Passed by ref to CheckContextRefresh, which compares it with the context's revision to
		/// detect a refresh.
		/// </summary>
		private int _contextRevision;
		/// <summary>
		/// Placement-preview meshes keyed by position, tile and region chunk tag; stale entries are
		/// popped and released at the end of each DrawSelectionCursor call.
		/// </summary>
		private readonly CacheDictionary<BuilderCacheEntry, VertexDrawable> _builderCache = new CacheDictionary<BuilderCacheEntry, VertexDrawable>(TimeSpan.FromSeconds(Constants.OverlayVertexCacheTimeOut), Constants.OverlayVertexCacheLimit);
		/// <summary>
		/// Single cached mesh for the hovered tile; reused only while the location, the offset and
		/// all 27 tiles in the key below match the current ones.
		/// </summary>
		private VertexDrawable _cursorDrawableCache;
		private Vector3I _cursorDrawableCacheLocation = Vector3I.Zero;
		private Vector3F _cursorDrawableCacheOffset = Vector3F.Zero;
		/// <summary>
		/// 27 slots hold a 3x3x3 tile region, the same layout as _cursorTileRegion.
		/// </summary>
		private readonly Tile[] _cursorDrawableCacheKey = new Tile[27];

		/// <summary>
		/// Eight constant corner values set in the constructor (0.5 here, 0.01 for emissive) and
		/// passed to BuildOverlayCursor in place of sampled world light.
		/// </summary>
		private readonly Vector4F[] _cursorTileLighting = new Vector4F[8];
		private readonly Vector4F[] _cursorTileEmissiveLighting = new Vector4F[8];
		/// <summary>
		/// Scratch 3x3x3 region filled by ReadTileRegion around a centre tile; index 13 is the
		/// centre because each of its coordinates is 1, giving 1 + 1*3 + 1*9 = 13 in any axis
		/// order.
		/// </summary>
		private readonly Tile[] _cursorTileRegion = new Tile[27];
		/// <summary>
		/// Parallel to _placableCursorDrawable: matrix i places drawable i. Both are filled in
		/// CheckAndSetTilePlacementPreviews and cleared at the end of each frame.
		/// </summary>
		private readonly Lyst<Matrix4F> _placableCursorMatrix4F = new Lyst<Matrix4F>();
		private readonly Lyst<VertexDrawable> _placableCursorDrawable = new Lyst<VertexDrawable>();
		/// <summary>
		/// Core positions of custom-rendered placement previews; these are outlined through their
		/// tile-state entity rather than through a built mesh.
		/// </summary>
		private readonly Lyst<Vector3I> _placableEntityPreviews = new Lyst<Vector3I>();
		/// <summary>
		/// Filled by the active item's PlacementTilePreview with position to tile pairs and cleared
		/// at the end of every DrawSelectionCursor call.
		/// </summary>
		private readonly Vector3IMap<Tile> _previewsScratch = new Vector3IMap<Tile>();

		private readonly ParticleEditorRenderer _particleEditorRenderer = new ParticleEditorRenderer();
		private readonly VertexDrawableBuilder _builder = new VertexDrawableBuilder();
		private readonly CornerBuilder _cornerBuilder = new CornerBuilder();
		/// <summary>
		/// Kept across frames so the item at slot i can be passed back to SpawnItem as the instance
		/// to reuse; cleared when no craft reaction is previewed.
		/// </summary>
		private readonly List<KeyValuePair<Item, int>> _craftPreviewItems = new List<KeyValuePair<Item, int>>();

		/// <summary>
		/// Builds the wireframe cube and fills both lighting arrays with constant values.
		/// </summary>
		public OverlayRenderer() {
			// A line list reads vertices in pairs: the first 24 give the 12 edges of a cube
			// spanning 0..16 on each axis, and the last 8 sit at the origin, forming four
			// zero-length segments.
			var builder = new List<VoxelVertex>(32);

			// x
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			// Paired with the vertex above as one bottom edge along x; the next pair is the far
			// bottom edge at z = 16.
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			// z
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			// The two pairs in this group run along z at x = 0 and x = 16, closing the bottom
			// square.
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			// y
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			// Each pair in this group is one vertical edge from y = 0 to y = 16, one per bottom
			// corner.
			builder.Add(new VoxelVertex(new Vector3I(0, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			builder.Add(new VoxelVertex(new Vector3I(0, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 0, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			// Together with the next group, these pairs trace the top square at y = 16.
			builder.Add(new VoxelVertex(new Vector3I(0, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			builder.Add(new VoxelVertex(new Vector3I(0, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(16, 16, 16).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));
			builder.Add(new VoxelVertex(new Vector3I(0, 0, 0).ToByte4(1), Color.White, RootedColor.White, RootedColor.White));

			// LineList makes Render draw the pairs above as separate segments instead of
			// triangles.
			this._lineCube = new VertexDrawable(builder);
			this._lineCube.LineList = true;

			{
				var color = new Vector4F(0.5f);

				for (var i = 0; i < this._cursorTileLighting.Length; i++) {
					this._cursorTileLighting[i] = color;
				}
			}

			{
				var color = new Vector4F(0.01f);

				for (var i = 0; i < this._cursorTileEmissiveLighting.Length; i++) {
					this._cursorTileEmissiveLighting[i] = color;
				}
			}
		}

		/// <summary>
		/// Taken from the Allocator pool and returned to it in Dispose.
		/// </summary>
		private TotemParticleRenderer _totemParticleRenderer = Allocator.TotemParticleRenderer.Allocate();
		/// <summary>
		/// Centre and region from the last Init call; Init runs again only when a preview computes
		/// different values.
		/// </summary>
		private Vector3I _totemCentre = Vector3I.Zero;
		private Vector3I _totemRegion = Vector3I.Zero;
		/// <summary>
		/// Set while a totem placement preview is found, cleared by a placement problem and at the
		/// end of every DrawSelectionCursor call; the particles render only while it is true.
		/// </summary>
		private bool _totemActive = false;

		/// <summary>
		/// Only the managed path exists; there is no finalizer.
		/// </summary>
		public void Dispose() {
			this.Dispose(true);
		}

		/// <summary>
		/// Each owned renderer is disposed and then set to null, so a second call skips it.
		/// </summary>
		private void Dispose(bool disposing) {
			if (disposing) {
				if (this._batch != null) {
					this._batch.Dispose();
					this._batch = null;
				}

				if (this._itemWheel != null) {
					this._itemWheel.Dispose();
					this._itemWheel = null;
				}

				if (this._characterCreatorRenderer != null) {
					this._characterCreatorRenderer.Dispose();
					this._characterCreatorRenderer = null;
				}

				if (this._inventoryRenderer != null) {
					this._inventoryRenderer.Dispose();
					this._inventoryRenderer = null;
				}

				if (this._wardrobeRenderer != null) {
					this._wardrobeRenderer.Dispose();
					this._wardrobeRenderer = null;
				}

				if (this._catalogueRenderer != null) {
					this._catalogueRenderer.Dispose();
					this._catalogueRenderer = null;
				}

				if (this._collectionsRenderer != null) {
					this._collectionsRenderer.Dispose();
					this._collectionsRenderer = null;
				}

				if (this._achievementsRenderer != null) {
					this._achievementsRenderer.Dispose();
					this._achievementsRenderer = null;
				}

				if (this._shippingCatalogueRenderer != null) {
					this._shippingCatalogueRenderer.Dispose();
					this._shippingCatalogueRenderer = null;
				}

				if (_notificationRenderer != null) {
					_notificationRenderer.Dispose();
					_notificationRenderer = null;
				}

				if (_mailboxRenderer != null) {
					_mailboxRenderer.Dispose();
					_mailboxRenderer = null;
				}

				if (_recipeBookRenderer != null) {
					_recipeBookRenderer.Dispose();
					_recipeBookRenderer = null;
				}

				// The totem renderer is cleaned up first and then handed back to the pool that
				// allocated it.
				if (this._totemParticleRenderer != null) {
					this._totemParticleRenderer.Cleanup();
					Allocator.TotemParticleRenderer.Release(ref this._totemParticleRenderer);
				}
			}
		}

		/// <summary>
		/// Draws the centred crosshair with a SpriteBatch, then clears depth and draws the item
		/// wheel over what is already on screen.
		/// </summary>
		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Universe universe, AvatarController avatarController) {
			// After a context refresh the old batch is dropped; the null check below then builds a
			// new one for the current device.
			if (graphics.CheckContextRefresh(ref this._contextRevision)) {
				if (this._batch != null) {
					this._batch.Dispose();
					this._batch = null;
				}
			}

			graphics.SetViewMatrix(ref Matrix4F.Identity);

			// The OverlayCC shader is chosen while colour correction is active, and Overlay
			// otherwise.
			graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "OverlayCC" : "Overlay"));

			// The crosshair is hidden while the player is locked in a conversation; the item wheel
			// is still drawn.
			if (!avatar.PlayerEntityLogic.LockedInConversation) {
				// Render state is pushed so the blend, sampler and depth changes below are undone
				// by PopRenderState.
				graphics.PushRenderState();
				graphics.Graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
				if (this._batch == null) {
					this._batch = new SpriteBatch(graphics.Graphics.GraphicsDevice);
				}
				graphics.Graphics.GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;

				graphics.DepthBuffer(false, false);

				this._batch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);

				Vector2I viewportSize = graphics.GetViewPortSize();
				// Integer scale is the smaller of the two viewport-to-threshold ratios, truncated
				// and never below 1. With a 640x360 threshold, a 1920x1080 viewport gives min(3,
				// 3) = 3.
				int scale = Math.Max(1, (int)Math.Min((float)viewportSize.X / Constants.ViewPortScaleThreshold.X, (float)viewportSize.Y / Constants.ViewPortScaleThreshold.Y));

				Texture2D crosshair = graphics.GetTexture("crosshair");
				var size = new Vector2F((crosshair.Width * scale), (crosshair.Height * scale));
				// Centres the scaled texture: a 16x16 crosshair at scale 3 is 48x48, placed at x =
				// (1920 - 48) / 2 = 936 on a 1920-wide viewport.
				var rectangle = new Rectangle((int)((viewportSize.X - size.X) / 2.0f), (int)((viewportSize.Y - size.Y) / 2.0f), (int)size.X, (int)size.Y);

				this._batch.Draw(crosshair, rectangle, Color.White);

				this._batch.End();

				graphics.PopRenderState();
			}

			// Depth is cleared so the item wheel is not hidden by depth already written this
			// frame.
			graphics.ClearDepth();
			this._itemWheel.Draw(graphics, ref matrix, avatar, avatarController);
		}

		public void Update(Universe universe, AvatarController avatarController) {
			this._itemWheel.Update(universe, avatarController);
		}

		/// <summary>
		/// Draws each page renderer in this fixed order and then the shared text renderer; with no
		/// avatar nothing is drawn.
		/// </summary>
		public void DrawTop(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity avatar, EntityPainter avatarPainter, Universe universe, Timestep timestep) {
			if (avatar == null) {
				return;
			}

			this._particleEditorRenderer.Draw(timestep, graphics, ref matrix, avatar, universe);
			this._catalogueRenderer.Draw(graphics, ref matrix, avatar, timestep);
			this._inventoryRenderer.Draw(graphics, ref matrix, avatar, timestep);
			this._wardrobeRenderer.Draw(graphics, ref matrix, avatar, avatarPainter, timestep);
			this._collectionsRenderer.Draw(graphics, ref matrix, avatar);
			this._characterCreatorRenderer.Draw(graphics, ref matrix, avatar, avatarPainter, timestep);
			this._achievementsRenderer.Draw(graphics, ref matrix, avatar);
			this._shippingCatalogueRenderer.Draw(graphics, ref matrix, avatar, timestep);
			this._notificationRenderer.Draw(graphics, ref matrix, avatar, timestep);
			this._mailboxRenderer.Draw(graphics, ref matrix, avatar, timestep);
			this._recipeBookRenderer.Draw(graphics, ref matrix, avatar, timestep);

			this.TextRenderer.Draw(graphics);
		}

		/// <summary>
		/// Chooses the dock site the cursor acts on, with outputs for the dock preview and craft
		/// preview. Site priority is the dock site, then the input site while an item is held, then
		/// the output site, with the shelf site as the starting default.
		/// </summary>
		private void CheckAndSetDockSitePreviews(AvatarController avatarController, ItemStack activeItem, DockTileStateEntityLogic dockTSE, out DockSite currentValidSite, ref Vector3F cursorColor, ref Vector3F entityCursorColor, out ValidDockable dockPreview, out ReactionDefinition craftPreviewReaction) {
			// All outs are cleared first, so with a null dock entity the caller gets no site, no
			// preview and no reaction.
			currentValidSite = null;
			dockPreview = null;
			craftPreviewReaction = null;
			if (dockTSE != null) {
				DockSite dockSite;
				DockSite inputSite;
				DockSite outputSite;
				DockSite shelfSite;
				avatarController.GetRelevantSites(dockTSE, out dockSite, out inputSite, out outputSite, out shelfSite);

				currentValidSite = shelfSite;

				if (dockSite != null) {
					currentValidSite = dockSite;
					// The undock colour is used only when the docked item can be removed;
					// otherwise the entity colour stays as passed in.
					if (currentValidSite.CanUndock()) {
						entityCursorColor = Constants.UnDockCursorColor;
					}
				} else if (inputSite != null && !activeItem.IsNull()) {
					currentValidSite = inputSite;
					cursorColor = Constants.CursorColor;
					entityCursorColor = Constants.DockCursorColor;
					// FindEntry returns the dock slot for the held item; the caller skips tile
					// placement previews when this is non-null.
					dockPreview = currentValidSite.FindEntry(activeItem.Item);
				} else if (outputSite != null) {
					currentValidSite = outputSite;
					cursorColor = Constants.DockCursorColor;
				}

				if (currentValidSite != null) {
					var merchantSite = currentValidSite as MerchantSellToSite;
					var merchantBuySite = currentValidSite as MerchantBuyFromSite;
					var selectedReaction = avatarController.GetSelectedReaction();

					// A selected reaction on an idle site takes precedence over the merchant
					// colours. The craft preview reaction is only ever set here, so a non-null
					// reaction implies a dock entity.
					if (!selectedReaction.IsNullOrEmpty() && !currentValidSite.IsBusy()) {
						craftPreviewReaction = GameContext.ReactionDatabase.GetReactionDefinition(selectedReaction);
						entityCursorColor = Constants.InteractCursorColour;
						cursorColor = Constants.InteractCursorColour;
					} else if (merchantSite != null && merchantSite.TotalSellPrice >= 0) {
						cursorColor = Constants.InteractCursorColour;
					} else if (merchantBuySite != null && merchantBuySite.TotalBuyPrice > 0) {
						cursorColor = Constants.CursorColor;
					}
				}
			}
		}


		/// <summary>
		/// Asks the held item for placement previews and turns each one into either a cached mesh
		/// plus matrix or an entity position to outline; it also drives the totem particle preview.
		/// </summary>
		private void CheckAndSetTilePlacementPreviews(Vector3D renderOrigin, Entity avatar, AvatarController avatarController, Universe universe, ItemStack activeItem, out Vector3F tileOffset, out bool overlayBypass, ref Vector3F cursorColor) {
			tileOffset = Vector3F.Zero;
			overlayBypass = false;

			// PlacementTilePreview fills _previewsScratch, which the caller clears at the end of
			// the frame.
			if (activeItem.Item.PlacementTilePreview(avatarController, avatar, universe, _previewsScratch)) {
				if (_previewsScratch.Count > 0) {
					// When previews exist, overlayBypass stops CheckAndSetInteractionCursor from
					// building the hovered-tile mesh, so only the previews get meshes.
					overlayBypass = true;
					cursorColor = Constants.InteractCursorColour;

					foreach (var preview in _previewsScratch) {
						// The 3x3x3 neighbourhood around the preview is read into the shared
						// region; if the read fails, this preview is skipped.
						if (universe.ReadTileRegion(preview.Key - Vector3I.One, new Vector3I(3), _cursorTileRegion, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) {
							var totemComponent = preview.Value.Configuration.Components.GetOrDefault<TotemComponent>();
							if (totemComponent != null) {
								this._totemActive = true;

								var pos = preview.Key;
								var tile = preview.Value;

								TotemConfiguration totemConfiguration = GameContext.TotemDatabase.GetTotemConfiguration(totemComponent.TotemCode);
								// The totem's centre offset is rotated by the tile variant's
								// rotation and added to the preview position.
								Vector3I origin = pos + tile.Configuration.RotatePosition(tile.Configuration.Rotation(tile.Variant()), totemConfiguration.CentreOffset);
								// Rotating a size can flip the sign of some components, so Abs
								// keeps the region extents positive.
								Vector3I region = tile.Configuration.RotatePosition(tile.Configuration.Rotation(tile.Variant()), totemConfiguration.Region).Abs();
								// Init runs only when the centre or region changes, so a steady
								// preview keeps its particle state from frame to frame.
								if (origin != this._totemCentre || region != this._totemRegion) {
									this._totemRegion = region;
									this._totemCentre = origin;
									this._totemParticleRenderer.Init(this._totemCentre, this._totemRegion);
								}
							}

							// A custom-rendered tile that already matches the world tile at the
							// region centre is outlined through the entity at its compound core.
							if (preview.Value.Configuration.UseCustomRendering && _cursorTileRegion[13] == preview.Value) {
								Vector3I adjusted;
								universe.FindCompoundTileCore(preview.Key, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out adjusted);

								this._placableEntityPreviews.Add(adjusted);
							} else {
								// The return value is ignored; tileOffset is whatever TileOffset
								// wrote.
								if (
									!universe.TileOffset(preview.Value, preview.Key, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileOffset, 0)) {
								}

								// The physics region chunk tag is part of the cache key, so a new
								// tag causes a rebuild even for the same position and tile.
								long chunkTag = avatarController.Physics.RegionChunkTag;
								VertexDrawable drawable;
								if (!this._builderCache.TryGetValue(new BuilderCacheEntry(preview.Key, preview.Value, chunkTag), out drawable)) {
									// The preview tile is written into the centre slot before
									// building, so the mesh is built from the preview tile with
									// the real neighbours read above.
									this._cursorTileRegion[13] = preview.Value;
									preview.Value.Configuration.BuildOverlayCursor(preview.Key, this._cursorTileRegion, this._cursorTileLighting, this._cursorTileEmissiveLighting, this._builder, tileOffset, this._cornerBuilder);

									VertexDrawable pooled = this._builder.ToDrawable();
									drawable = pooled;

									this._builderCache.Add(new BuilderCacheEntry(preview.Key, preview.Value, chunkTag), drawable);
								}

								this._placableCursorDrawable.Add(drawable);
								// The translation is the tile centre relative to the render
								// origin, shifted by -4 on each axis and a further -1 on y; the
								// same formula is used for the hovered cursor and the grid cursor
								// base.
								this._placableCursorMatrix4F.Add(Matrix4F.CreateTranslation(-new Vector3F(4.0f) + (preview.Key.ToTileCenterVector3D() - renderOrigin).ToVector3F() - new Vector3F(0.0f, 1.0f, 0.0f)));
							}
						}
					}
				}
			}

			// A placement problem overrides any colour chosen above with the error colour and
			// turns the totem preview off for this frame.
			if (activeItem.Item.TilePlacementProblem()) {
				cursorColor = Constants.ErrorCursorColor;
				this._totemActive = false;
			}
		}

		/// <summary>
		/// Decides whether the hovered tile's outline mesh is drawn and builds or reuses it through
		/// the single-entry cache; it can also recolour the cursor for a pickable plant under the
		/// tile.
		/// </summary>
		private void CheckAndSetInteractionCursor(Vector3D renderOrigin, AvatarController avatarController, Universe universe, Vector3I cursor, bool lookingAtTile, bool overlayBypass, out bool drawOverlay, out Vector3F tileOffset, out VertexDrawable cursorDrawable, ref Matrix4F cursorMatrix4F, ref Vector3F cursorColor) {
			drawOverlay = false;
			cursorDrawable = null;
			Vector3F offset;
			// If TileOffset fails, nothing is drawn, but the offset it wrote is still copied to
			// tileOffset at the end.
			if (universe.TileOffset(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out offset)) {
				if (lookingAtTile) {
					Vector3I adjusted;
					Tile tile;
					if (universe.FindReadCompoundTileCore(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out adjusted, out tile)) {
						// Custom-rendered tiles are outlined through their entity by the caller,
						// so they get no overlay mesh here.
						if (!tile.Configuration.UseCustomRendering) {
							drawOverlay = true;
						}

						// No mesh is built while placement previews are active.
						if (universe.ReadTileRegion(adjusted - Vector3I.One, new Vector3I(3), this._cursorTileRegion, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) && !overlayBypass) {
							Tile skyTile = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky").MakeTile();

							// All 26 neighbours become sky and only the centre slot 13 is kept, so
							// the cursor mesh is built as if the tile stood alone.
							for (int i = 0; i < 27; i++) {
								if(i == 13)continue;
								this._cursorTileRegion[i] = skyTile;
							}

							if (this._cursorDrawableCache != null) {
								// Despite its name, stale is true when the cache can be reused:
								// the offset and location match and the loop below finds all 27
								// tiles equal. When it is false, the cached mesh is released.
								bool stale = this._cursorDrawableCacheOffset == offset && this._cursorDrawableCacheLocation == adjusted;
								for (int i = 0; i < this._cursorTileRegion.Length; i++)
									if (this._cursorTileRegion[i] != this._cursorDrawableCacheKey[i]) {
										stale = false;
										break;
									}
								if (!stale) {
									VertexDrawable.Release(ref this._cursorDrawableCache);
								}
							}

							// Built after a release or on the first use; the key arrays are copied
							// so the next frame can compare against them.
							if (this._cursorDrawableCache == null) {
								this._cursorTileRegion[13].Configuration.BuildOverlayCursor(adjusted, this._cursorTileRegion, this._cursorTileLighting, this._cursorTileEmissiveLighting, this._builder, offset, this._cornerBuilder);
								this._cursorDrawableCache = this._builder.ToDrawable();
								this._cursorDrawableCacheLocation = adjusted;
								this._cursorDrawableCacheOffset = offset;
								for (int i = 0; i < this._cursorTileRegion.Length; i++)
									this._cursorDrawableCacheKey[i] = this._cursorTileRegion[i];
							}

							cursorDrawable = this._cursorDrawableCache;
							// Uses the compound core position rather than the raw cursor, so
							// multi-tile objects are outlined at their core.
							cursorMatrix4F = Matrix4F.CreateTranslation(-new Vector3F(4.0f) + (adjusted.ToTileCenterVector3D() - renderOrigin).ToVector3F() - new Vector3F(0.0f, 1.0f, 0.0f));
						}

						// The plant check looks at the tile one step below the core.
						var weed = adjusted + Direction.Down.ToVector();
						PlantConfiguration plant;
						Tile plantTile;
						if (GameContext.FarmingDatabase.TryGetPlant(weed, universe, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out plant, out plantTile)) {
							// The colour changes only while the main control is not held down;
							// weed plants use the undock colour and other plants use the interact
							// colour.
							if (plant.CanBePicked(plantTile) && !avatarController.Controller.ControlState(ControlAxis.Main).Down) {
								if (plant.UseWeedCursorColour)
									cursorColor = Constants.UnDockCursorColor;
								else
									cursorColor = Constants.InteractCursorColour;
							}
						}
					}
				}
			}

			tileOffset = offset;
		}

		/// <summary>
		/// Shows the selected reaction's results spinning in the craft result site, each with a
		/// count billboard when more than one would be there.
		/// </summary>
		private void DrawCraftPreview(DeviceContext graphics, Vector3D renderOrigin, DockTileStateEntityLogic dockTileStateEntityLogic, ReactionDefinition craftPreviewReaction, DockSite previewSite) {
			// The site passed in is replaced by the reaction's craft result site on the same dock.
			previewSite = dockTileStateEntityLogic.GetSite(dockTileStateEntityLogic.GetTileConfig().DockDefinition.CraftResultSite);
			// Nothing is drawn when the result site holds something or is busy.
			if (!previewSite.IsEmpty() || previewSite.IsBusy()) {
				return;
			}

			// ReSharper disable once ForCanBeConvertedToForeach
			for (int i = 0; i < craftPreviewReaction.Results.Count; i++) {
				var result = craftPreviewReaction.Results[i];
				// The list grows to match the result count; slots are reused so SpawnItem can
				// receive the previous item at that index.
				if (_craftPreviewItems.Count <= i) {
					_craftPreviewItems.Add(new KeyValuePair<Item, int>(null, 0));
				}
				// Treasure results have no fixed item, so they become NullItem and are skipped
				// when drawing.
				var item = !result.ReactionTreasure.IsNullOrEmpty() ? Item.NullItem : GameContext.ItemDatabase.SpawnItem(result.ItemBlob, _craftPreviewItems[i].Key);

				_craftPreviewItems[i] = new KeyValuePair<Item, int>(item, result.Quantity);
			}

			// Trims leftover slots from a reaction with more results than the current one.
			while (_craftPreviewItems.Count > craftPreviewReaction.Results.Count) {
				_craftPreviewItems.RemoveAt(_craftPreviewItems.Count - 1);
			}

			foreach (var kvp in _craftPreviewItems) {
				if (kvp.Key == Item.NullItem) {
					continue;
				}

				var position = previewSite.FindEntry(kvp.Key);
				if (position != null) {
					Vector3D itemRotation = position.Rotation + previewSite.Rotation.ToVector3D();
					// Yaw comes from wall-clock seconds modulo 2π, so the item turns at one radian
					// per second and completes a turn about every 6.28 seconds.
					itemRotation.X = (DateTime.UtcNow - new DateTime()).TotalMilliseconds * 0.001 % (Math.PI * 2);

					Vector3D itemPosition = position.Offset + previewSite.GetWorldPosition();
					var localOrientation = Matrix.CreateFromYawPitchRoll((float)itemRotation.X, (float)itemRotation.Y, (float)itemRotation.Z).ToMatrix4F();
					var worldOrientation = ItemConfiguration.DetermineDockedMatrix(ref localOrientation, ref Matrix4F.Identity, renderOrigin, kvp.Key, itemPosition);
					ClientContext.ItemRendererManager.RenderInWorldFullSized(kvp.Key, graphics, ref worldOrientation, previewSite.Config.Compact, false);

					// The count includes a stack of the same item already docked in the site.
					int count = kvp.Value;
					if (previewSite.DockedItem.Stack.Item.Same(kvp.Key)) {
						count += previewSite.DockedItem.Stack.Count;
					}

					if (count > 1) {
						// The billboard radius is the model's bounding radius plus a fixed margin
						// on x and z, scaled down for compact sites.
						double yScale = kvp.Key.Configuration.ModelBoundingBox.Radius.Z + Constants.DockedItemCountBillboardRadius;
						double xScale = kvp.Key.Configuration.ModelBoundingBox.Radius.X + Constants.DockedItemCountBillboardRadius;

						if (previewSite.Config.Compact) {
							yScale *= Constants.CompactDrawableScalingFactor;
							xScale *= Constants.CompactDrawableScalingFactor;
						}

						var iconBillboardRadius = new Vector3D(xScale, Constants.DockedItemCountBillboardRadius, yScale);

						BillboardRenderer.DrawInteger(count, itemPosition, iconBillboardRadius, 1.0f);
					}
				}
			}

		}

		/// <summary>
		/// Draws the wireframe cube at the cursor and at every placement preview matrix with
		/// different colour offsets.
		/// </summary>
		private void DrawGridCursor(DeviceContext graphics, ref Matrix4F viewMatrix, Matrix4F baseCursorMatrix4F, Vector3F tileOffset) {
			graphics.SetShaderValue("xColorPostProcessOffset", new Vector3F(0.8f));

			// The 3.5, 4.5, 3.5 shift cancels most of the base -4, -5, -4 translation, leaving the
			// cube at -0.5 on each axis from the tile centre plus tileOffset.
			Matrix4F cursorMatrix4F = baseCursorMatrix4F.Translate(new Vector3F(3.5f +tileOffset.X, 4.5f + tileOffset.Y, 3.5f + tileOffset.Z)).Multiply(ref viewMatrix);
			this._lineCube.Render(graphics, ref cursorMatrix4F);

			// Only the count of preview drawables matters here, because the loop walks the matrix
			// list.
			if (this._placableCursorDrawable != null) {
				graphics.SetShaderValue("xColorPostProcessOffset", new Vector3F(0.3f, 0.3f, 0.8f));

				foreach (Matrix4F term in this._placableCursorMatrix4F) {
					Matrix4F matrix = term.Translate(new Vector3F(3.5f + tileOffset.X, 4.5f + tileOffset.Y,
						3.5f + tileOffset.Z)).Multiply(ref viewMatrix);
					this._lineCube.Render(graphics, ref matrix);
				}
			}
		}

		/// <summary>
		/// Draws the held item where it would dock. If the same item is already docked, its
		/// rotation is reused and the position stays zero.
		/// </summary>
		private void DrawDockPreview(DeviceContext graphics, Vector3D renderOrigin, ValidDockable dockPreview, DockSite currentValidSite, Item activeItem, AvatarController avatar) {
			if (dockPreview != null) {
				Vector3D itemRotation = dockPreview.Rotation + currentValidSite.Rotation.ToVector3D();
				var itemPosition = new Vector3D();

				Matrix4F dockingRotation;
				if (currentValidSite.DockedItem.Stack.Item.Same(activeItem)) {
					dockingRotation = currentValidSite.DockedItem.DockRotationMatrix;
				} else {
					itemPosition = DockSite.GetDockedWorldPosition(activeItem, currentValidSite, dockPreview.Offset);
					// PlacementRotation counts quarter turns, so a value of 3 adds 3π/2 of yaw on
					// top of the slot's own rotation.
					float placementRotation = (float)(Math.PI / 2 * avatar.PlacementRotation());
					dockingRotation = Matrix.CreateFromYawPitchRoll((float)(placementRotation + itemRotation.X), (float)itemRotation.Y, (float)itemRotation.Z).ToMatrix4F();
				}
				var worldOrientation = ItemConfiguration.DetermineDockedMatrix(ref dockingRotation, ref Matrix4F.Identity, renderOrigin, activeItem, itemPosition);
				ClientContext.ItemRendererManager.RenderInWorldFullSized(activeItem, graphics, ref worldOrientation, currentValidSite.Config.Compact, false);
			}
		}

		/// <summary>
		/// Redraws items sitting in idle, non-empty craft sites when no reaction is selected; in
		/// the second stencil pass the caller sets the error colour before this call.
		/// </summary>
		private void DrawBadInputPreview(DeviceContext graphics, ref Matrix4F viewMatrix, Vector3D renderOrigin, DockTileStateEntityLogic dockTileStateEntityLogic, ReactionDefinition craftPreviewReaction) {
			foreach (var site in dockTileStateEntityLogic.GetSites()) {
				if (craftPreviewReaction == null && site.Config.IsCraftSite && !site.IsBusy()) {
					if (!site.IsEmpty()) {
						var worldOrientation = ItemConfiguration.DetermineDockedMatrix(ref site.DockedItem.DockRotationMatrix, ref viewMatrix, renderOrigin, site.DockedItem.Stack.Item, site.GetDockedWorldPosition());
						ClientContext.ItemRendererManager.RenderInWorldFullSized(site.DockedItem.Stack.Item, graphics, ref worldOrientation, site.Config.Compact, false);
					}
				}
			}
		}

		/// <summary>
		/// Redraws the item in the one site equal to the given site so it can be outlined as
		/// undockable. The caller passes the avatar's docked-item site here, not the hovered site.
		/// </summary>
		private void DrawUndockPreview(DeviceContext graphics, ref Matrix4F viewMatrix, Vector3D renderOrigin, DockTileStateEntityLogic dockTileStateEntityLogic, ReactionDefinition craftPreviewReaction, DockSite currentValidSite) {
			foreach (var site in dockTileStateEntityLogic.GetSites()) {
				// With a reaction selected, the result site is left to DrawCraftPreview, and when
				// no result site is named every site is skipped.
				if (craftPreviewReaction != null && (dockTileStateEntityLogic.GetTileConfig().DockDefinition.CraftResultSite.IsNullOrEmpty() || dockTileStateEntityLogic.GetTileConfig().DockDefinition.CraftResultSite == site.Config.SiteName)) {
					continue;
				}

				if (site == currentValidSite) {
					if (site.CanUndock()) {
						if (!site.IsEmpty()) {
							var worldOrientation = ItemConfiguration.DetermineDockedMatrix(ref site.DockedItem.DockRotationMatrix, ref viewMatrix, renderOrigin, site.DockedItem.Stack.Item, site.GetDockedWorldPosition());
							ClientContext.ItemRendererManager.RenderInWorldFullSized(site.DockedItem.Stack.Item, graphics, ref worldOrientation, site.Config.Compact, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Renders the world cursor for one frame. Map mode outlines selected entities; otherwise
		/// it gathers previews, then runs two stencil mask and fill rounds, one for tiles and
		/// entities and one for docked item previews.
		/// </summary>
		public void DrawSelectionCursor(DeviceContext graphics, ref Matrix4F viewMatrix, Vector3D renderOrigin, Entity avatar, AvatarController avatarController, Universe universe, Timestep renderTimestep) {
			// Nothing is drawn in camera mode, selfie mode or without an avatar; the cleanup at
			// the end of the scope is skipped too.
			if (avatar == null || Constants.CameraMode || ClientContext.PlayerFacade.IsInSelfieMode) {
				return;
			}

			using (TraceScope tr = new TraceScope(TraceKeys.UniverseRenderer_DrawSelectionCursor)) {
				// Culling is off for the overlay meshes and restored to counter-clockwise culling,
				// with depth read and write back on, at the end of the scope.
				graphics.SetRasterizerState(CullMode.None);

				ItemStack activeItem = avatarController.ActiveItem(avatar);

				Vector3I cursor;
				Vector3I lastEmpty;

				bool lookingAtTile = avatarController.LookingAtTile(out cursor, out lastEmpty);
				bool overlayBypass = false;

				Vector3F cursorColor = Constants.CursorColor;

				Entity lookedAtEntity = null;

				EntityId lookedAtEntityId;
				// If the id is not found, TryGetEntity leaves lookedAtEntity null, so no entity is
				// outlined.
				if (avatarController.LookingAtEntity(out lookedAtEntityId)) universe.TryGetEntity(lookedAtEntityId, out lookedAtEntity);

				if (lookedAtEntity != null && lookedAtEntity.Logic.Interactable()) {
					cursorColor = Constants.InteractCursorColour;
				}

				// Map mode runs the same entity filter twice, first to write the stencil mask and
				// then to fill the outline.
				if (ClientContext.PlayerFacade.RenderHeadsInMapMode) {
					graphics.PushShader();

					graphics.SetStencilMode();
					graphics.ClearStencil();

					graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshStippleShadowMapping" : "FatQuadMeshStipple"));
					graphics.SetShaderValue("xZBias", -0.00015f);
					// The current colour offset is saved so it can be restored after the outline
					// colours change it.
					Vector3F oldvalue = graphics.GetShaderValueVector3F("xColorPostProcessOffset");
					foreach (KeyValuePair<EntityId, Entity> kvp in universe.AllEntities()) {
						var questLogic = kvp.Value.Logic as QuestTileStateEntityLogic;
						var multiSweepLogic = kvp.Value.Logic as MultiSweepableTileStateEntityLogic;

						var tseQuestOnMap = (questLogic != null && questLogic.GetTileConfig().QuestTSEAppearsOnMap) || (multiSweepLogic != null && multiSweepLogic.GetTileConfig().QuestTSEAppearsOnMap);
						if ((((kvp.Value.PlayerEntityLogic != null || kvp.Value.Kind == "villager") ||
							   kvp.Value.Kind == FarmAnimalEntityBuilder.KindCode) ||
							   tseQuestOnMap) ||
							   kvp.Value.Kind == PetEntityBuilder.KindCode ||
							   (kvp.Value.Kind == TotemTileStateEntityBuilder.KindCode && (kvp.Value.Logic as TotemTileStateEntityLogic).TotemConfig.ShowOnMap)) {
							ClientContext.EntityRenderer.RenderOutlineMask(graphics, ref viewMatrix, renderOrigin, universe,
								renderTimestep, kvp.Value, avatarController);
						}
					}

					graphics.UseStencilMode();
					graphics.SetShader(graphics.GetShader("OutlineFatQuadMeshStippleColored"));
					graphics.SetShaderValue("xColorPostProcessOffset", cursorColor);

					foreach (KeyValuePair<EntityId, Entity> kvp in universe.AllEntities()) {
						var questLogic = kvp.Value.Logic as QuestTileStateEntityLogic;
						var multiSweepLogic = kvp.Value.Logic as MultiSweepableTileStateEntityLogic;

						var tseQuestOnMap = (questLogic != null && questLogic.GetTileConfig().QuestTSEAppearsOnMap) || (multiSweepLogic != null && multiSweepLogic.GetTileConfig().QuestTSEAppearsOnMap);
						// Quest entities shown on the map get the error colour; the colour is set
						// back to cursorColor after each one.
						if (tseQuestOnMap) graphics.SetShaderValue("xColorPostProcessOffset", Constants.ErrorCursorColor);
						if ((((kvp.Value.PlayerEntityLogic != null || kvp.Value.Kind == "villager") ||
							  kvp.Value.Kind == FarmAnimalEntityBuilder.KindCode) ||
							  tseQuestOnMap) ||
							  kvp.Value.Kind == PetEntityBuilder.KindCode ||
							  (kvp.Value.Kind == TotemTileStateEntityBuilder.KindCode && (kvp.Value.Logic as TotemTileStateEntityLogic).TotemConfig.ShowOnMap)) {
							ClientContext.EntityRenderer.RenderOutlineFill(graphics, ref viewMatrix, renderOrigin, universe,
								renderTimestep, kvp.Value, avatarController);
						}
						if (tseQuestOnMap) graphics.SetShaderValue("xColorPostProcessOffset", cursorColor);
					}

					graphics.LeaveStencilMode();
					graphics.SetShaderValue("xColorPostProcessOffset", oldvalue);
					graphics.SetShaderValue("xZBias", 0f);
					graphics.PopShader();
				} else if (!lookingAtTile && !avatarController.ShowTilePlacementPreview() && lookedAtEntity == null) {

				} else {
					TileStateEntityLogic lookedAtTSE = null;

					// A tile-state entity under the cursor is looked up only when no free entity
					// is looked at.
					if (lookedAtEntity == null) {
						if (!universe.TryFetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAtTSE)) {
							lookedAtTSE = null;
						}
					}

					var dockTileStateEntityLogic = lookedAtTSE as DockTileStateEntityLogic;

					Vector3F entityCursorColor = Constants.CursorColor;
					bool shouldRenderEntityOutline = false;
					Vector3I adjusted;
					Tile tile;
					if (universe.FindReadCompoundTileCore(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out adjusted, out tile)) {
						// Custom-rendered tiles other than docks get an entity outline instead of
						// the overlay mesh.
						shouldRenderEntityOutline = tile.Configuration.UseCustomRendering && dockTileStateEntityLogic == null;
					}

					if (lookedAtTSE != null && lookedAtTSE.Interactable()) {
						cursorColor = lookedAtTSE.InteractCursorColour();
					}

					DockSite currentValidSite;
					ValidDockable dockPreview;
					ReactionDefinition craftPreviewReaction;
					this.CheckAndSetDockSitePreviews(avatarController, activeItem, dockTileStateEntityLogic, out currentValidSite, ref cursorColor, ref entityCursorColor, out dockPreview, out craftPreviewReaction);

					Vector3F tileOffset;
					// Tile placement previews are skipped while a dock preview is shown, which
					// leaves overlayBypass false.
					if (dockPreview == null) {
						this.CheckAndSetTilePlacementPreviews(renderOrigin, avatar, avatarController, universe, activeItem, out tileOffset,
							out overlayBypass, ref cursorColor);
					}

					bool drawOverlay;
					VertexDrawable cursorDrawable = null;
					Matrix4F cursorMatrix4F = Matrix4F.Identity;
					Matrix4F baseCursorMatrix4F = Matrix4F.CreateTranslation(-new Vector3F(4.0f) + (cursor.ToTileCenterVector3D() - renderOrigin).ToVector3F() - new Vector3F(0.0f, 1.0f, 0.0f));

					// Runs after the placement previews because it reads overlayBypass; it writes
					// tileOffset, which the grid cursor then uses.
					this.CheckAndSetInteractionCursor(renderOrigin, avatarController, universe, cursor, lookingAtTile, overlayBypass, out drawOverlay, out tileOffset, out cursorDrawable, ref cursorMatrix4F, ref cursorColor);

					graphics.PushShader();

					DockSite placementSite = currentValidSite;
					var oldvalue = graphics.GetShaderValueVector3F("xColorPostProcessOffset");

					// First round: the stipple shader writes the stencil mask with a small
					// negative z-bias.
					graphics.SetStencilMode();
					graphics.ClearStencil();
					graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshStippleShadowMapping" : "FatQuadMeshStipple"));
					graphics.SetShaderValue("xZBias", -0.00015f);
					if (this._placableEntityPreviews.Count > 0) {
						foreach (Vector3I key in this._placableEntityPreviews) {
							TileStateEntityLogic tileStateEntityLogic = universe.FetchTileStateEntityLogic(key, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
							if (tileStateEntityLogic != null)
								ClientContext.EntityRenderer.RenderOutlineMask(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, tileStateEntityLogic.Entity, avatarController);
						}
					}

					if (dockTileStateEntityLogic != null) {
						ClientContext.EntityRenderer.RenderOutlineMask(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, dockTileStateEntityLogic.Entity, avatarController);
					}

					if (shouldRenderEntityOutline && lookedAtTSE != null) {
						ClientContext.EntityRenderer.RenderOutlineMask(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, lookedAtTSE.Entity, avatarController);
					}

					if (lookedAtEntity != null) {
						ClientContext.EntityRenderer.RenderOutlineMask(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, lookedAtEntity, avatarController);
					}

					// The hovered-tile mesh is drawn in both passes; billboards for a hovered dock
					// are drawn only in the mask pass.
					if (drawOverlay && cursorDrawable != null) {
						Matrix4F cursorWvpm = cursorMatrix4F.Multiply(ref viewMatrix);
						cursorDrawable.Render(graphics, ref cursorWvpm);

						if (dockTileStateEntityLogic != null) {
							ClientContext.EntityRenderer.RenderBillboards(graphics, ref viewMatrix, renderOrigin, dockTileStateEntityLogic.Entity);
						}
					}

					if (this._placableCursorDrawable.Count > 0) {
						// ReSharper disable once ForCanBeConvertedToForeach
						for (int i = 0; i < this._placableCursorDrawable.Count; i++) {
							Matrix4F term = this._placableCursorMatrix4F[i].Multiply(ref viewMatrix);
							this._placableCursorDrawable[i].Render(graphics, ref term);
						}
					}

					if (Constants.RenderGridCursor)
						this.DrawGridCursor(graphics, ref viewMatrix, baseCursorMatrix4F, tileOffset);

					// The same shapes are drawn again through the mask with the outline shader in
					// cursorColor.
					graphics.UseStencilMode();
					graphics.SetShader(graphics.GetShader("OutlineFatQuadMeshStippleColored"));
					graphics.SetShaderValue("xColorPostProcessOffset", cursorColor);

					if (drawOverlay && cursorDrawable != null) {
						Matrix4F cursorWvpm = cursorMatrix4F.Multiply(ref viewMatrix);
						cursorDrawable.Render(graphics, ref cursorWvpm);
					}

					if (this._placableCursorDrawable != null) {
						for (int i = 0; i < this._placableCursorDrawable.Count; i++) {
							Matrix4F term = this._placableCursorMatrix4F[i].Multiply(ref viewMatrix);
							this._placableCursorDrawable[i].Render(graphics, ref term);
						}
					}

					if (this._placableEntityPreviews.Count > 0) {
						foreach (Vector3I key in this._placableEntityPreviews) {
							TileStateEntityLogic tileStateEntityLogic = universe.FetchTileStateEntityLogic(key, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
							if (tileStateEntityLogic != null)
								ClientContext.EntityRenderer.RenderOutlineFill(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, tileStateEntityLogic.Entity, avatarController);
						}
					}
					if (dockTileStateEntityLogic != null) {
						ClientContext.EntityRenderer.RenderOutlineFill(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, dockTileStateEntityLogic.Entity, avatarController);
					}

					if (shouldRenderEntityOutline && lookedAtTSE != null) {
						ClientContext.EntityRenderer.RenderOutlineFill(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, lookedAtTSE.Entity, avatarController);
					}

					if (lookedAtEntity != null) {
						ClientContext.EntityRenderer.RenderOutlineFill(graphics, ref viewMatrix, renderOrigin, universe, renderTimestep, lookedAtEntity, avatarController);
					}

					// Second round: the stencil is cleared and the docked-item previews are masked
					// and then outlined in the entity colour.
					graphics.SetStencilMode();
					graphics.ClearStencil();
					graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshStippleShadowMapping" : "FatQuadMeshStipple"));
					graphics.SetShaderValue("xZBias", -0.00015f);

					DockSite currentlyDocked;
					// A failed lookup leaves currentlyDocked null, so DrawUndockPreview matches no
					// site.
					if (!avatarController.TryGetDockedItemSite(universe, out currentlyDocked)) {
						currentlyDocked = null;
					}

					if (dockTileStateEntityLogic != null) {
						this.DrawDockPreview(graphics, renderOrigin, dockPreview, currentValidSite, activeItem.Item, avatarController);
						this.DrawUndockPreview(graphics, ref viewMatrix, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction, currentlyDocked);
						this.DrawBadInputPreview(graphics, ref viewMatrix, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction);
					}

					// placementSite is non-null only when a dock entity was found, so the dock
					// entity is non-null here as well.
					if (placementSite != null && craftPreviewReaction != null) {
						this.DrawCraftPreview(graphics, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction, placementSite);
					}

					graphics.UseStencilMode();
					graphics.SetShader(graphics.GetShader("OutlineFatQuadMeshStippleColored"));
					graphics.SetShaderValue("xColorPostProcessOffset", entityCursorColor);

					if (dockTileStateEntityLogic != null) {
						this.DrawDockPreview(graphics, renderOrigin, dockPreview, currentValidSite, activeItem.Item, avatarController);
						// Bad inputs are outlined in the error colour, then the entity colour is
						// set back for the undock preview.
						graphics.SetShaderValue("xColorPostProcessOffset", Constants.ErrorCursorColor);
						this.DrawBadInputPreview(graphics, ref viewMatrix, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction);
						graphics.SetShaderValue("xColorPostProcessOffset", entityCursorColor);
						this.DrawUndockPreview(graphics, ref viewMatrix, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction, currentlyDocked);
					}

					if (placementSite != null && craftPreviewReaction != null) {
						this.DrawCraftPreview(graphics, renderOrigin, dockTileStateEntityLogic, craftPreviewReaction, placementSite);
					}

					graphics.LeaveStencilMode();
					// The saved colour offset and zero z-bias are restored before the shader is
					// popped.
					graphics.SetShaderValue("xColorPostProcessOffset", oldvalue);
					graphics.SetShaderValue("xZBias", 0f);
					graphics.PopShader();

					// Without a reaction, the spawned preview items are dropped so a later
					// reaction starts with empty slots.
					if (craftPreviewReaction == null) {
						this._craftPreviewItems.Clear();
					}

					if (this._totemActive)
						this._totemParticleRenderer.Render(renderTimestep);
				}

				// Billboards queued this frame, such as craft counts, are drawn and then purged.
				BillboardRenderer.Draw(graphics, renderOrigin, ref viewMatrix);
				BillboardRenderer.Purge();

				// The per-frame scratch state is reset on every path through the scope, including
				// map mode and the empty branch.
				this._previewsScratch.Clear();
				this._placableCursorMatrix4F.ClearDontZero();
				this._placableCursorDrawable.Clear();
				this._placableEntityPreviews.ClearDontZero();
				this._totemActive = false;

				VertexDrawable toRelease;
				// Every entry the builder cache reports as stale is released until none are left.
				while (this._builderCache.PopStale(out toRelease)) {
					VertexDrawable.Release(ref toRelease);
				}

				graphics.SetRasterizerState(CullMode.CullCounterClockwiseFace);

				graphics.DepthBuffer(true, true);
			}
		}

		/// <summary>
		/// Releases the hovered-tile mesh so the next frame builds it again; does nothing when no
		/// mesh is cached.
		/// </summary>
		public void ClearCursorDrawableCache() {
			if (this._cursorDrawableCache == null) return;
			VertexDrawable.Release(ref this._cursorDrawableCache);
		}

		/// <summary>
		/// Resets only the item wheel and the character creator.
		/// </summary>
		public void Reset() {
			this._itemWheel.Reset();
			this._characterCreatorRenderer.Reset();
		}
	}
}
