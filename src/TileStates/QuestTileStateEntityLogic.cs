/*
 * Keeps a physicsless entity tied to one quest tile and registers it with the village director as
 * a quest entity in Construct. Each Update checks that the tile at Location keeps its
 * configuration and variant, refreshing the tile center and bottom center with the tile's vertical
 * offset; otherwise it marks the entity done so PostUpdate removes it. Alt interaction queues
 * either the magic teleport action or the configuration's interact trigger on the user, and
 * UseItem performs the teleport or the return for players. Store and Restore use the entity blob,
 * while the persistence pair rebuilds the entity from a constructData blob.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{	
	public class QuestTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
    {
        public QuestTileStateEntityLogic(Entity entity)
            : base(entity)
        {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public override bool IsLingering()
        {
            // Reports lingering once Update has flagged the entity done, until PostUpdate removes
            // it.
            return Done;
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
            if (alt.Down)
            {
                // A magic teleport component takes precedence over the interact trigger; with
                // neither, alt interaction does nothing.
                if (this._magicTeleportComponent != null)
                    user.Logic.ActionFacade.NextAction(_magicTeleportComponent.UseEntityAction);
                else if (!this._configuration.InteractActionTrigger.IsNullOrEmpty())
                    user.Logic.ActionFacade.NextAction(this._configuration.InteractActionTrigger);
            }
        }

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
            {
                return;
            }
            // Unlike the dispenser, no component is required here: only a changed configuration or
            // variant ends the entity.
            if (tile.Configuration != this._configuration || this.Variant!= tile.Variant())
            {
                this.Done = true;
                // The tile is removed only when its configuration still matches, that is, when
                // only the variant changed.
                if (tile.Configuration == this._configuration)
                {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,EntityId.NullEntityId);
                }
                return;
            }
            this._tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());
            this._bottomCenter = tile.Configuration.TileCenterBottom(Location, tile.Variant());
            // The out argument writes the offset straight into the TileOffset field.
            if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out this.TileOffset))
            {
                this._tileCenter.Y += this.TileOffset.Y;
                // Only the Y offset is applied, to both centers; for example, offset Y 0.25 lifts
                // a bottom center at Y 4.0 to 4.25.
                this._bottomCenter += new Vector3D(0.0, this.TileOffset.Y, 0.0);
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (this.Done)
            {
                universe.RemoveEntity(Entity.Id);
            }
        }

        public Vector3D GetBottomCenter()
        {
            // Without a cached value, the bottom center is computed from the configuration with no
            // tile offset applied.
            if (this._bottomCenter != null)
            {
                return (Vector3D)this._bottomCenter;
            }
            return this._configuration.TileCenterBottom(this.Location, this.Variant);
        }

        public override void Store()
        {
            base.Store();
            this._blob.FetchBlob("location").SetVector3I(this.Location);
            this._blob.SetLong("variant", this.Variant);
            this._blob.SetBool("done", this.Done);
            this._blob.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
            this._blob.SetString("tile", this._configuration.Code);
            // The "center" key holds the bottom center and is deleted when none is cached, so
            // Restore sets the field back to null.
            if (this._bottomCenter != null)
            {
                Blob blob = this._blob.FetchBlob("center");
                var _bottomcenter =(Vector3D)this._bottomCenter;
                blob.SetVector3D(_bottomcenter);
            }
            else
            {
                this._blob.Delete("center");
            }
        }
        public override void Restore()
        {
            base.Restore();
            this.Location = this._blob.FetchBlob("location").GetVector3I();
            this.Variant = (uint)this._blob.GetLong("variant");
            this.Done = this._blob.GetBool("done");
            this._tileCenter = this._blob.GetBlob("tileCenter").GetVector3D();
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(this._blob.GetString("tile"));
            if (this._blob.Contains("center"))
            {
                this._bottomCenter = this._blob.GetBlob("center").GetVector3D();
            }
            else
            {
                this._bottomCenter = null;
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            // The configuration must be looked up first because the teleport component is read
            // from it; GetOrDefault leaves the field null when the tile has no such component.
            this._magicTeleportComponent = this._configuration.Components.GetOrDefault<MagicTeleportComponent>();
            this.Location = arguments.FetchBlob("location").GetVector3I();
            this.Variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
            // Registers the entity id as a quest entity each time Construct runs.
            ServerContext.VillageDirector.Village.RegisterTSEAsQuestEntity(this.Entity.Id);
        }

        public override void Bind()
        {
        }

        public float GetRotationInRadians()
        {
            return this._configuration.GetRotationInRadians(this.Variant);
        }

        public TileConfiguration GetTileConfig()
        {
            return this._configuration;
        }

        public Vector3D GetTileCenter()
        {
            return this._tileCenter;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            // constructData mirrors the blob built by Spawn, so RestoreFromPersistedData can pass
            // it to Entity.Construct. Position and velocity come from the live physics.
            Blob blob = data.FetchBlob("constructData");
            blob.SetString("tile", this._configuration.Code);
            blob.FetchBlob("location").SetVector3I(this.Location);
            blob.SetLong("variant", this.Variant);
            blob.FetchBlob("position").SetVector3D(base.Entity.Physics.Position);
            blob.FetchBlob("velocity").SetVector3D(base.Entity.Physics.Velocity);
            data.SetBool("done", this.Done);
            data.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // The entity is rebuilt from constructData before the base class restores its part and
            // before done and tileCenter are read.
            base.Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            this.Done = data.GetBool("done");
            this._tileCenter = data.GetBlob("tileCenter").GetVector3D();
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            // Only player entities on a tile with a magic teleport component are handled; any
            // other item use is ignored.
            if (this._magicTeleportComponent == null|| entity.PlayerEntityLogic == null)
            {
                return;
            }
            Vector3D? homePosition = Vector3D.Zero;
            if (entity.PlayerEntityLogic != null)
                homePosition = entity.PlayerEntityLogic.GetHomeOrDefault();
            // ForceReturn sends the player to the home position; otherwise a teleport is started
            // using the world generation info. In both cases a failure is only logged with the
            // component's OffmapTemplate.
            if (_magicTeleportComponent.ForceReturn)
            {
                if (!MagicTeleportComponent.TryReturn(entity, (Vector3D)homePosition, _magicTeleportComponent))
                    Logger.WriteLine("Magic teleport failed to return from " + (_magicTeleportComponent.OffmapTemplate));
            }
            else
            {
                if (!MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(),entity, _magicTeleportComponent))
                    Logger.WriteLine("Magic teleport failed to start for " + _magicTeleportComponent.OffmapTemplate);
            }
        }

        public override bool Interactable()
        {
            // Interactable in the same two cases that Interact handles: an interact trigger or a
            // magic teleport component.
            return
                !this._configuration.InteractActionTrigger.IsNullOrEmpty() ||
                this._configuration.Components.Contains<MagicTeleportComponent>();
        }

        public override string AltInteractVerb()
        {
            // Falls back to the base verb when the configuration sets none.
            if (this._configuration.InteractVerb.IsNullOrEmpty()) return base.AltInteractVerb();
            return this._configuration.InteractVerb;
        }

        /// <summary>
        /// Set when the tile no longer matches; IsLingering and PostUpdate read it.
        /// </summary>
        protected bool Done;
        private TileConfiguration _configuration;
        private MagicTeleportComponent _magicTeleportComponent;
        protected uint Variant;
        protected Vector3F TileOffset;
        private Vector3D _tileCenter;
        /// <summary>
        /// Null until Update or Restore supplies a bottom center; GetBottomCenter and Store check
        /// it before use.
        /// </summary>
        private Vector3D? _bottomCenter;
    }
}
