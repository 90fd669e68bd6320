/*
 * Keeps an entity on a goal tile only while that tile keeps the configuration and variant it had
 * when the entity was built. Construct and RestoreFromPersistedData read the tile code, location
 * and variant from a blob. Update rereads the tile each step and sets _done on any change, and
 * PostUpdate then removes the entity.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    /// <summary>
    /// Entity that sits on a goal tile for as long as the tile stays as it was placed (same
    /// configuration and variant); once the tile is changed or removed, the entity removes
    /// itself. It is stored with its chunk.
    /// </summary>
    public sealed class GoalTileStateEntityLogic : TileStateEntityLogic
    {
        /// <summary>
        /// Resolved from the tile code through the tile database, and compared with the live tile's
        /// configuration in Update.
        /// </summary>
        private TileConfiguration _configuration;
        private uint _variant;
        /// <summary>
        /// Set once the tile has changed; IsLingering reports it and PostUpdate removes the entity
        /// while it is set.
        /// </summary>
        private bool _done;

        public GoalTileStateEntityLogic(Entity entity)
            : base(entity)
        {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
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

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;
            // An unreadable tile leaves the entity alone until the chunk can be read.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
                return;
            // Either mismatch ends the entity, and the check repeats each step, so a change is
            // caught on the first step the tile can be read.
            if (tile.Configuration != _configuration || tile.Variant() != _variant)
                _done = true;
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            // Removal waits for PostUpdate, after Update has marked the entity done.
            if (_done)
                universe.RemoveEntity(Entity.Id);
        }

        public override bool Interactable()
        {
            return false;
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        }

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override void Store()
        {
            base.Store();
            // Store keeps _done as well, so an entity brought back through Restore still removes
            // itself.
            _blob.SetString("tile", _configuration.Code);
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("done", _done);
        }

        public override void Restore()
        {
            base.Restore();
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Location = _blob.FetchBlob("location").GetVector3I();
            _variant = (uint)_blob.GetLong("variant");
            _done = _blob.GetBool("done");
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            // The entity is placed at the given position with zero velocity and made physicsless,
            // so it stays where it was built.
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), Vector3D.Zero);
            Entity.Physics.MakePhysicsless();
        }

        public override bool IsPersistent()
        {
            return true;
        }

        /// <summary>
        /// The persisted record holds only the tile, location and variant; a restored entity
        /// rechecks the tile on its next Update.
        /// </summary>
        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            data.SetString("tile", _configuration.Code);
            data.FetchBlob("location").SetVector3I(Location);
            data.SetLong("variant", _variant);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            base.RestoreFromPersistedData(data, facade);
            _configuration = GameContext.TileDatabase.GetTileConfiguration(data.GetString("tile"));
            Location = data.FetchBlob("location").GetVector3I();
            _variant = (uint)data.GetLong("variant");
            // Position is not in the persisted record, so it is recomputed as the centre of the
            // tile at Location.
            Entity.Physics.ForcedPosition(Location.ToTileCenterVector3D());
        }

        public override void Bind()
        {
        }
    }
}
