/*
 * Runs a star bits entity: an item that falls under half gravity, despawns after three quarters of
 * an in-game day, and can be collected by interacting with it. Interact queues a use-item action
 * on the interacting entity. UseItem, the IUseItemEntityCallback method, turns the item into a
 * dropped item at this entity's position and marks this entity done. PostUpdate removes the entity
 * once _done is set by the timeout, a pickup or a missing item. Unlike the particle line, this
 * entity is persistent: StorePersistenceData writes a construct blob that RestoreFromPersistedData
 * feeds back into Entity.Construct.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Entities
{
    public sealed class StarBitsEntityLogic : EntityLogic, IUseItemEntityCallback
    {
        public Timestep BirthTimestep { get; private set; }

        private readonly Blob _blob;
        private readonly Entity _entity;
        /// <summary>
        /// Lifetime in timesteps: SecondsPerIngameDay times 0.75 times TimestepsPerSecond,
        /// truncated to a whole number.
        /// </summary>
        private readonly long _despawnDelay = (long)(Constants.SecondsPerIngameDay * 0.75 * Constants.TimestepsPerSecond);
        private static readonly Vector3D StarBitsGravity = Constants.Gravity * 0.5;

        internal Item Item;
        /// <summary>
        /// Mirrors Physics.Idle on each step, and the painter reads it to switch to its dimmer
        /// landed particles.
        /// </summary>
        internal bool Landed;

        private bool _spawned;
        private bool _done;

        public StarBitsEntityLogic(Entity entity)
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
            if (timestep - BirthTimestep >= _despawnDelay)
                _done = true;

            // Gravity is applied as a force on every step, and the zero intent velocity means the
            // entity never propels itself.
            _entity.Physics.AddForce(StarBitsGravity);
            _entity.Physics.ApplyIntentVelocity3D(Vector3D.Zero);
            Landed = _entity.Physics.Idle;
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
            Item.Store(_blob.FetchBlob("item"));
            _blob.SetTimestep("birthTimestep", BirthTimestep);
            _blob.SetBool("spawned", _spawned);
            _blob.SetBool("done", _done);
            _blob.SetBool("landed", Landed);
        }

        public override void Restore()
        {
            Item = GameContext.ItemDatabase.SpawnItem(_blob.FetchBlob("item"), Item);
            BirthTimestep = _blob.GetTimestep("birthTimestep");
            _done = _blob.GetBool("done");
            _spawned = _blob.GetBool("spawned");
            Landed = _blob.GetBool("landed");
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            Item = GameContext.ItemDatabase.SpawnItem(arguments.FetchBlob("item"), null);
            // If the item cannot be spawned or is the null item, the entity is marked done at
            // once, so PostUpdate removes it on its first update.
            _done = Item == null || Item.Same(Item.NullItem);
            BirthTimestep = arguments.GetTimestep("birthTimestep");

            _entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            _entity.Physics.BoundingShape = Shape.MakeCenteredBox(Vector3D.Zero, new Vector3D(1.0f, 1.0f, 1.0f));
            _entity.Physics.CollisionShape = Shape.MakeSphere(new Vector3D(0, 0.3, 0), 0.6);
            _entity.Physics.RiserShape = Shape.MakeCylinder(new Vector3D(0.0, -0.5f + 0.05f, 0.0), 0.375f, 0.6);
            _entity.Physics.ValidateBoundingShape();
            _entity.Physics.AirResistance = Constants.PlayerAirResistance;
            _entity.Physics.StandingResistance = Constants.PlayerAirResistance;
            _entity.Physics.HasPhysics = true;
        }

        public override void Bind()
        {
        }

        public override bool Interactable()
        {
            return true;
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main,
            ControlState alt)
        {
            if (alt.Down)
            {
                // Only the alt control queues anything, and the action is queued on the
                // interacting entity, not on the star bits.
                entity.Logic.ActionFacade.NextAction(UseItemEntityAction.KindCode());
            }
        }

        public override bool CanChangeActiveItem()
        {
            throw new InvalidOperationException();
        }

        public override Heading Heading()
        {
            throw new InvalidOperationException();
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public override void StorePersistenceData(Blob blob)
        {
            // Laid out like the SpawnStarBits argument blob, but with the current position and
            // velocity. A restored entity therefore continues from where it was saved and keeps
            // its original birth step for the despawn timer.
            Blob constructBlob = blob.FetchBlob("constructData");
            Item.StorePersistenceData(constructBlob.FetchBlob("item"));
            constructBlob.SetTimestep("birthTimestep", this.BirthTimestep);
            constructBlob.FetchBlob("position").SetVector3D(this._entity.Physics.Position);
            constructBlob.FetchBlob("velocity").SetVector3D(this._entity.Physics.Velocity);
            blob.SetBool("spawned", this._spawned);
            blob.SetBool("done", this._done);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            _entity.Construct(data.FetchBlob("constructData"), facade);
            // Construct may already have set _done because the item is missing. The saved flag can
            // only add to that; it never clears it.
            if (!_done)
                this._done = data.GetBool("done");
            this._spawned = data.GetBool("spawned");
        }

        public override bool IsCollidable()
        {
            return true;
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            if (_done)
            {
                return;
            }

            // One unit of the item, tested against the interacting entity's inventory before
            // anything is spawned.
            ItemStack temp = new ItemStack(Item, 1);
            if (!entity.Inventory.CanFitAllOfStack(temp))
            {
                if (entity.PlayerEntityLogic != null)
                {
                    Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", 
                        entity.Step, NotificationParams.EmptyParams, false);
                    entity.PlayerEntityLogic.ShowNotification(notification);
                }
                // With a full inventory the star bits stay in the world and can be collected
                // later. Only players receive the notification.
                return;
            }

            // The item is spawned at this entity's position and velocity with AttemptPickup. This
            // entity is then marked done, and the check at the top of UseItem stops a second
            // collection.
            ItemEntityBuilder.SpawnDroppedItem(entity, facade, temp, this._entity.Physics.Position, this._entity.Physics.Velocity,
                Vector3D.Zero, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.AttemptPickup);
            this._done = true;
        }
    }
}
