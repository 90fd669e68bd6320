/*
 * Runs a dropped item stack in the world. Each Update first completes a queued pickup for the
 * entity in _attempPickupBy. It then lets the item block placement once physics first idles, and
 * empties the stack when its despawn day or delay is reached or after a pickup has lingered long
 * enough. PostUpdate removes the entity once the stack is null. Take records who picked the item
 * up and when; from then on the item stops falling and turns physicsless. Store/Restore keep
 * runtime state in the "logic" blob, and StorePersistenceData splits construct arguments from
 * pickup state for RestoreFromPersistedData.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Trace;

namespace Dornenor.Entities
{
    public sealed class ItemEntityLogic : EntityLogic
    {
        private readonly Blob _blob;
        private readonly Entity _entity;
        /// <summary>
        /// Update swaps in an empty stack to despawn; PostUpdate removes the entity when this is
        /// null.
        /// </summary>
        internal ItemStack Stack;
        /// <summary>
        /// Latch so CanBlockPlacement is set only once, the first time physics is idle or off.
        /// </summary>
        private bool _firstIdle;
        /// <summary>
        /// One-shot pickup request from construction, tried once in Update and then cleared;
        /// CanBePickedUp stays false while it is set.
        /// </summary>
        private EntityId _attempPickupBy;
        /// <summary>
        /// The single entity CanBeAutoPickedUp refuses; null means none is refused.
        /// </summary>
        private EntityId _ignoreAutoPickupBy;
        /// <summary>
        /// Day at or after which the item despawns; a negative value selects despawn by
        /// BirthTimestep instead.
        /// </summary>
        private int _despawnDay;

        public ItemEntityLogic(Entity entity)
        {
            _entity = entity;
            _blob = entity.Blob.FetchBlob("logic");
            _entity.Physics.PriorityChunkRadius
                (1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            PickedUpBy = EntityId.NullEntityId;
        }

        /// <summary>
        /// Null while the item is on the ground; Take sets it.
        /// </summary>
        public EntityId PickedUpBy { get; private set; }
        public Timestep BirthTimestep { get; private set; }
        public Timestep PickedUpTimestep { get; private set; }
        public bool CanBlockPlacement { get; private set; }
        public bool AchievementValid { get; private set; }
        /// <summary>
        /// Base scale, doubled for compound-tile placers, and also used to size the physics shapes
        /// in Construct.
        /// </summary>
        public float RenderScale { get; private set; }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
            using (new TraceScope(TraceKeys.ItemEntityLogic_Update))
            {
                if (!_attempPickupBy.IsNull())
                {
                    // The request is cleared afterwards either way, so if the player cannot take
                    // the item it simply stays on the ground.
                    if (Takeable())
                    {
                        Entity pickupEntity;
                        if (entityUniverseFacade.TryGetEntity(_attempPickupBy, out pickupEntity))
                        {
                            var player = pickupEntity.PlayerEntityLogic;
                            if (player != null)
                            {
                                // Gives the stack to the player, then Take marks this entity as
                                // picked up.
                                if (player.CanFitSomeOfStackInInventory(Stack))
                                {
                                    player.GiveItem(Stack, entityUniverseFacade, AchievementValid);
                                    Take(pickupEntity);
                                }
                                else if (Stack.Item.GetComponents().Contains<QuestItemComponent>() &&
                                         player.Inventory().CanForceQuestItem())
                                {
                                    player.Inventory().ForceQuestItem(Stack, player, entityUniverseFacade);
                                    Take(pickupEntity);
                                }
                            }
                        }
                    }
                    _attempPickupBy = EntityId.NullEntityId;
                }

                if (!_firstIdle && (_entity.Physics.Idle || !_entity.Physics.HasPhysics))
                {
                    CanBlockPlacement = true;
                    _firstIdle = true;
                }

                // Despawn timers run only while the item is free: not picked up and with no
                // pending pickup request.
                if (CanBePickedUp())
                {
                    if (_despawnDay >= 0)
                    {
                        // For example, a despawn day of 5 despawns on day 5 or later, while on day
                        // 4 the item is kept.
                        if (_despawnDay <= entityUniverseFacade.DayNightCycle().Day)
                        {
                            Stack = new ItemStack();
                        }
                    }
                    else
                    {
                        if (timestep - BirthTimestep >= Constants.ItemDespawnDelay)
                        {
                            Stack = new ItemStack();
                        }
                    }
                }

                // After pickup the entity lingers for ItemPostPickupDelay + ItemPostPickupLinger
                // steps from PickedUpTimestep, then it is emptied and removed.
                if (!PickedUpBy.IsNull() && timestep - PickedUpTimestep >= Constants.ItemPostPickupDelay + Constants.ItemPostPickupLinger)
                {
                    Stack = new ItemStack();
                }

                // Free items fall and slide to rest. Picked-up items lose physics, and the call is
                // skipped once the bounding radius is already zero.
                if (PickedUpBy.IsNull())
                {
                    _entity.Physics.AddGravity();
                    _entity.Physics.AddGroundFriction();
                }
                else
                {
                    if (!_entity.Physics.BoundingShape.Radius.IsZero())
                        _entity.Physics.MakePhysicsless();
                }

                _entity.Physics.ApplyIntentVelocity3D(Vector3D.Zero);
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (Stack.IsNull())
            {
                universe.RemoveEntity(_entity.Id);
            }
        }

        public override void Store()
        {
            Stack.Item.Store(_blob.FetchBlob("item"));
            _blob.SetLong("quantity", Stack.Count);
            _blob.SetTimestep("birthTimestep", BirthTimestep);
            _blob.SetBool("achievementValid", AchievementValid);
            _blob.SetLong("pickedUpBy", PickedUpBy.Id);
            _blob.SetTimestep("pickedUpTimestep", PickedUpTimestep);
            _blob.SetLong("despawnDay", _despawnDay);
            _blob.SetDouble("renderScale", RenderScale);
        }

        public override void Restore()
        {
            var item = GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(_blob.FetchBlob("item"), Stack.Item);
            // The stored long quantity is truncated to int.
            var quantity = (int)_blob.GetLong("quantity");
            Stack = new ItemStack(item, quantity);
            BirthTimestep = _blob.GetTimestep("birthTimestep");
            // Missing keys fall back to no achievement, -1 for the despawn day and a render scale
            // of 1.0.
            AchievementValid = _blob.GetBool("achievementValid", false);
            PickedUpBy = new EntityId(_blob.GetLong("pickedUpBy"));
            PickedUpTimestep = _blob.GetTimestep("pickedUpTimestep");
            _despawnDay = (int)_blob.GetLong("despawnDay", -1);
            RenderScale = (float)_blob.GetDouble("renderScale", 1.0);
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            var item = GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(arguments.FetchBlob("item"), null);
            // Quantity defaults to 1 when absent.
            var quantity = (int)arguments.GetLong("quantity", 1);
            Stack = new ItemStack(item, quantity);
            BirthTimestep = arguments.GetTimestep("birthTimestep");
            AchievementValid = arguments.GetBool("achievementValid", false);
            _despawnDay = (int)arguments.GetLong("despawnDay", -1);
            RenderScale = Constants.ItemEntityBaseRenderScale;
            // Tile placers whose tile is a compound component get double the render scale.
            var comp = Stack.Item as TilePlacerItem;
            if (comp != null)
            {
                if (comp.TileConfig.CompoundComponent)
                {
                    RenderScale = Constants.ItemEntityBaseRenderScale * 2;
                }
            }
            _entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            // The box side is 2 × RenderScale and the sphere radius is ItemDropEntityRadius × 2 ×
            // RenderScale. For example, RenderScale 0.25 gives a 0.5 box and half of
            // ItemDropEntityRadius.
            _entity.Physics.BoundingShape = Shape.MakeCenteredBox(Vector3D.Zero, new Vector3D(RenderScale * 2f));
            _entity.Physics.CollisionShape = Shape.MakeSphere(Vector3D.Zero, Constants.ItemDropEntityRadius*(RenderScale * 2f));
            _entity.Physics.RiserShape = Shape.MakeCylinder(new Vector3D(0, 0, 0), 0.275f, Constants.ItemDropEntityRadius);
            _entity.Physics.ValidateBoundingShape();
            _entity.Physics.AirResistance = Constants.PlayerAirResistance;
            _entity.Physics.StandingResistance = Constants.PlayerAirResistance;
            _entity.Physics.HasPhysics = true;
            // Absent keys give null ids, meaning no pending pickup and no excluded entity.
            _attempPickupBy = new EntityId(arguments.GetLong("attemptPickupBy", EntityId.NullEntityId.Id));
            _ignoreAutoPickupBy = new EntityId(arguments.GetLong("ignoreAutoPickupBy", EntityId.NullEntityId.Id));
        }

        public override void Bind()
        {
        }
        
        public override bool Interactable()
        {
            return CanBePickedUp();
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Only alt presses act, and the item's OnInteract must return true before the
            // interacting entity queues the pickup action.
            if (alt.Down)
            {
                if (CanBePickedUp() && Stack.Item.OnInteract(entity, facade, main, alt))
                    entity.Logic.ActionFacade.NextAction(PickupItemEntityAction.KindCode());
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

        public bool Takeable()
        {
            return PickedUpBy.IsNull();
        }

        /// <summary>
        /// A second Take logs, then overwrites the taker and restarts the linger from this entity's
        /// current step.
        /// </summary>
        public void Take(Entity entity)
        {
            if (!PickedUpBy.IsNull())
                Logger.WriteLine("Item picked up by two users, bug.");

            PickedUpBy = entity.Id;
            PickedUpTimestep = _entity.Step;
        }

        public override bool IsPersistent()
        {
            return true;
        }
        /// <summary>
        /// RenderScale is not written; it is recomputed by Construct when the data is restored.
        /// </summary>
        public override void StorePersistenceData(Blob blob)
        {
            var constructBlob = blob.FetchBlob("constructData");
            Stack.Item.StorePersistenceData(constructBlob.FetchBlob("item"));
            constructBlob.SetLong("quantity", Stack.Count);
            constructBlob.SetTimestep("birthTimestep", BirthTimestep);
            constructBlob.SetBool("achievementValid", AchievementValid);
            constructBlob.FetchBlob("position").SetVector3D(_entity.Physics.Position);
            constructBlob.FetchBlob("velocity").SetVector3D(_entity.Physics.Velocity);
            blob.SetLong("pickedUpBy", PickedUpBy.Id);
            blob.SetTimestep("pickedUpTimestep", PickedUpTimestep);
            blob.SetLong("despawnDay", _despawnDay);
        }
        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            _entity.Construct(data.FetchBlob("constructData"), facade);
            // Missing pickup keys restore a free item with no despawn day.
            PickedUpBy = new EntityId(data.GetLong("pickedUpBy", EntityId.NullEntityId.Id));
            PickedUpTimestep = data.GetTimestep("pickedUpTimestep", Timestep.Null);
            _despawnDay = (int)data.GetLong("despawnDay", -1);
        }
        public override bool IsCollidable()
        {
            return false;
        }

        public bool CanBePickedUp()
        {
            return PickedUpBy.IsNull() && _attempPickupBy.IsNull();
        }

        public void InvalidateItemConfig()
        {
            Stack.Item.InvalidateConfig();
        }

        public bool CanBeAutoPickedUp(EntityId pickupBy)
        {
            // Only the one excluded id is refused; every other entity still waits
            // AutoPickupItemDelay steps after birth.
            if (_ignoreAutoPickupBy != EntityId.NullEntityId && _ignoreAutoPickupBy == pickupBy)
                return false;

            return _entity.Step >= BirthTimestep + Constants.AutoPickupItemDelay;
        }

        public override string AltInteractVerb()
        {
            return Constants.ControlHintVerbUnDock;
        }
    }
}
