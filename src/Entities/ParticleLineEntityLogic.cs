/*
 * Drives a particle line entity that flies at constant speed from its start toward an end point
 * while playing an effect. On arrival it parks at the end point for a linger time and then removes
 * itself. Construct turns the spawn blob into a velocity vector, Update checks each step whether
 * the end point is still ahead, and PostUpdate removes the entity once Update has set _done. Store
 * and Restore round-trip the state through the entity's logic sub-blob. The entity is not
 * persistent, so the save-game methods throw.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Effects;

namespace Dornenor.Entities
{
    public sealed class ParticleLineEntityLogic : EntityLogic
    {
        public Timestep BirthTimestep { get; private set; }
        public Timestep LingerStartTimestep { get; private set; }

        private readonly Blob _blob;
        private readonly Entity _entity;
        private bool _spawned;
        private bool _done;
        /// <summary>
        /// Set in Construct as the unit vector toward the end point times the speed. It serves both
        /// as the physics velocity and as the reference direction for HeadingTowardsPoint.
        /// </summary>
        private Vector3D _direction;
        private Vector3D _endPosition;
        private string _effect;
        /// <summary>
        /// Linger length in timesteps, not seconds.
        /// </summary>
        private long _lingerTime;

        public ParticleLineEntityLogic(Entity entity)
        {
            _entity = entity;
            _blob = entity.Blob.FetchBlob("logic");
            _entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
            // Hard lifetime cap measured from birth, applied whether or not the line has arrived.
            if (timestep - BirthTimestep >= Constants.ItemDespawnDelay)
                _done = true;

            if(HeadingTowardsPoint())
            {
                // Starts the effect only when none is active, so it is not restarted on every step
                // of the flight.
                if(_entity.Effects.ActiveEffects == null)
                    _entity.Effects.Start(new EffectTrigger(_effect));
            }
            else
            {
                // Runs once, on the first step past the end point. Physics is switched off so the
                // entity stays put, and it is teleported onto the end point because the last step
                // may have overshot it.
                if(LingerStartTimestep.IsNull())
                {
                    _entity.Physics.MakePhysicsless();
                    LingerStartTimestep = timestep;
                    _entity.Physics.Teleport(_endPosition);
                }

                // The comparison is strict, so removal comes on the first step that is more than
                // _lingerTime steps after arrival.
                if(LingerStartTimestep + _lingerTime < timestep)
                    _done = true;
            }
        }

        /// <summary>
        /// Takes the dot product of the remaining offset and the flight direction. It is positive
        /// while the end point is still ahead, and zero or negative once the point is reached or
        /// passed. With direction (1,0,0) and end x = 10, a position of x = 9.8 gives 0.2 (still
        /// heading), while x = 10.1 gives -0.1 (arrived).
        /// </summary>
        private bool HeadingTowardsPoint()
        {
            Vector3D dis = _endPosition - _entity.Physics.Position;
            return ((dis.X * _direction.X) + (dis.Y * _direction.Y) + (dis.Z * _direction.Z)) > 0.0f;
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                universe.RemoveEntity(_entity.Id);
            }
        }

        public override void Store()
        {
            _blob.SetTimestep("birthTimestep", BirthTimestep);
            _blob.SetBool("spawned", _spawned);
            _blob.SetBool("done", _done);
            _blob.FetchBlob("direction").SetVector3D(_direction);
            _blob.FetchBlob("endPosition").SetVector3D(_endPosition);
            _blob.SetTimestep("lingerStartTimestep", LingerStartTimestep);
            _blob.SetString("effect", _effect);
            _blob.SetLong("lingerTime", _lingerTime);
        }

        public override void Restore()
        {
            BirthTimestep = _blob.GetTimestep("birthTimestep");
            _done = _blob.GetBool("done");
            _spawned = _blob.GetBool("spawned");
            _direction = _blob.GetBlob("direction").GetVector3D();
            _endPosition = _blob.GetBlob("endPosition").GetVector3D();
            LingerStartTimestep = _blob.GetTimestep("lingerStartTimestep");
            _effect = _blob.GetString("effect");
            _lingerTime = _blob.GetLong("lingerTime");
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            _done = false;
            BirthTimestep = arguments.GetTimestep("birthTimestep");

            _endPosition = arguments.FetchBlob("endPosition").GetVector3D();
            // Example: start (0,0,0), end (3,4,0) and speed 2 give the unit direction (0.6,0.8,0)
            // and the velocity (1.2,1.6,0).
            _direction = (_endPosition - arguments.FetchBlob("position").GetVector3D()).Normalized() * arguments.GetDouble("speed");

            _entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), _direction);
            // With no air or standing resistance and no-clip switched on, drag does not slow the
            // flight and terrain does not block it.
            _entity.Physics.AirResistance = 0.0f;
            _entity.Physics.StandingResistance = 0.0f;
            _entity.Physics.SetNoClip(true);
            _entity.Physics.HasPhysics = true;
            _effect = arguments.GetString("effect");
            // Null marks that the linger phase has not begun, and Update tests this so its arrival
            // step runs only once.
            LingerStartTimestep = Timestep.Null;
            // Seconds times TimestepsPerSecond, truncated toward zero by the cast to long.
            _lingerTime = (long)(arguments.GetDouble("lingerTime") * Constants.TimestepsPerSecond);
        }

        public override void Bind()
        {
        }

        public override bool Interactable()
        {
            return false;
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main,
            ControlState alt)
        {
        }

        public override bool CanChangeActiveItem()
        {
            throw new InvalidOperationException();
        }

        public override Heading Heading()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The entity is not saved with the world, so the persistence methods below throw instead
        /// of storing anything.
        /// </summary>
        public override bool IsPersistent()
        {
            return false;
        }

        public override void StorePersistenceData(Blob data)
        {
            throw new InvalidOperationException();
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            throw new InvalidOperationException();
        }

        public override bool IsCollidable()
        {
            return false;
        }
    }
}
