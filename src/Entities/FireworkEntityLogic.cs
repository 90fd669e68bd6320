/*
 * Drives a launched firework through flight, explosion and removal. Construct reads the item,
 * flight time, position and velocity from its arguments and sets up physics. Update applies
 * gravity until the explode step, then triggers the explosion effect, stops the flight effect and
 * holds the entity physicsless for a linger period. PostUpdate removes the entity once _done is
 * set. A null _effectLeewayTimestep means the firework is still in flight. Store/Restore use the
 * "logic" blob, while StorePersistenceData nests the construct arguments under "constructData" so
 * RestoreFromPersistedData can rebuild from them before overlaying the flags.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;

namespace Dornenor.Entities
{
    public sealed class FireworkEntityLogic : EntityLogic
    {
        /// <summary>
        /// Child "logic" blob of the entity's own blob; Store and Restore read and write the
        /// runtime state here.
        /// </summary>
        private readonly Blob _blob;
        /// <summary>
        /// Fallback linger in timesteps, used when the component's ExplodeLingerTime is zero or
        /// negative.
        /// </summary>
        private const long EffectLingerTime = 1000000;
        private readonly Entity _entity;
        internal Item Item;
        /// <summary>
        /// Set on the first flight tick so the explode step is computed and the flight effect is
        /// triggered only once.
        /// </summary>
        private bool _spawned;
        /// <summary>
        /// Once true, PostUpdate removes the entity. It is set by the lifetime cap, by the end of
        /// the linger, or by a missing FireworkComponent in Construct.
        /// </summary>
        private bool _done;
        private float _flightSeconds;
        /// <summary>
        /// Absolute explode step: the first flight tick's step plus _flightSeconds converted to
        /// timesteps.
        /// </summary>
        private Timestep _explodeTimestep;
        /// <summary>
        /// Null makes Construct set _done, and Update dereferences it only inside the !_done
        /// branch.
        /// </summary>
        private FireworkComponent _component;
        /// <summary>
        /// Null while in flight; once set, it marks the explosion and holds the step after which
        /// the entity is done.
        /// </summary>
        private Timestep _effectLeewayTimestep;
        private Timestep _birthTimestep;
        public FireworkEntityLogic(Entity entity)
        {
            _entity = entity;
            _blob = entity.Blob.FetchBlob("logic");
            _entity.Physics.PriorityChunkRadius
                (1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
            // Hard lifetime cap measured from the birth step: the firework is finished after
            // ItemDespawnDelay steps even if it never exploded.
            if (timestep - _birthTimestep >= Constants.ItemDespawnDelay)
            {
                _done = true;
            }

            // End of the post-explosion linger, which gives the explosion effect time to play.
            if (!_effectLeewayTimestep.IsNull() && timestep >= _effectLeewayTimestep)
            {
                _done = true;
            }

            // The flight logic runs only before the explosion; afterwards the entity just waits,
            // physicsless, for removal.
            if (!_done && _effectLeewayTimestep.IsNull())
            {
                _entity.Physics.AddGravity();
                // No self-propulsion is requested; the entity moves under its launch velocity plus
                // the gravity added above.
                _entity.Physics.ApplyIntentVelocity3D(Vector3D.Zero);

                if (!_spawned)
                {
                    _spawned = true;
                    // The long cast truncates to whole steps; for example, 1.5 flight seconds
                    // becomes timestep + floor(1.5 × TimestepsPerSecond).
                    _explodeTimestep = timestep + (long)(_flightSeconds * Constants.TimestepsPerSecond);
                    if (!string.IsNullOrEmpty(_component.FlightEffect))
                    {
                        _entity.Effects.Trigger(new EffectTrigger(_component.FlightEffect));
                    }
                }

                // With zero or negative flight seconds this is already true on the first flight
                // tick, so the firework explodes at once.
                if (timestep >= _explodeTimestep)
                {
                    if (!string.IsNullOrEmpty(_component.ExplodeEffect))
                    {
                        _entity.Effects.Trigger(new EffectTrigger(_component.ExplodeEffect));
                    }
                    if (!string.IsNullOrEmpty(_component.FlightEffect))
                    {
                        _entity.Effects.Stop(_component.FlightEffect);
                    }
                    // The linger is measured from the facade's step, and any positive component
                    // ExplodeLingerTime wins. Setting this value skips the flight branch from the
                    // next tick on and makes IsExploding return true.
                    _effectLeewayTimestep = entityUniverseFacade.Step + (_component.ExplodeLingerTime > 0 ? _component.ExplodeLingerTime : EffectLingerTime);
                    // Stops the entity moving while its explosion effect lingers.
                    _entity.Physics.MakePhysicsless();
                }
            }
        }

        /// <summary>
        /// Removal runs after Update, whichever condition set _done.
        /// </summary>
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                universe.RemoveEntity(_entity.Id);
            }
        }

        /// <summary>
        /// The painter checks this to stop drawing the item model once the explosion has begun.
        /// </summary>
        public bool IsExploding()
        {
            return !_effectLeewayTimestep.IsNull();
        }

        public override void Store()
        {
            Item.Store(_blob.FetchBlob("item"));
            _blob.SetTimestep("birthTimestep", _birthTimestep);
            _blob.SetBool("spawned", _spawned);
            _blob.SetBool("done", _done);
            _blob.SetDouble("flightSeconds", _flightSeconds);
            _blob.SetTimestep("explodeTimestep", _explodeTimestep);
            _blob.SetTimestep("effectLeewayTimestep", _effectLeewayTimestep);
        }

        public override void Restore()
        {
            Item = GameContext.ItemDatabase.SpawnItem(_blob.FetchBlob("item"), Item);
            _birthTimestep = _blob.GetTimestep("birthTimestep");
            _done = _blob.GetBool("done");
            _spawned = _blob.GetBool("spawned");
            _flightSeconds = (float)_blob.GetDouble("flightSeconds");
            // A missing key yields Timestep.Null rather than a zero step.
            _explodeTimestep = _blob.GetTimestep("explodeTimestep", Timestep.Null);
            _effectLeewayTimestep = _blob.GetTimestep("effectLeewayTimestep");
        }

        /// <summary>
        /// A null FireworkComponent marks the entity done, so it is removed on its first PostUpdate
        /// without flying.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            Item = GameContext.ItemDatabase.SpawnItem(arguments.FetchBlob("item"), null);
            _component = Item.Configuration.Components.GetOrDefault<FireworkComponent>();
            _done = _component == null;
            _birthTimestep = arguments.GetTimestep("birthTimestep");
            _flightSeconds = (float)arguments.GetDouble("flightSeconds");
            _entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            // Unit bounding box, a 0.4 radius collision sphere, and a riser cylinder offset 0.45
            // below the centre.
            _entity.Physics.BoundingShape = Shape.MakeCenteredBox(Vector3D.Zero, new Vector3D(1d));
            _entity.Physics.CollisionShape = Shape.MakeSphere(Vector3D.Zero, 0.4);
            _entity.Physics.RiserShape = Shape.MakeCylinder(Vector3D.Zero + new Vector3D(0d, -0.45f, 0d), 0.375, 0.4);
            _entity.Physics.ValidateBoundingShape();
            _entity.Physics.AirResistance = Constants.PlayerAirResistance;
            _entity.Physics.StandingResistance = Constants.PlayerAirResistance;
            _entity.Physics.HasPhysics = true;
            // A null leeway marks the firework as in flight for Update and IsExploding.
            _effectLeewayTimestep = Timestep.Null;
        }

        public override void Bind()
        {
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
            throw new System.InvalidOperationException();
        }

        public override Heading Heading()
        {
            // Throws, so the painter derives heading from velocity instead.
            throw new System.InvalidOperationException();
        }

        public override bool IsPersistent()
        {
            return true;
        }
        /// <summary>
        /// Construction arguments, including current position and velocity, go under
        /// "constructData"; runtime flags stay at the top level, which is the shape
        /// RestoreFromPersistedData reads.
        /// </summary>
        public override void StorePersistenceData(Blob blob)
        {
            var constructBlob = blob.FetchBlob("constructData");
            Item.StorePersistenceData(constructBlob.FetchBlob("item"));
            constructBlob.SetTimestep("birthTimestep", _birthTimestep);
            constructBlob.FetchBlob("position").SetVector3D(_entity.Physics.Position);
            constructBlob.FetchBlob("velocity").SetVector3D(_entity.Physics.Velocity);
            constructBlob.SetDouble("flightSeconds", _flightSeconds);
            blob.SetBool("spawned", _spawned);
            blob.SetBool("done", _done);
            blob.SetTimestep("explodeTimestep", _explodeTimestep);
            blob.SetTimestep("effectLeewayTimestep", _effectLeewayTimestep);
        }
        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            _entity.Construct(data.FetchBlob("constructData"), facade);
            // An already true _done is kept; the saved flag can only set it, never clear it.
            if (!_done)
            {
                _done = data.GetBool("done");
            }
            _spawned = data.GetBool("spawned");
            _explodeTimestep = data.GetTimestep("explodeTimestep", Timestep.Null);
            _effectLeewayTimestep = data.GetTimestep("effectLeewayTimestep");
        }
        public override bool IsCollidable()
        {
            return false;
        }
    }
}
