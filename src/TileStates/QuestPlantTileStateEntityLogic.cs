/*
 * Keeps a quest plant entity tied to its tile. It builds its state from spawn arguments and tracks
 * the tile center each update. Once the tile at its location holds a different configuration
 * instance, Update sets the done flag and PostUpdate removes the entity. Alt-interaction and item
 * use go to a magic teleport component when the tile has one; otherwise alt-interaction falls back
 * to the tile's interact trigger. State is saved both through Store/Restore and through
 * persistence data that replays Construct.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal class QuestPlantTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
    {
        /// <summary>
        /// Set once the tile no longer matches. It drives lingering and removal in PostUpdate, and
        /// both save paths write it.
        /// </summary>
        private bool _done;
        private TileConfiguration _configuration;
        /// <summary>
        /// Null unless the tile configuration has a teleport component; only Construct assigns it.
        /// </summary>
        private MagicTeleportComponent _magicTeleportComponent;
        private uint _variant;
        private Vector3D _tileCenter;

        public QuestPlantTileStateEntityLogic(Entity entity) : base(entity) {
            Entity.Physics.PriorityChunkRadius(
                0,
                ChunkFetchKind.NonPlayerEntityChunkRadiusHint,
                EntityId.NullEntityId);
        }

        public override bool IsLingering()
        {
            return _done;
        }

        public override void KeepAlive()
        {
        }

        public override void BeingLookedAt(Entity entity)
        {
        }

        public override bool IsBeingLookedAt()
        {
            return false;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Only the alt button acts. A teleport component takes precedence over the configured
            // trigger, and with neither nothing is queued.
            if (alt.Down) {
                // if this item teleports, magicTeleportComponent will not be null
                if (_magicTeleportComponent != null)
                    user.Logic.ActionFacade.NextAction(_magicTeleportComponent.UseEntityAction);
                else if (!_configuration.InteractActionTrigger.IsNullOrEmpty())
                    user.Logic.ActionFacade.NextAction(_configuration.InteractActionTrigger);
            }
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;

            // If the tile can't be read, state is left unchanged and removal waits for a later
            // update.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                return;
            }

            // Configurations are compared by reference, so a different instance with the same code
            // still counts as a change.
            if (!ReferenceEquals(tile.Configuration, _configuration)) {
                _done = true;

                if (ReferenceEquals(tile.Configuration, _configuration)) {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }
            } else {
                // The tile center follows the tile's current variant and, when the location
                // reports a tile offset, that offset's Y. The painter uses this value for its
                // visibility check.
                _tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());

                Vector3F offset;
                if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) {
                    _tileCenter.Y += offset.Y;
                }
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            // Removal happens here, after Update has set the done flag.
            if (_done) {
                universe.RemoveEntity(Entity.Id);
            }
        }

        /// <summary>
        /// Writes the same keys that Restore reads, so the two must stay in sync.
        /// </summary>
        public override void Store() {
            base.Store();
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("done", _done);
            _blob.FetchBlob("tileCenter").SetVector3D(_tileCenter);
            _blob.SetString("tile", _configuration.Code);
        }

        public override void Restore() {
            base.Restore();
            Location = _blob.FetchBlob("location").GetVector3I();
            _variant = (uint)_blob.GetLong("variant");
            _done = _blob.GetBool("done");
            _tileCenter = _blob.GetBlob("tileCenter").GetVector3D();
            // The configuration is looked up again from its stored code.
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            // The "tile" argument must name a known configuration, since its Components are read
            // right away.
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            _magicTeleportComponent = _configuration.Components.GetOrDefault<MagicTeleportComponent>();
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
        }

        public override void Bind() {

        }

        public void RegisterAsQuestEntity() {
            // Both calls go through the server village; deregistration takes a list, here holding
            // only this id.
            ServerContext.VillageDirector.Village.RegisterTSEAsQuestEntity(Entity.Id);
        }

        public void DeregisterAsQuestEntity() {
            ServerContext.VillageDirector.Village.DeregisterQuestEntities(new List<EntityId> {Entity.Id});
        }

        public float GetRotationInRadians() {
            // Rotation comes from the variant stored at construction, not from the tile's current
            // variant.
            return _configuration.GetRotationInRadians(_variant);
        }

        public TileConfiguration GetTileConfig() {
            return _configuration;
        }

        public Vector3D GetTileCenter() {
            return _tileCenter;
        }

        public override bool IsPersistent() {
            return true;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);

            // Construct data mirrors the spawn arguments, except that position and velocity come
            // from live physics.
            var construct = data.FetchBlob("constructData");
            construct.SetString("tile", _configuration.Code);
            construct.FetchBlob("location").SetVector3I(Location);
            construct.SetLong("variant", _variant);
            construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
            construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
            
            data.SetBool("done", _done);
            data.FetchBlob("tileCenter").SetVector3D(_tileCenter);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {      
            // Construct data is replayed first, then the base restore runs, then the done flag and
            // tile center saved beside it are applied.
            Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);

            _done = data.GetBool("done");
            _tileCenter = data.GetBlob("tileCenter").GetVector3D();
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position) {
            // Nothing happens unless the tile teleports and the user is a player.
            if (_magicTeleportComponent == null || entity.PlayerEntityLogic == null) return;

            Vector3D returnPoint = Vector3D.Zero;
            if (entity.PlayerEntityLogic != null)
                returnPoint = entity.PlayerEntityLogic.GetHomeOrDefault();

            // ForceReturn sends the player to their home or default point; otherwise a teleport
            // starts from the world-gen info. Failures are only logged.
            if (_magicTeleportComponent.ForceReturn) {
                if (!MagicTeleportComponent.TryReturn(entity, returnPoint, _magicTeleportComponent))
                    Logger.WriteLine("Magic teleport failed to return from " + _magicTeleportComponent.OffmapTemplate);
            } else {
                if (!MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), entity, _magicTeleportComponent))
                    Logger.WriteLine("Magic teleport failed to start for " + _magicTeleportComponent.OffmapTemplate);
            }
        }

        public override bool Interactable() {
            // Mirrors Interact: the entity is interactable when there is a trigger or a teleport
            // component.
            return (!_configuration.InteractActionTrigger.IsNullOrEmpty() || _configuration.Components.Contains<MagicTeleportComponent>());
        }

        public override string AltInteractVerb() {
            // Falls back to the base verb when the tile config gives none.
            if (_configuration.InteractVerb.IsNullOrEmpty())
                return base.AltInteractVerb();
            return _configuration.InteractVerb;
        }
    }
}
