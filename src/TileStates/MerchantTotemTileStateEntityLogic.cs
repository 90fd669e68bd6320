/*
 * Turns a placed merchant totem into a live merchant. Each post-update removes the totem tile,
 * then, while still running, places the merchant's stall and, if one is defined, its sell box.
 * Both sit at offsets that are rotated by the totem's orientation and added to the totem location.
 * Once the stall exists and the sell box is placed or given up on, it spawns an NPC wearing the
 * merchant's outfit, registers it with the stall's dock logic, removes its own entity and stops
 * running. Stored stall and sell-box locations keep placement from being repeated after a restore.
 */
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Merchants;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal class MerchantTotemTileStateEntityLogic : TileStateEntityLogic {
        /// <summary>
        /// Cleared once the merchant is spawned, and also returned by IsPersistent, so a finished
        /// totem stops counting as persistent.
        /// </summary>
        private bool _keepRunning = true;
        private TileConfiguration _configuration;
        public MerchantDefinition Merchant;
        /// <summary>
        /// Null until a placement succeeds, and while it is null PostUpdate retries on every
        /// update.
        /// </summary>
        private Vector3I? _sellBoxLoc;
        private Vector3I? _stallLoc;
        /// <summary>
        /// Tile variant of the totem; its rotation part orients the stall, the sell box and the
        /// merchant.
        /// </summary>
        private uint _variant;
        /// <summary>
        /// Set after the first successful read of the totem location, whether or not the tile there
        /// matched, so removal is tried only until that read works.
        /// </summary>
        private bool _removed;
        /// <summary>
        /// Set only for placers with player logic. When present, the sell box may not replace
        /// existing tiles, and a failure notifies this player.
        /// </summary>
        private Entity _placedBy;
        /// <summary>
        /// Set after a player-placed sell box fails once, so the player is notified a single time
        /// and the merchant can spawn without a sell box.
        /// </summary>
        private bool _tryPlacedSellBox;

        public MerchantTotemTileStateEntityLogic(Entity entity) : base(entity) {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public override bool IsLingering() {
            return false;
        }

        public override void KeepAlive() {
        }

        public override void BeingLookedAt(Entity entity) {
            KeepAlive();
        }

        public override bool Interactable() {
            return false;
        }

        public override bool IsBeingLookedAt() {
            return false;
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            // Runs before the _keepRunning check, so tile removal is still attempted after the
            // merchant has spawned, until one read succeeds.
            if (!_removed) {
                RemoveTile(universe, Location);
            }

            if (!_keepRunning) {
                return;
            }

            // Base offset that each merchant offset is added to before rotation. For example, a
            // StallOffset of (1,0,0) gives (1,0,-2), which is rotated by the totem's rotation and
            // then added to Location.
            Vector3I location = new Vector3I(0, 0, -2);
            if (!_stallLoc.HasValue) {
                Vector3I stallLocation;
                // The stall always uses replace mode. On failure _stallLoc stays null and the
                // attempt repeats on the next update.
                if (TryPlaceTile(universe, Merchant.Stall, location + Merchant.StallOffset, true, out stallLocation)) {
                    _stallLoc = new Vector3I?(stallLocation);
                }
            }
            if (!Merchant.SellBox.IsNullOrEmpty()) {
                // A totem with no placer keeps retrying every update. A player-placed one stops
                // after its first failure.
                if (!_sellBoxLoc.HasValue && (_placedBy == null || !_tryPlacedSellBox)) {
                    Vector3I sellBoxLocation;
                    // Without a placer the sell box replaces whatever is there. With a placer it
                    // has to pass CanPlaceTile instead.
                    if (TryPlaceTile(universe, Merchant.SellBox, location + Merchant.SellBoxOffset, _placedBy == null, out sellBoxLocation)) {
                        _sellBoxLoc = new Vector3I?(sellBoxLocation);
                    }
                    else if (_placedBy != null) {
                        _placedBy.PlayerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.CantPlaceMerchantSellBox", timestep, NotificationParams.EmptyParams, false));
                        _tryPlacedSellBox = true;
                    }
                }
            }
            // Spawning needs the stall, and the sell box must be placed or not defined.
            // _tryPlacedSellBox overrides that second condition. Example: SellBox is set, a
            // player-placed attempt failed, so _sellBoxLoc is null and _tryPlacedSellBox is true,
            // and the merchant spawns with a null sell box.
            if (_stallLoc.HasValue && (!(!_sellBoxLoc.HasValue && !Merchant.SellBox.IsNullOrEmpty()) || _tryPlacedSellBox)) {
                uint variant = _configuration.Rotation(_variant);
                // The totem's negative-Z direction, rotated by its orientation, so the merchant
                // faces the way the totem was placed.
                Heading heading = Core.Heading.FromVector(_configuration.RotatePosition(variant, new Vector3D(0.0, 0.0, -1.0)));
                // Merchant offset is rotated the same way and added to the totem's tile centre,
                // and that point is used for both the log and the spawn.
                Vector3D merchantOffset = _configuration.RotatePosition(variant, Merchant.MerchantOffset);
                MerchantDockTileStateEntityLogic entityLogic = universe.FetchTileStateEntityLogic(_stallLoc.Value, TileAccessFlags.None, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId) as MerchantDockTileStateEntityLogic;
                // If the stall location has no dock logic yet, nothing happens and the whole check
                // repeats on the next update.
                if (entityLogic != null) {
                    Logger.WriteLine("Attempting to spawn a merchant at: " + (merchantOffset + Location.ToTileCenterVector3D()));
                    Entity merchantEntity = SpawnMerchantEntity(universe, merchantOffset + Location.ToTileCenterVector3D(), heading, Merchant);
                    universe.RegisterMerchant(Merchant, merchantEntity, entityLogic, _stallLoc.Value, _sellBoxLoc, false);
                    // Removing this entity and clearing _keepRunning ends the totem's work, and
                    // IsPersistent then returns false.
                    universe.RemoveEntity(Entity.Id);
                    _keepRunning = false;
                }
            }
        }

        public void RemoveTile(EntityUniverseFacade universe, Vector3I location) {
            Tile outTile;
            // If the location cannot be read, _removed stays false and PostUpdate calls this again
            // next time.
            if (universe.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out outTile)) {
                // Only deletes the tile if it is still this totem's configuration and variant, so
                // a different tile placed there is left alone. Either way, the attempt counts as
                // done.
                if (outTile.Configuration == _configuration && outTile.Variant() == _variant) {
                    universe.RemoveTile(Entity, location, TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId);
                }
                _removed = true;
            }
        }

        public override void NotifyPlacedBy(Entity entity) {
            // Placers without player logic are ignored, which leaves the sell box in replace mode.
            if (entity.PlayerEntityLogic != null) {
                _placedBy = entity;
            }
        }

        /// <summary>
        /// Builds an NPC entity of kind "merchant" with an invisible-species female design, so its
        /// look comes from the merchant's outfit. The spawn position is jittered by a random vector
        /// scaled by 0.1, and it starts with a random velocity scaled by 0.01. Display name and
        /// merchant code travel in the construction blob.
        /// </summary>
        private static Entity SpawnMerchantEntity(EntityUniverseFacade universe, Vector3D position, Heading heading, MerchantDefinition merchant) {
            EntityId entityId = universe.AllocateNewEntityId();
            CharacterDesign npcDesign = new CharacterDesign();
            CharacterSpecies speciesByCode = GameContext.CharacterDesignDatabase.GetSpeciesByCode("dornenor.species.Invisible");
            npcDesign.Species = "dornenor.species.Invisible";
            npcDesign.Gender = "female";
            CharacterSpeciesBody body = speciesByCode.GetBodyByGender(npcDesign.Gender);
            npcDesign.LeftHanded = false;
            npcDesign.Personality = "dornenor.personality.standard";
            npcDesign.Model.Model = body.Model;
            Entity entity = new Entity(entityId, false, "merchant", true);
            entity.Inventory.SetInitialOutfit(merchant.Outfit);
            Blob blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "npc");
            blob.FetchBlob("position").SetVector3D(position + GameContext.RandomSource.NextVector3D() * 0.1);
            blob.FetchBlob("velocity").SetVector3D(GameContext.RandomSource.NextVector3D() * 0.01);
            heading.ToBlob(blob.FetchBlob("heading"));
            blob.SetString("displayName", merchant.MerchantName);
            blob.SetString("merchantCode", merchant.Code);
            blob.SetLong("version", 2L);
            npcDesign.Store(blob.FetchBlob("characterDesign"));
            entity.Construct(blob, universe);
            Blob.Deallocate(ref blob);
            universe.AddEntity(entity);
            return entity;
        }

        private bool TryPlaceTile(EntityUniverseFacade universe, string tileCode, Vector3I additionalOffset, bool replace, out Vector3I result) {
            // Zero when placement fails; callers read it only when the method returns true.
            result = new Vector3I();
            TileConfiguration tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(tileCode);
            uint rotation = _configuration.Rotation(_variant);
            // Rotates the offset with the new tile's configuration by the totem's rotation, then
            // adds it to the totem location.
            Vector3I index = tileConfiguration.RotatePosition(rotation, additionalOffset);
            Vector3I location = Location + index;
            uint variant = tileConfiguration.MaskPlacementVariant(0U);
            // The masked placement variant is given the totem's rotation, so the placed tile faces
            // the same way as the totem.
            uint variantValue = tileConfiguration.UpdateVariantWithNewRotation(variant, rotation);
            Tile tile = tileConfiguration.MakeTile(variantValue);
            // Replace mode checks CanReplaceTile and the other mode checks CanPlaceTile. Both then
            // write through ReplaceTile, ignoring entities and suppressing the changed-chunk
            // subscription.
            if (replace) {
                if (!universe.CanReplaceTile(Entity, location, tile, TileAccessFlags.IgnoreEntities, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId)) {
                    return false;
                }
                universe.ReplaceTile(Entity, location, tile, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId);
            }
            else {
                if (!universe.CanPlaceTile(Entity, location, tile, TileAccessFlags.IgnoreEntities, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId)) {
                    return false;
                }
                universe.ReplaceTile(Entity, location, tile, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.MerchantTotem, EntityId.NullEntityId);
            }
            result = location;
            return true;
        }

        /// <summary>
        /// Writes the location, tile code, merchant code, variant and running flag. Unset stall and
        /// sell-box locations are deleted, so a value from an earlier Store into the same blob does
        /// not linger.
        /// </summary>
        public override void Store() {
            base.Store();
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetString("tile", _configuration.Code);
            _blob.SetString("merchant", Merchant.Code);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("keepRunning", _keepRunning);
            if (_stallLoc.HasValue) {
                _blob.FetchBlob("stallLoc").SetVector3I(_stallLoc.Value);
            }
            else {
                _blob.Delete("stallLoc");
            }
            if (_sellBoxLoc.HasValue) {
                _blob.FetchBlob("sellBoxLoc").SetVector3I(_sellBoxLoc.Value);
            }
            else {
                _blob.Delete("sellBoxLoc");
            }
        }

        /// <summary>
        /// Takes the merchant from its stored code, not from the tile configuration. Optional
        /// locations are set only when their keys exist, so absent keys leave the fields as they
        /// are.
        /// </summary>
        public override void Restore() {
            base.Restore();
            Location = _blob.FetchBlob("location").GetVector3I();
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Merchant = GameContext.MerchantDatabase.Get(_blob.GetString("merchant"));
            _variant = (uint)_blob.GetLong("variant");
            _keepRunning = _blob.GetBool("keepRunning");
            if (_blob.Contains("stallLoc")) {
                _stallLoc = new Vector3I?(_blob.GetBlob("stallLoc").GetVector3I());
            }
            if (_blob.Contains("sellBoxLoc")) {
                _sellBoxLoc = new Vector3I?(_blob.GetBlob("sellBoxLoc").GetVector3I());
            }
        }

        /// <summary>
        /// The merchant comes from the tile configuration's merchant kind. The body is made
        /// physicsless so it stays where it was constructed.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Merchant = GameContext.MerchantDatabase.Get(_configuration.MerchantKind);
            _variant = (uint)arguments.GetLong("variant");
            Location = arguments.FetchBlob("location").GetVector3I();
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
            _keepRunning = true;
        }

        public override bool IsPersistent() {
            return _keepRunning;
        }

        /// <summary>
        /// Saves the tile, variant, location and any placed locations, but not the merchant code or
        /// running flag.
        /// </summary>
        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);
            data.SetString("tile", _configuration.Code);
            data.SetLong("variant", _variant);
            data.FetchBlob("location").SetVector3I(Location);
            if (_stallLoc.HasValue) {
                data.FetchBlob("stallLoc").SetVector3I(_stallLoc.Value);
            }
            if (_sellBoxLoc.HasValue) {
                data.FetchBlob("sellBoxLoc").SetVector3I(_sellBoxLoc.Value);
            }
        }

        /// <summary>
        /// Derives the merchant from the tile configuration again and always resumes running. Known
        /// stall and sell-box locations stop those tiles from being placed a second time.
        /// </summary>
        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            base.RestoreFromPersistedData(data, facade);
            _configuration = GameContext.TileDatabase.GetTileConfiguration(data.GetString("tile"));
            _variant = (uint)data.GetLong("variant");
            Merchant = GameContext.MerchantDatabase.Get(_configuration.MerchantKind);
            Location = data.FetchBlob("location").GetVector3I();
            if (data.Contains("stallLoc")) {
                _stallLoc = new Vector3I?(data.FetchBlob("stallLoc").GetVector3I());
            }
            if (data.Contains("sellBoxLoc")) {
                _sellBoxLoc = new Vector3I?(data.FetchBlob("sellBoxLoc").GetVector3I());
            }
            _keepRunning = true;
        }

        public override void Bind() {
        }
    }
}
