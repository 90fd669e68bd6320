/*
 * Places one tile type from its item form. PlacementTilePreview works out the variant and rotation
 * from the avatar and asks TileProcessLogic.AutoTileProcess which tiles would be set. It keeps the
 * results as "linger" previews for a timeout, prunes them as the world or cursor changes, and
 * writes them into the previews map. A primary click only queues a TilePlacerEntityAction.
 * PlaceTile redoes the variant work, checks each target tile, writes it and consumes one item per
 * placed tile unless creative mode is on. Restore resolves the tile configuration from the blob's
 * "tile" code; every other member depends on that configuration.
 */
using System;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items
{
#pragma warning disable 659
    public class TilePlacerItem : Item
#pragma warning restore 659
    {
        /// <summary>
        /// One previewed tile at Offset from Adjacent, recorded with the cursor, rotation and
        /// variant in effect when it was computed so it can be dropped once they change. Replace
        /// selects CanReplaceTile instead of CanPlaceTile in CanPlaceCheck.
        /// </summary>
        private struct LingerPreviewData : IEquatable<LingerPreviewData>
        {
            public Vector3I Offset;
            public Vector3I Adjacent;
            public Vector3I Cursor;
            public uint Rotation;
            public uint Variant;
            public bool Replace;
            public Tile Tile;

            public bool Equals(LingerPreviewData other)
            {
                // Replace is not part of equality; two entries that differ only in Replace are
                // equal.
                return Offset == other.Offset && Adjacent == other.Adjacent &&
                       Cursor == other.Cursor && Rotation == other.Rotation && Variant == other.Variant && Tile == other.Tile;
            }

            public override bool Equals(object obj)
            {
                return Equals((LingerPreviewData)obj);
            }

            public override int GetHashCode()
            {
                // Multiplication binds tighter than ^, so each field's hash is scaled first and
                // then all are XORed together.
                return Offset.GetHashCode() ^ 13 * Adjacent.GetHashCode() ^
                    39 * Cursor.GetHashCode() ^
                    (int)Rotation * 130 ^ (int)Variant * 1300 ^ Tile.GetHashCode() * 19;
            }
        }

        /// <summary>
        /// Set by Restore from the tile database; the item's code, names, components and placement
        /// all come from it.
        /// </summary>
        private TileConfiguration _tileConfiguration;
        /// <summary>
        /// Set by PlacementTilePreview and CanPlaceCheck; reported through TilePlacementProblem.
        /// </summary>
        private bool _placementProblem;

        private readonly TilePlacerItemBuilder _builder;

        /// <summary>
        /// Restarted whenever previews are recomputed; once
        /// Constants.TilePlaceItemLingerTimeoutMillis has passed, the lingering previews are
        /// discarded.
        /// </summary>
        private Stopwatch _timeout = null;
        /// <summary>
        /// Created on first use and reused afterwards, so it is cleared rather than reallocated.
        /// </summary>
        private Lyst<LingerPreviewData> _lingerPreviews = null;

        public TileConfiguration TileConfig { get { return _tileConfiguration; } }

        internal TilePlacerItem(TilePlacerItemBuilder builder, Blob blob) : base(builder.Kind())
        {
            _builder = builder;
            Restore(null, blob);
        }

        /// <summary>
        /// Constructor for subclasses; it does not set _builder, which only the other constructors
        /// assign.
        /// </summary>
        protected TilePlacerItem(IItemBuilder builder, Blob blob) : base(builder.Kind())
        {
            Restore(null, blob);
        }

        public static string KindCode()
        {
            return "dornenor.item.Placer";
        }

        /// <summary>
        /// Copy constructor used by Clone when no reusable spare is given.
        /// </summary>
        private TilePlacerItem(TilePlacerItem self) : base(self.Kind)
        {
            _builder = self._builder;
            AssignFrom(self);
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        public override bool HasAltAction() { return false; }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                // The click only queues the entity action; the tile is not placed here.
                entity.Logic.ActionFacade.NextAction(TilePlacerEntityAction.KindCode());
            }
        }

        public override bool Same(Item item)
        {
            var other = item as TilePlacerItem;
            if (other == null)
            {
                return false;
            }

            // A RecapturedAnimalItem is never the same as this item, even when the tile codes
            // match.
            if (item is RecapturedAnimalItem) return false;

            return _tileConfiguration.Code == other._tileConfiguration.Code;
        }

        public override Item Clone(Item spare)
        {
            // A spare is reused only when its Kind matches; otherwise a new copy is made.
            if (spare != null && spare.Kind == Kind)
            {
                ((TilePlacerItem)spare).AssignFrom(this);
                return spare;
            }
            return new TilePlacerItem(this);
        }

        public override bool MatchesSpecification(Blob blob)
        {
            // Only master blobs are accepted; any other blob throws. A match then needs both the
            // same kind and the same tile code.
            if (!blob.IsMaster()) { throw new Exception(); }
            if (!blob.Contains("kind") || blob.GetString("kind") != Kind) { return false; }
            if (blob.GetString("tile") != GetItemCode()) return false;
            return true;
        }

        /// <summary>
        /// Copies configuration references and preview state; linger previews and the timer stay
        /// with each instance.
        /// </summary>
        protected override void AssignFrom(Item item)
        {
            var o = (TilePlacerItem)item;
            Configuration = o.Configuration;
            _tileConfiguration = o._tileConfiguration;
            ShowTilePlacementPreview = o.ShowTilePlacementPreview;
            _placementProblem = o._placementProblem;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
        }

        public override string GetItemCode()
        {
            return _tileConfiguration.Code;
        }

        public override string GetItemTranslation(LanguageDatabase lang)
        {
            return _tileConfiguration.GetTranslatedName(lang);
        }

        public override string GetItemDescription(LanguageDatabase lang)
        {
            return _tileConfiguration.GetTranslatedDescription(lang);
        }

        public TileConfiguration GetTileConfiguration()
        {
            return _tileConfiguration;
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            blob.SetString("tile", _tileConfiguration.Code);
        }

        public override bool TilePlacementProblem()
        {
            return _placementProblem;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            // Cleared first so nothing stale is shown. The method returns false only when the
            // avatar is not looking at a tile.
            previews.Clear();
            Vector3I location;
            Vector3I adjacent;

            if (!avatar.LookingAtTile(out location, out adjacent))
            {
                return false;
            }
            _placementProblem = false;
            if (avatar.ShowTilePlacementPreview())
            {
                // A negative preview variant means "use the avatar's chosen variant". For example,
                // -1 is replaced by avatar.PlacementVariant(), so only non-negative values reach
                // the uint cast.
                long placementVariant = _tileConfiguration.PlacementPreviewVariant;
                if (placementVariant < 0) placementVariant = avatar.PlacementVariant();
                uint v = _tileConfiguration.MaskPlacementVariant((uint)placementVariant);
                v = _tileConfiguration.UpdateVariantWithNewRotation(v, avatar.PlacementRotation());

                var tile = _tileConfiguration.MakeTile(v);

                // For compound tiles this may shift adjacent before the auto-tiling and the
                // previews use it.
                FindCompoundSpot(universe, tile, ref adjacent);

                // The previews are rebuilt from scratch on each recompute.
                if (_lingerPreviews == null) _lingerPreviews = new Lyst<LingerPreviewData>();
                else _lingerPreviews.Clear();

                var tilesToPlace = Allocator.TileVector3IMap.Allocate();
                // On success, tilesToPlace maps offsets from adjacent to tiles. The zero offset is
                // the placed tile itself, stored with Replace false; the other offsets are
                // neighbours to be re-tiled, stored with Replace true. Each entry records
                // avatar.PlacementVariant() rather than v, because the pruning below compares
                // against that value.
                if(TileProcessLogic.AutoTileProcess(_tileConfiguration, (int) avatar.PlacementRotation(), location, adjacent, v, universe, TileAccessFlags.None, ChunkFetchKind.PlayerAction, tilesToPlace))
                {
                    foreach (var t in tilesToPlace)
                    {
                        if (t.Key == Vector3I.Zero)
                            _lingerPreviews.Add(new LingerPreviewData
                            {
                                Offset = t.Key,
                                Adjacent = adjacent,
                                Cursor = location,
                                Rotation = avatar.PlacementRotation(),
                                Variant = avatar.PlacementVariant(),
                                Replace = false,
                                Tile = t.Value
                            });
                        else
                            _lingerPreviews.Add(new LingerPreviewData
                            {
                                Offset = t.Key,
                                Adjacent = adjacent,
                                Cursor = location,
                                Rotation = avatar.PlacementRotation(),
                                Variant = avatar.PlacementVariant(),
                                Replace = true,
                                Tile = t.Value
                            });
                    }
                    // The pooled map is released on both paths.
                    tilesToPlace.Clear();
                    Allocator.TileVector3IMap.Release(ref tilesToPlace);
                }
                else
                {
                    // When auto-tiling does not apply, only the plain tile is previewed at the
                    // adjacent position.
                    _lingerPreviews.Add(new LingerPreviewData
                    {
                        Offset = Vector3I.Zero,
                        Adjacent = adjacent,
                        Cursor = location,
                        Rotation = avatar.PlacementRotation(),
                        Variant = avatar.PlacementVariant(),
                        Replace = false,
                        Tile = tile
                    });
                    tilesToPlace.Clear();
                    Allocator.TileVector3IMap.Release(ref tilesToPlace);
                }

                // The linger time is measured from the most recent recompute.
                if (_timeout == null) _timeout = Stopwatch.StartNew();
                else _timeout.Restart();

            }

            // This block also runs when the preview is not being recomputed, so earlier previews
            // keep showing until they time out or are pruned.
            if (_lingerPreviews != null && _lingerPreviews.Count > 0)
            {
                if (!CanPlaceCheck(universe, entity)) _placementProblem = true;

                // Once the timeout has passed, every preview is dropped and nothing is written to
                // the previews map.
                if (_timeout.ElapsedMilliseconds > Constants.TilePlaceItemLingerTimeoutMillis)
                {
                    _lingerPreviews.Clear();
                }
                else
                {
                    Tile otherTile;
                    for (var i = 0; i < _lingerPreviews.Count; i++)
                    {
                        var p = _lingerPreviews[i];
                        // A preview is pruned only when its position can be read. It is dropped
                        // once that position already holds a tile of the same canonical
                        // configuration, or when the cursor, adjacent position, variant or
                        // rotation no longer match what was recorded.
                        if(universe.ReadTile(p.Offset + p.Adjacent, TileAccessFlags.None,
                                ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out otherTile))
                        {
                            if (otherTile.Configuration.CanonicalConfiguration == p.Tile.Configuration.CanonicalConfiguration
                                || adjacent != p.Adjacent || location != p.Cursor || avatar.PlacementVariant() != p.Variant
                                || avatar.PlacementRotation() != p.Rotation)
                            {
                                // Swap-remove: the last entry moves into slot i and i is stepped
                                // back so the moved entry is checked too. With three entries and i
                                // = 0, entry 2 moves to slot 0, the count becomes 2 and the loop
                                // looks at slot 0 again. Order is not kept.
                                if (i < _lingerPreviews.Count - 1) _lingerPreviews[i] = _lingerPreviews[_lingerPreviews.Count - 1];
                                _lingerPreviews.RemoveAt(_lingerPreviews.Count - 1);
                                i--;
                            }
                        }
                    }
                }

                foreach (var p in _lingerPreviews)
                {
                    // Keys are absolute positions; if two previews share a position, the later one
                    // wins.
                    previews[p.Offset + p.Adjacent] = p.Tile;
                }
            }

            return true;
        }

        public void PlaceTile(Entity entity, EntityUniverseFacade facade, Vector3I cursor, Vector3I adjacent)
        {
            // Rotation and variant come from the entity's item facade rather than the avatar used
            // by the preview.
            uint finalRotation = entity.Logic.ItemFacade.TilePlacementRotation();

            uint finalVariant = 0;

            // With custom rendering, the same rule as the preview applies: a non-negative
            // PlacementPreviewVariant overrides the entity's chosen variant.
            if (_tileConfiguration.UseCustomRendering)
            {
                long placementVariant = _tileConfiguration.PlacementPreviewVariant;
                if (placementVariant < 0) placementVariant = entity.Logic.ItemFacade.TilePlacementVariant();

                finalVariant = _tileConfiguration.MaskPlacementVariant((uint)placementVariant);

            }
            else
            {
                finalVariant = _tileConfiguration.MaskPlacementVariant(entity.Logic.ItemFacade.TilePlacementVariant());
            }

            finalVariant = _tileConfiguration.UpdateVariantWithNewRotation(finalVariant, finalRotation);
            // Neighbour-based variant changes are computed at adjacent before FindCompoundSpot may
            // move it.
            finalVariant = _tileConfiguration.UpdateVariantWithNeighbours(finalVariant, facade, adjacent,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId);

            var tile = _tileConfiguration.MakeTile(finalVariant);

            FindCompoundSpot(facade, tile, ref adjacent);

            var tilesToPlace = Allocator.TileVector3IMap.Allocate();
            // If auto-tiling does not apply, the single tile is placed at offset zero.
            if(!TileProcessLogic.AutoTileProcess(_tileConfiguration, (int) finalRotation, cursor, adjacent, finalVariant, facade, TileAccessFlags.None, ChunkFetchKind.PlayerAction, tilesToPlace))
                tilesToPlace.Add(Vector3I.Zero, tile);

            var eLogic = entity.PlayerEntityLogic;

            foreach (var t in tilesToPlace)
            {
                bool allowed = false;
                // Items with PreventFestivalPlacement are refused inside a festival totem's area,
                // and the player gets a notification.
                if (Configuration.Components.Contains<PreventFestivalPlacement>() &&
                    ServerContext.VillageDirector.Village.WithinFestivalTotem((adjacent + t.Key).ToTileCenterVector3D()))
                {
                    Notification n = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.totem.FestivalTotem", entity.Step, NotificationParams.EmptyParams, false);
                    eLogic.ShowNotification(n);
                    allowed = false;
                }
                else
                {
                    // The zero offset is a fresh placement; the other offsets replace existing
                    // neighbours. Both checks ask for totem protection and notify the player.
                    if (t.Key == Vector3I.Zero)
                        allowed = facade.CanPlaceTile(entity, adjacent + t.Key, t.Value, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
                            ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                    else
                        allowed = facade.CanReplaceTile(entity, adjacent + t.Key, t.Value, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
                            ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                }

                bool replacement = false;

                // A catchable tile is always allowed, overriding the festival and permission
                // checks above.
                if (GameContext.GatheringDatabase.IsTileCatchable(t.Value))
                {
                    allowed = true;
                    replacement = true;
                }

                if (allowed)
                {
                    if (replacement)
                        PerformCatchableReplace(facade, entity, adjacent + t.Key, t.Value, TileAccessFlags.None);
                    else
                        PerformReplace(facade, entity, adjacent + t.Key, t.Value, TileAccessFlags.None);

                    var pos = t.Value.Configuration.TileCenter(adjacent + t.Key, t.Value.Variant());
                    BaseEffects.PlaceTileEffect(entity, t.Value.Configuration.PlaceSoundGroup, BaseEffects.PlaceParticleCode, pos, t.Value.Configuration.FaceColor[2]);

                    // Runs once for each placed tile, as does the consume below, so auto-tiled
                    // neighbour replacements also count and each one uses up an item.
                    entity.Achievements.RegisterPlaceItemProgress(this);

                    if (!eLogic.CreativeModeEnabled())
                        entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");
                }
            }

            tilesToPlace.Clear();
            Allocator.TileVector3IMap.Release(ref tilesToPlace);

            // Placement ends the current preview.
            ShowTilePlacementPreview = false;
        }

        /// <summary>
        /// Virtual so subclasses can change how the tile is written; the default replaces it with
        /// no tile data.
        /// </summary>
        protected virtual void PerformReplace(EntityUniverseFacade facade, Entity entity, Vector3I location,
            Tile tile, TileAccessFlags accessFlags)
        {
            facade.ReplaceTile(entity, location, tile, null, accessFlags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
        }

        /// <summary>
        /// For a catchable tile, sets up the catchable state at location unless a "gathering" blob
        /// already there is not catchable, in which case that is only logged. The tile itself is
        /// replaced in both cases.
        /// </summary>
        private void PerformCatchableReplace(EntityUniverseFacade facade, Entity entity, Vector3I location, Tile tile,
            TileAccessFlags accessFlags)
        {
            ItemConfiguration catchableConfig;
            if (GameContext.GatheringDatabase.TryGetCatchableByTile(tile, out catchableConfig))
            {
                Blob gatherable;
                if (!ServerContext.TileBlobDatabase.TryGet("gathering", location, out gatherable) || GameContext.GatheringDatabase.IsTileBlobCatchable(gatherable))
                {
                    var catching = catchableConfig.Components.Get<GatherableComponent>().Catching;
                    // Seeds the state with the current day from the facade's day-night cycle and
                    // the spawn chance from the catchable's gatherable component.
                    GameContext.GatheringDatabase.InitialiseCatchableState(location, facade.DayNightCycle().Day, true, catching.SpawnChance, true);
                }
                else
                    Logger.WriteLine("Location " + location + " is reserved for a different gatherable");
            }
            PerformReplace(facade, entity, location, tile, accessFlags);
        }

        /// <summary>
        /// Moves corePosition of a compound tile away from blocked neighbours, using the compound's
        /// bounds relative to its core. The position is left unchanged when the tile is not a
        /// compound or the region cannot be read.
        /// </summary>
        public void FindCompoundSpot(EntityUniverseFacade universe, Tile tile, ref Vector3I corePosition)
        {
            // If this tile isn't a compound then ignore
            if (!tile.Configuration.CompoundComponent) return;

            Tile[] t;

            // Grab a 3x3x3 region around the core
            if (!universe.ReadTile27Region(corePosition - Vector3I.One,
                TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out t)) return;

            Vector3I coreOffsetMin;
            Vector3I coreOffsetMax;

            // Get the relative bounding box of the compound
            tile.Configuration.CompoundRelativeBounds(tile, out coreOffsetMin, out coreOffsetMax);

            // Walk through the axii of the compound
            // Checking to see if the core position can move across the axis
            // The first axis is the Y one as we don't want the compound to fall if it's directly in the air

            var yUp = !t[4].Configuration.Open;
            var yDown = !t[22].Configuration.Open;
            // When both sides on an axis are blocked, there is no room to shift, so that axis
            // stays put.
            if (yUp && yDown) yUp = yDown = false;
            // Shifting by the negated bound puts that extent on the other side of the core. For
            // example, coreOffsetMax.Y = 2 moves the core by -2 on Y.
            if (yDown) corePosition += new Vector3I(0, -coreOffsetMax.Y, 0);
            if (yUp) corePosition += new Vector3I(0, -coreOffsetMin.Y, 0);

            var xUp = !t[12].Configuration.Open;
            var xDown = !t[14].Configuration.Open;
            if (xUp && xDown) xUp = xDown = false;
            if (xDown) corePosition += new Vector3I(-coreOffsetMax.X, 0, 0);
            if (xUp) corePosition += new Vector3I(-coreOffsetMin.X, 0, 0);

            var zUp = !t[10].Configuration.Open;
            var zDown = !t[16].Configuration.Open;
            if (zUp && zDown) zDown = zUp = false;
            if (zDown) corePosition += new Vector3I(0, 0, -coreOffsetMax.Z);
            if (zUp) corePosition += new Vector3I(0, 0, -coreOffsetMin.Z);
        }

        public bool MatchMaterialConfiguration(TileConfiguration configuration)
        {
            return _tileConfiguration.Code == configuration.Code;
        }

        public bool MatchMaterialConfigurationCode(string code)
        {
            return _tileConfiguration.Code == code;
        }

        /// <summary>
        /// Returns true for a missing or empty preview list. Otherwise it stops at the first
        /// preview that cannot be placed or replaced and sets _placementProblem.
        /// </summary>
        private bool CanPlaceCheck(Universe universe, Entity entity)
        {
            var allowed = true;

            if (_lingerPreviews != null)
            {
                foreach (var p in _lingerPreviews)
                {
                    if (p.Replace)
                    {
                        if (!universe.CanReplaceTile(entity, p.Offset + p.Adjacent, p.Tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                        {
                            allowed = false;
                            _placementProblem = true;
                            break;
                        }
                    }
                    else
                    {
                        if (!universe.CanPlaceTile(entity, p.Offset + p.Adjacent, p.Tile,
                             TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                        {
                            allowed = false;
                            _placementProblem = true;
                            break;
                        }
                    }
                }
            }

            return allowed;
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            var newTileCode = blob.GetString("tile");
            // The tile configuration is reloaded only when none is loaded yet, the tile code
            // differs, or the blob's configRevision differs from the stored one. A missing
            // revision counts as 0.
            if (_tileConfiguration == null || _tileConfiguration.Code != newTileCode || (_prevConfigRevision != blob.GetLong("configRevision", 0L)))
            {
                _prevConfigRevision = (int)blob.GetLong("configRevision", 0L);
                _tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(newTileCode);
                Configuration = _tileConfiguration.ItemConfiguration;
            }

            // Passes the item's own Configuration to the base class; the configuration argument is
            // not used.
            base.Restore(Configuration, blob);
        }

        public override Components GetComponents()
        {
            // Components come from the tile configuration, not from the item configuration.
            return _tileConfiguration.Components;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }
    }
}
