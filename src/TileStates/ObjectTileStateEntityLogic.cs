/*
 * Server-side state for an interactive object tile. An alt interaction starts either a
 * magic-teleport action or the tile's configured action trigger and interact effect, and a
 * progress tracker times how long that effect runs. PostUpdate removes the entity as soon as the
 * tile at its location changes. Once the tracker expires or completes, it stops the effect and, if
 * nobody is looking, starts the same linger-then-remove cleanup the dirt tile state uses. The
 * teleport component is read from the configuration at Construct and decides what both Interact
 * and UseItem do.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public sealed class ObjectTileStateEntityLogic : TileStateEntityLogic, IObjectLogic, IUseItemEntityCallback {
        /// <summary>
        /// Reset on every alt interaction and advanced in PreUpdate. PostUpdate treats expiry or
        /// completion as the end of the interact effect.
        /// </summary>
        private readonly ProgressTracker _progress;
        private TileConfiguration _configuration;
        /// <summary>
        /// Null when the tile's configuration has no magic-teleport component. When it is set,
        /// Interact queues the teleport action instead of the configured trigger and effect.
        /// </summary>
        private MagicTeleportComponent _magicTeleportComponent;

        private bool _done;
        private Timestep _lastInteraction;
        private Timestep _linger;
        private bool _lookedAt;
        private bool _lookedAtLinger;

        public ObjectTileStateEntityLogic(Entity entity) : base(entity) {
            _progress = new ProgressTracker(1000000L, 1000000L, 2L);
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public Color InteractParticleColor() {
            return _configuration.FaceColor[2];
        }

        public Vector3F TileOffset() {
            return _configuration.PositionAdjustment(Location, 0U);
        }

        /// <summary>
        /// Only alt held does anything. It cancels any pending removal and restarts the tracker
        /// before choosing the action, so the effect started here is later stopped by PostUpdate.
        /// </summary>
        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (alt.Down) {
                _done = false;
                _progress.Reset();

                if (_magicTeleportComponent != null)
                    user.Logic.ActionFacade.NextAction(_magicTeleportComponent.UseEntityAction);
                else {
                    // Without a teleport component, the action trigger and the effect are
                    // independent: either, both or neither may run, depending on which strings are
                    // set.
                    if (!_configuration.InteractActionTrigger.IsNullOrEmpty()) {
                        user.Logic.ActionFacade.NextAction(_configuration.InteractActionTrigger);
                    }                    
                    if (!_configuration.InteractEffect.IsNullOrEmpty()) {
                        Entity.Effects.Start(new EffectTrigger(_configuration.InteractEffect));
                    }
                }
            }
        }

        public override Vector3F InteractCursorColour() {
            return Constants.UnDockCursorColor;
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool IsLingering() {
            return _done;
        }

        public override void KeepAlive() {
            _done = false;
            _lookedAt = true;
            _lookedAtLinger = true;
        }

        public override void BeingLookedAt(Entity entity) {
            KeepAlive();
        }

        public override bool IsBeingLookedAt() {
            return _lookedAt;
        }

        /// <summary>
        /// True when an action trigger is configured or the tile has a magic-teleport component. An
        /// interact effect alone does not make the tile interactable.
        /// </summary>
        public override bool Interactable() {
            if (!_configuration.InteractActionTrigger.IsNullOrEmpty()) {
                return true;
            }

            return _configuration.Components.Contains<MagicTeleportComponent>();
        }

        /// <summary>
        /// Same two-flag look-at handshake as the dirt logic, with the tracker also advanced here.
        /// </summary>
        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
            _progress.Update(timestep);
            if (!_lookedAtLinger) {
                _lookedAt = false;
            }

            _lookedAtLinger = false;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            // A different configuration at the location means the tile was replaced, so the entity
            // removes itself at once without lingering. If the tile cannot be read, this check is
            // skipped.
            if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                if (tile.Configuration != _configuration) {
                    universe.RemoveEntity(Entity.Id);
                    return;
                }
            }

            if (_progress.Expired() || _progress.Completed()) {
                if (!_configuration.InteractEffect.IsNullOrEmpty()) {
                    Entity.Effects.Stop(_configuration.InteractEffect);
                }

                // The linger clock starts once, and only while nobody is looking. A later
                // KeepAlive clears _done, and the clock restarts at the next PostUpdate that
                // qualifies.
                if (!_done && !_lookedAt) {
                    _done = true;
                    _linger = timestep;
                }
            }

            if (_done && timestep - _linger >= Constants.TileStateCleanupLinger) universe.RemoveEntity(Entity.Id);
        }

        /// <summary>
        /// The tile is stored by mapping. Restore also accepts a blob that holds only a tile code.
        /// </summary>
        public override void Store() {
            base.Store();
            _progress.Store(_blob.FetchBlob("progress"));
            _blob.SetBool("done", _done);
            _blob.SetLong("tileMapping", _configuration.Mapping);
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetTimestep("lastInteraction", _lastInteraction);
            _blob.SetTimestep("linger", _linger);
        }

        public override void Restore() {
            base.Restore();
            _progress.Restore(_blob.FetchBlob("progress"));
            _done = _blob.GetBool("done");
            if (_blob.Contains("tileMapping")) {
                _configuration = (TileConfiguration)GameContext.TileMapping[(int)_blob.GetLong("tileMapping")].V;
            } else {
                _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            }
            Location = _blob.FetchBlob("location").GetVector3I();
            _lastInteraction = _blob.GetTimestep("lastInteraction");
            _linger = _blob.GetTimestep("linger");
        }

        /// <summary>
        /// A blob without tileMapping falls back to looking up the configuration by tile code.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            if (arguments.Contains("tileMapping"))
            {
                _configuration = (TileConfiguration)GameContext.TileMapping[(int)arguments.GetLong("tileMapping")].V;
            }
            else
            {
                _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            }
            // Cached only here, so Interact and UseItem see the component of the configuration
            // chosen at construction.
            _magicTeleportComponent = _configuration.Components.GetOrDefault<MagicTeleportComponent>();
            Location = arguments.FetchBlob("location").GetVector3I();
            _lastInteraction = default(Timestep);
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
        }

        public override bool IsPersistent() {
            return false;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);
            throw new System.Exception("Flower TSEs are not persistable!");
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            base.RestoreFromPersistedData(data, facade);
            throw new System.Exception("Flower TSEs are not persistable!");
        }

        public override void Bind() {
        }

        /// <summary>
        /// Uses the configured verb when there is one, otherwise the base class verb.
        /// </summary>
        public override string AltInteractVerb()
        {
            if (_configuration != null && !string.IsNullOrEmpty(_configuration.InteractVerb))
                return _configuration.InteractVerb;
            return base.AltInteractVerb();
        }

        /// <summary>
        /// Does nothing unless this tile has a teleport component and the user is a player. A
        /// force-return component tries to send the player back to their home or its default;
        /// otherwise a teleport starts from the world-gen info. Failures are only logged.
        /// </summary>
        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            if (_magicTeleportComponent == null || entity.PlayerEntityLogic == null)
                return;

            var originPoint = Vector3D.Zero;
            var player = entity.PlayerEntityLogic;
            if (player != null)
                originPoint = player.GetHomeOrDefault();

            if (_magicTeleportComponent.ForceReturn)
            {
                if (!MagicTeleportComponent.TryReturn(entity, originPoint, _magicTeleportComponent))
                    Logger.WriteLine("Magic teleport failed to return from " + _magicTeleportComponent.OffmapTemplate);
                return;
            }

            if (!MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), entity, _magicTeleportComponent))
                Logger.WriteLine("Magic teleport failed to start for " + _magicTeleportComponent.OffmapTemplate);
        }
    }
}
