/*
 * Draws a dock tile-state entity on the client: its base tile model, its effects, the items docked
 * at each site with stack-count billboards, a process drawable that slides during an active craft,
 * and two floating name tags. RenderUpdate runs first each frame. It feeds effect queues into
 * renderers and decides whether the local player is looking at this dock. BeforeRender then uses
 * that flag to set up or drop the item tag. Render culls by mode, visibility and distance before
 * drawing docked items. Effect renderers come from a shared allocator pool and are handed back in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Docks;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;
using System.Linq;

namespace Dornenor.TileStates.Docks {
    public class DockTileStateEntityPainter : AnimatedTilePainter {
        /// <summary>
        /// Renders the entity's own effects; it is taken from the allocator pool and released back
        /// to it in Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        /// <summary>
        /// One effect renderer per site, keyed by site name and created the first time that site
        /// has an effect queue; entries stay until Dispose clears the map.
        /// </summary>
        private readonly Dictionary<string, EffectRenderer> _siteEffectRenderers = new Dictionary<string, EffectRenderer>();
        /// <summary>
        /// Tag showing the translated crafting keyword; created when keyword tags are on and the
        /// dock shows a keyword, disposed when the player turns keyword tags off.
        /// </summary>
        private NameTag _nameTag;
        /// <summary>
        /// Tag naming the docked item the local player looks at; BeforeRender registers and
        /// unregisters it following _isBeingLookedAtByLocalPlayer.
        /// </summary>
        private NameTag _itemTag;
        /// <summary>
        /// Last keyword translated, so the language lookup runs only when the dock's keyword
        /// changes.
        /// </summary>
        private string _cachedCraftingKeyword;
        private string _cachedCraftingKeywordTranslation;
        private readonly BillboardNumberRenderer _billboardNumberRenderer = new BillboardNumberRenderer();
        /// <summary>
        /// Recomputed in every RenderUpdate and read in BeforeRender; true only when the dock logic
        /// reports being looked at and the avatar's targeted tile resolves to this dock's location.
        /// </summary>
        protected bool _isBeingLookedAtByLocalPlayer;
        /// <summary>
        /// Slide state for the process drawable: _lerpStarted marks a running slide that began at
        /// _lerpStartStep and lasts _lerpDuration steps.
        /// </summary>
        private bool _lerpStarted;
        private Timestep _lerpStartStep;
        private Timestep _lerpDuration;
        /// <summary>
        /// Craft repetition counter recorded when the current slide began; a different counter
        /// value ends the slide.
        /// </summary>
        private long _lastRep = -1;
        /// <summary>
        /// Timestep of the previous Render call, used to measure the time between frames.
        /// </summary>
        private Timestep _lastStep;
        /// <summary>
        /// Pause state from the last RenderUpdate; while paused, Render moves the slide start
        /// forward so the slide does not advance.
        /// </summary>
        private bool _gamePaused;
        private double _shiftAmount;

        public DockTileStateEntityPainter(DockTileStateEntityBuilder builder) {
            Builder = builder;
        }

        public DockTileStateEntityBuilder Builder { get; private set; }

        /// <summary>
        /// Uses the dock's bottom centre as the entity position, both for the base painter and for
        /// the range checks in Render.
        /// </summary>
        protected override Vector3D EntityPosition(Timestep renderTimestep, Entity entity) {
            return entity.DockTileStateEntityLogic.GetBottomCenter();
        }

        protected override float EntityRotation(Entity entity) {
            return entity.DockTileStateEntityLogic.GetRotationInRadians();
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade, int updateSteps) {
            base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);
            // The entity's own effects are anchored at its physics position; site effects below
            // use each site's world position.
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
            _gamePaused = facade.IsGamePaused();
            // Site renderers are paused or resumed as a group on every update to follow the game
            // pause state.
            if (_gamePaused) {
                foreach (var effectRenderer in _siteEffectRenderers) effectRenderer.Value.PauseAll();
            } else {
                foreach (var effectRenderer in _siteEffectRenderers) effectRenderer.Value.ResumeAll();
            }
            var logic = entity.DockTileStateEntityLogic;
            foreach(var site in logic.GetSites()) {
                // Sites without an effect queue get no renderer update this frame.
                if (!site.HasEffectQueue()) continue;
                EffectRenderer renderer;
                if (!_siteEffectRenderers.TryGetValue(site.Config.SiteName, out renderer)) {
                    renderer = Allocator.EffectRenderer.Allocate();
                    _siteEffectRenderers[site.Config.SiteName] = renderer;
                }
                renderer.RenderUpdate(timestep, site.EffectQueue, entity, this, facade, site.GetWorldPosition());
            }
            // Reset first so every early return below leaves the flag false.
            _isBeingLookedAtByLocalPlayer = false;
            var ds = entity.DockTileStateEntityLogic;
            // The logic's flag alone is not enough; the avatar's own target tile must also resolve
            // to this dock.
            if (!ds.IsBeingLookedAt() || !avatarController.LookingAtTile(out var tile, out var tileFace))
                return;
            // The target is matched through its compound tile core, so looking at any tile of a
            // multi-tile dock counts; a core at another location belongs to a different entity.
            if (!facade.FindCompoundTileCore(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out var loc) || loc != ds.Location)
                return;
            _isBeingLookedAtByLocalPlayer = true;
        }

        /// <summary>
        /// Left empty: per-frame client state for the dock is kept in RenderUpdate and
        /// BeforeRender.
        /// </summary>
        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade) {
        }

        /// <summary>
        /// Returns the current physics position and velocity instead of past samples, with a zero
        /// heading.
        /// </summary>
        protected override void ReadHistoricalData(Entity entity, EntityUniverseFacade facade, Timestep step,
            out Vector3D position, out Vector3D velocity, out Vector2F heading) {
            position = entity.Physics.Position;
            velocity = entity.Physics.Velocity;
            heading = Vector2F.Zero;
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity,
            AvatarController avatarController, Timestep renderTimestep) {
            base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);
            // Clears the count billboards from the previous frame; Render queues fresh ones for
            // each site.
            _billboardNumberRenderer.Purge();
            var logic = entity.DockTileStateEntityLogic;
            var dockConfiguration = logic.GetTileConfig().DockDefinition;
            
            // The keyword tag needs three things: the player setting on, a non-empty keyword, and
            // the dock definition's ShowCraftingKeyword flag.
            if (ClientContext.PlayerFacade.ShowCraftingKeywordTags && !dockConfiguration.CraftingKeyword.IsNullOrEmpty() && dockConfiguration.ShowCraftingKeyword) {
                if (_nameTag == null) {
                    _nameTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
                }
                if (dockConfiguration.CraftingKeyword != _cachedCraftingKeyword) {
                    _cachedCraftingKeyword = dockConfiguration.CraftingKeyword;
                    // Keyword translations use the crafting.action.keyword. prefix, so a keyword K
                    // is looked up as crafting.action.keyword.K.
                    _cachedCraftingKeywordTranslation = ClientContext.LanguageDatabase.GetTranslationString("crafting.action.keyword." + dockConfiguration.CraftingKeyword);
                }
                // Placed at the bottom centre plus the logic's NameTagLocation offset.
                _nameTag.Setup(logic.GetBottomCenter() + logic.NameTagLocation.ToVector3D(), Constants.NameTagDefaultOffset, _cachedCraftingKeywordTranslation, false, false, false, false, "", "");
            } else if (!ClientContext.PlayerFacade.ShowCraftingKeywordTags && _nameTag != null) {
                _nameTag.Dispose();
                _nameTag = null;
            }

            var sites = logic.GetSites();
            // The item tag is unregistered as soon as this player stops looking at the dock.
            if (!_isBeingLookedAtByLocalPlayer) {
                if (_itemTag != null) {
                    ClientContext.NameTagRenderer.Unregister(_itemTag);
                    _itemTag = null;
                }
                return;
            }
            if (_itemTag == null) {
                _itemTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
            }
            // Only the site whose name matches the avatar's targeted docked-item site gets a tag,
            // and the first match returns.
            if (dockConfiguration.ShowNameTags) {
                for (var i = 0; i < sites.Count; i++) {
                    var site = sites[i];
                    if (site.Config.SiteName != avatarController.GetDockedItemSiteName()) continue;
                    var scale = site.Config.Compact ? Constants.CompactDrawableScalingFactor : 1.0f;
                    var lookedItem = avatarController.LookingAtDockedItem();
                    // Lifts the tag by the item's full bounding-box height, scaled down for
                    // compact sites; for example, a Y radius of 0.25 at a non-compact site lifts
                    // it 0.5 above the site position.
                    var nameTagYOffset = lookedItem.IsNull() ? 0 : lookedItem.Item.Configuration.ModelBoundingBox.Radius.Y * 2 * scale;
                    var line2Picture = false;
                    var line4Star = false;
                    var line2 = GetItemTag(site, avatarController, out line2Picture, out var line3, out line4Star);
                    _itemTag.Setup(site.GetWorldPosition() + new Vector3D(0.0, nameTagYOffset, 0.0), Constants.NameTagLowerOffset, line2, false, line2Picture, false, line4Star, line3, "");
                    return;
                }
            }
            // Looking at the dock with no matching site, or with name tags off, keeps the tag
            // registered but sets it up with empty text at the origin.
            _itemTag.Setup(new Vector3D(), Constants.NameTagDefaultOffset, "", false, true, false, false, "", "");
        }

        /// <summary>
        /// Returns the translated name of the docked item the avatar looks at and sets icon to its
        /// description image; with no item targeted, both strings are empty. Both flags are always
        /// false here; the method is virtual so subclasses can set them.
        /// </summary>
        public virtual string GetItemTag(DockSite site, AvatarController avatar, out bool usePetalTag, out string icon, out bool useStarBitTag) {
            usePetalTag = false;
            useStarBitTag = false;
            var lookedItem = avatar.LookingAtDockedItem();
            if (lookedItem.IsNull()) {
                icon = "";
                return "";
            }
            icon = lookedItem.Item.Configuration.DescriptionImage;
            return lookedItem.Item.GetItemTranslation(ClientContext.LanguageDatabase);
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin,
            Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
	          base.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, renderMode);
            var logic = entity.DockTileStateEntityLogic;
            // Measured before the early returns so _lastStep follows every Render call; the pause
            // correction below depends on it.
            var delta = renderTimestep - _lastStep;
            _lastStep = renderTimestep;
            // Nothing is drawn in Inside mode, effects included.
            if(renderMode == RenderMode.Inside)
                return;

            // Effects are drawn before the visibility, closed-container and distance checks, so
            // they still show when the docked items are culled.
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
            foreach (var effectRenderer in _siteEffectRenderers) {
                effectRenderer.Value.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
            }

            // Only normal passes test the view sphere; shadow passes skip it and rely on their own
            // distance check below.
            if(renderMode == RenderMode.Normal && !PlayerCanSee(EntityPosition(renderTimestep, entity), avatarController, renderTimestep, Constants.BaseRendererRadius))
                return;

            // A closed container hides all docked items, billboards and the process drawable.
            if(logic.GetContainerState() == ContainerState.Closed)
                return;

            // Shadow and normal passes use separate squared cull distances.
            if(renderMode == RenderMode.Shadow) {
                if(!PlayerInRange(EntityPosition(renderTimestep, entity), avatarController, renderTimestep, Constants.DockedItemRenderShadowCullDistanceSquared))
                    return;
            } else {
                if(!PlayerInRange(EntityPosition(renderTimestep, entity), avatarController, renderTimestep, Constants.DockedItemRenderCullDistanceSquared))
                    return;
            }

            var bottomCenter = logic.GetBottomCenter();

            var sites = logic.GetSites();
            foreach(var site in sites) {
                // While a slide is running, craft sites draw nothing at all, including their
                // docked items and count billboards.
                if (site.Config.IsCraftSite && _lerpStarted) {
                }
                else {
                    // The process drawable shows only at craft-effect sites, only while a reaction
                    // is active, and only when the reaction names a drawable that the dock
                    // definition provides.
                    if (site.Config.IsCraftEffectSite && logic.ActiveReaction.HasValue) {
                        var reaction = GameContext.ReactionDatabase.GetReactionDefinition(logic.GetActiveReaction());
                        if (!reaction.ProcessDrawable.IsNullOrEmpty()) {
                            if (logic.GetTileConfig().DockDefinition.TryGetProcessDrawable(reaction.ProcessDrawable, out var processDrawable)) {
                                if (processDrawable != null) {
                                    var shift = default(Vector3D);
                                    Matrix4F finalMatrix;
                                    Vector3D drawablePos;
                                    if (reaction.CraftAnimation != null) {
                                        // The first frame of a slide records the repetition
                                        // counter and the start step; the duration is
                                        // CraftDuration seconds converted to steps.
                                        if (!_lerpStarted) {
                                            _lastRep = logic.CraftRepetitionCounter;
                                            _lerpStarted = true;
                                            _lerpStartStep = renderTimestep;
                                            _lerpDuration = new Timestep(reaction.CraftDuration.Value * Constants.TimestepsPerSecond);
                                        }

                                        // While paused, the start moves forward by the frame
                                        // delta, so elapsed time and the slide stand still.
                                        if (_gamePaused) { _lerpStartStep += delta; }
                                        // From and To are rotated by the dock's rotation so the
                                        // slide follows the placed orientation.
                                        var from = VectorHelper.RotatePosition(logic.GetRotation(), reaction.CraftAnimation.From);
                                        var to = VectorHelper.RotatePosition(logic.GetRotation(), reaction.CraftAnimation.To);
                                        // Fraction of the slide done; for example, 50 of 200 steps
                                        // elapsed gives 0.25, a quarter of the way from From to
                                        // To.
                                        _shiftAmount = (renderTimestep.Step - _lerpStartStep.Step) / (double)_lerpDuration.Step;
                                        shift = Vector3D.Lerp(from, to, _shiftAmount);
                                    }
                                    // Without a CraftAnimation the shift stays zero and the
                                    // drawable sits at its plain offset.
                                    drawablePos = site.GetDockedWorldPosition() + processDrawable.Offset + shift;
                                    var finalPos = drawablePos - renderOrigin;
                                    var translMat = Matrix4F.CreateTranslation(finalPos);
                                    // The translation relative to renderOrigin is combined with
                                    // the shared render matrix.
                                    Matrix4F.Multiply(ref translMat, ref matrix, out finalMatrix);
                                    processDrawable.Voxels.Render(graphics, ref finalMatrix);
                                }
                            }
                        }
                    }

                    // A new craft repetition ends the current slide, so the next frame restarts it
                    // from From.
                    if (_lastRep != logic.CraftRepetitionCounter) {
                        _lerpStarted = false;
                    }
                    if(site.IsEmpty())
                        continue;

	                var dockedWorldMatrix = site.GetItemDockedWorldPosition(bottomCenter);

                    var itemMatrix = ItemConfiguration.DetermineDockedMatrix(ref site.DockedItem.DockRotationMatrix, ref matrix, renderOrigin, site.DockedItem.Stack.Item, dockedWorldMatrix);
                    ClientContext.ItemRendererManager.RenderInWorldFullSized(site.DockedItem.Stack.Item, graphics, ref itemMatrix, site.Config.Compact, false);
                    // Count billboards appear only in normal passes, only when the logic enables
                    // them, only for stacks above one that are not marked NotUndockable, and only
                    // within a nearer cull distance.
                    if(renderMode == RenderMode.Normal && logic.RenderBillboards && site.DockedItem.Stack.Count > 1 && !site.DockedItem.NotUndockable && PlayerInRange(EntityPosition(renderTimestep, entity), avatarController, renderTimestep, Constants.DockedItemCountRenderCullDistanceSquared)) {
                        // The billboard extent is the item's horizontal bounding radius plus a
                        // margin, shrunk for compact sites like the item itself.
                        var maxZ = site.DockedItem.Stack.Item.Configuration.ModelBoundingBox.Radius.Z + Constants.DockedItemCountBillboardRadius;
                        var maxX = site.DockedItem.Stack.Item.Configuration.ModelBoundingBox.Radius.X + Constants.DockedItemCountBillboardRadius;
                        if(site.Config.Compact) {
                            maxZ *= Constants.CompactDrawableScalingFactor; maxX *= Constants.CompactDrawableScalingFactor;
                        }
                        var bbRadius = new Vector3D(maxX, Constants.DockedItemCountBillboardRadius, maxZ);
                        // Raises the number by 1/16 above the docked item position.
                        dockedWorldMatrix.Y += 1.0 / 16.0;
                        _billboardNumberRenderer.DrawInteger(site.DockedItem.Stack.Count, dockedWorldMatrix, bbRadius, 1.0f);
                    }
                }
            }

	        // Billboards queued above are drawn once after all sites, and only in normal passes.
	        if(renderMode == RenderMode.Normal) _billboardNumberRenderer.Draw(graphics, renderOrigin, ref matrix);
        }

        public override void RenderBillboards(DeviceContext graphics, ref Matrix4F matrix,
            Vector3D renderOrigin, Entity entity) {
            // Draws whatever billboards the last BeforeRender and Render left queued.
            _billboardNumberRenderer.Draw(graphics, renderOrigin, ref matrix);
        }

        protected override TileConfiguration GetTileConfiguration(Entity entity) {
            return entity.DockTileStateEntityLogic.GetTileConfig();
        }

        protected override Dictionary<string, Drawable> FetchCharacterLayeredDrawable(Entity entity) {
            var customRenderVoxel = entity.DockTileStateEntityLogic.GetTileConfig().CustomRenderVoxels;
            // A dock has no model without CustomRenderVoxels, so this throws instead of drawing.
            if(string.IsNullOrEmpty(customRenderVoxel)) {
                throw new Exception("Cannot render Dock with no CustomRenderVoxels defined.");
            }

            return VoxelResourceLoader.FetchLayeredVoxelDrawablePoll(GameContext.Resources, customRenderVoxel);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // Disposes both tags, returns every effect renderer to the allocator pool, then
            // empties the site map.
            if(disposing) {
                if(_nameTag != null) {
                    _nameTag.Dispose();
                    _nameTag = null;
                }
                if (_itemTag != null) _itemTag.Dispose();
                if(_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
                foreach (var effectRenderer in _siteEffectRenderers) {
                    var renderer = effectRenderer.Value;
                    renderer.Dispose();
                    Allocator.EffectRenderer.Release(ref renderer);
                }
                _siteEffectRenderers.Clear();
            }
        }
    }
}
