/*
 * Runs an apiary as an entity bound to one tile location, moving through the ApiaryState values. A
 * queen item starts Rallying. Bees then grow by day or by worker items until MaxBeeCount moves it
 * to Producing, and after ProduceWaitDays it enters Waiting. A smoker moves it to Collection, and
 * a collector item spawns the yield and returns it to Producing. Update checks each tick that the
 * tile still has the same configuration and variant and advances the day-driven steps, while
 * UseItem handles the item-driven ones. Construct or one of the two restore paths must run first,
 * since they set the configuration, component and particle source that the other methods read.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class ApiaryTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
    {
        /// <summary>
        /// Built from the component's bee particle code in Construct and Restore; the painter sets
        /// its offset and rate and renders it.
        /// </summary>
        internal ParticleSource BeeParticles;
        /// <summary>
        /// Set when the tile no longer matches; IsLingering reports it and PostUpdate removes the
        /// entity once it is true.
        /// </summary>
        private bool _done;
        private TileConfiguration _configuration;
        private uint _variant;
        /// <summary>
        /// Day number used as the baseline: the last growth step while Rallying, or the start of
        /// the current production wait.
        /// </summary>
        private int _day;
        /// <summary>
        /// Computed only in the Producing branch of Update and read by ShowState; neither Store nor
        /// StorePersistenceData writes it.
        /// </summary>
        private int _daysRemaining;
        private Vector3D _tileCenter;

        internal ApiaryComponent Component { get; private set; }
        internal ApiaryState State { get; private set; }
        internal int BeeCount { get; private set; }
        /// <summary>
        /// Index into Component.RallyStages that the painter uses as the particle rate;
        /// IncrementBeeCount derives it from BeeCount.
        /// </summary>
        internal int RallyStageIndex { get; private set; }

        public ApiaryTileStateEntityLogic(Entity entity)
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

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // The alt click does not return, so a main click arriving in the same call is still
            // handled below.
            if (alt.DownClick)
            {
                ShowState(user.PlayerEntityLogic);
            }

            if (!main.DownClick)
            {
                return;
            }

            var cargo = user.Inventory.ActiveItem();
            var helper = cargo.Item.GetComponents().GetOrDefault<ApiaryHelperComponent>();
            // Without a helper component nothing happens. Any helper other than a smoker is queued
            // as the use-item action; this class implements IUseItemEntityCallback through
            // UseItem.
            if (helper != null && helper.Type != ApiaryHelperComponent.HelperType.Smoker)
            {
                user.Logic.ActionFacade.NextAction(UseItemEntityAction.KindCode());
                return;
            }
        }

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;
            // If the tile cannot be read this tick, state is left untouched and the check repeats
            // on the next update.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
            {
                return;
            }

            var cmp = tile.Configuration.Components.GetOrDefault<ApiaryComponent>();
            // The apiary ends when the tile's configuration or variant differs from the stored
            // ones, or when the tile has no ApiaryComponent.
            if (tile.Configuration != _configuration || _variant != tile.Variant() || cmp == null)
            {
                _done = true;
                // The tile is removed only when its configuration is still the apiary's own, such
                // as after a variant change; a tile of another configuration is left in place.
                if (tile.Configuration == _configuration)
                {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }
                return;
            }

            // Recomputed every tick and raised by the tile's vertical offset when one is
            // available, so the particles follow the tile's placement.
            _tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());
            Vector3F offset;
            if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset))
            {
                _tileCenter.Y += offset.Y;
            }

            var day = universe.DayNightCycle().Day;
            switch (State)
            {
                case ApiaryState.Rallying:
                    // Growth is counted in whole days since _day. Example: _day 3, day 5 and
                    // BeesPerDay 2 give an increase of 4 bees.
                    if (day > _day)
                    {
                        var increase = (day - _day) * Component.BeesPerDay;
                        if (IncrementBeeCount(increase))
                        {
                            // Reaching the maximum starts production; _day is set to the current
                            // day just below, so the wait counts from this day.
                            State = ApiaryState.Producing;
                            _daysRemaining = Component.ProduceWaitDays;
                        }
                        // Advanced even when the hive is not yet full, so the same days are never
                        // counted twice.
                        _day = day;
                    }
                    break;
                case ApiaryState.Producing:
                    // Set on every tick while producing.
                    ServerContext.VillageDirector.Village.SetGlobalBool("hasWorkingApiary", true);
                    // Example: _day 5 and ProduceWaitDays 3 enter Waiting on day 8, and on day 6
                    // _daysRemaining becomes 2. None, Waiting and Collection change nothing here
                    // and wait for UseItem.
                    if (day >= _day + Component.ProduceWaitDays)
                    {
                        _day = day;
                        State = ApiaryState.Waiting;
                    }
                    else
                    {
                        _daysRemaining = Math.Max(_day + Component.ProduceWaitDays - day, 0);
                    }
                    break;
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            // Runs after Update, so a tile mismatch found this tick removes the entity in the same
            // step.
            if (_done)
            {
                universe.RemoveEntity(Entity.Id);
            }
        }

        /// <summary>
        /// Saves the running state under flat keys that Restore reads back with the same names.
        /// </summary>
        public override void Store()
        {
            base.Store();
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("done", _done);
            _blob.FetchBlob("tileCenter").SetVector3D(_tileCenter);
            _blob.SetString("tile", _configuration.Code);
            _blob.SetString("state", State.ToString());
            _blob.SetLong("beeCount", BeeCount);
            _blob.SetLong("rallyStageIndex", RallyStageIndex);
            _blob.SetLong("day", _day);
        }

        /// <summary>
        /// Rebuilds Component and BeeParticles from the stored tile code instead of storing them;
        /// the state name is parsed ignoring case.
        /// </summary>
        public override void Restore()
        {
            base.Restore();
            Location = _blob.FetchBlob("location").GetVector3I();
            // Stored as a long by Store and narrowed back to the tile's uint variant.
            _variant = (uint)_blob.GetLong("variant");
            _done = _blob.GetBool("done");
            _tileCenter = _blob.GetBlob("tileCenter").GetVector3D();
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Component = _configuration.Components.Get<ApiaryComponent>();
            BeeParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(Component.BeeParticles).ParticleData);
            State = (ApiaryState)Enum.Parse(typeof(ApiaryState), _blob.GetString("state"), true);
            BeeCount = (int)_blob.GetLong("beeCount");
            RallyStageIndex = (int)_blob.GetLong("rallyStageIndex");
            _day = (int)_blob.GetLong("day");
        }

        /// <summary>
        /// Expects arguments with tile, day, location, variant, position and velocity keys, as
        /// StorePersistenceData also writes under constructData. A new apiary starts in None with
        /// no bees and stage 0.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Component = _configuration.Components.Get<ApiaryComponent>();
            BeeParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(Component.BeeParticles).ParticleData);
            State = ApiaryState.None;
            BeeCount = 0;
            RallyStageIndex = 0;
            // The passed day stays the baseline until a queen resets it in UseItem.
            _day = (int)arguments.GetLong("day");
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
        }

        public override void Bind()
        {
        }

        public float GetRotationInRadians()
        {
            return _configuration.GetRotationInRadians(_variant);
        }

        public TileConfiguration GetTileConfig()
        {
            return _configuration;
        }

        public Vector3D GetTileCenter()
        {
            return _tileCenter;
        }

        /// <summary>
        /// Adds bees up to MaxBeeCount, recomputes the rally stage and returns true when the hive
        /// is full. A MaxBeeCount of zero counts as full at once and leaves the count and stage
        /// unchanged.
        /// </summary>
        private bool IncrementBeeCount(int amount)
        {
            if (Component.MaxBeeCount == 0)
            {
                return true;
            }

            BeeCount = Math.Min(BeeCount + amount, Component.MaxBeeCount);
            // The stage scales the fill ratio over the stage indices and truncates. Example:
            // MaxBeeCount 10 and 4 stages give BeeCount 5 → 0.5 × 3 = 1.5 → stage 1, and BeeCount
            // 10 → stage 3, the last.
            RallyStageIndex = Math.Min((int)((float)BeeCount / Component.MaxBeeCount * (Component.RallyStages.Count - 1f)), Component.RallyStages.Count - 1);
            return BeeCount >= Component.MaxBeeCount;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        /// <summary>
        /// Nests the Construct arguments under constructData so RestoreFromPersistedData can replay
        /// Construct, then writes the running state beside them; day and variant live only in the
        /// nested blob.
        /// </summary>
        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            var constructBlob = data.FetchBlob("constructData");

            constructBlob.SetString("tile", _configuration.Code);
            constructBlob.SetLong("day", _day);
            constructBlob.FetchBlob("location").SetVector3I(Location);
            constructBlob.SetLong("variant", _variant);
            constructBlob.FetchBlob("position").SetVector3D(Entity.Physics.Position);
            constructBlob.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
            data.SetBool("done", _done);
            data.FetchBlob("tileCenter").SetVector3D(_tileCenter);
            data.SetString("state", State.ToString());
            data.SetLong("beeCount", BeeCount);
            data.SetLong("rallyStageIndex", RallyStageIndex);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // Construct must run first. It sets the configuration, Component and BeeParticles and
            // resets State to None, which the lines below then overwrite with the saved values.
            Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            _done = data.GetBool("done");
            _tileCenter = data.GetBlob("tileCenter").GetVector3D();
            State = (ApiaryState)Enum.Parse(typeof(ApiaryState), data.GetString("state"), true);
            BeeCount = (int)data.GetLong("beeCount");
            RallyStageIndex = (int)data.GetLong("rallyStageIndex");
        }

        /// <summary>
        /// Handles a used helper item according to State, consuming one item on each successful
        /// queen, worker or collector use; a smoker only changes state and is not consumed. A
        /// refused item sets a notification code that is shown to players at the end.
        /// </summary>
        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            var item = entity.Inventory.ActiveItem();
            var helper = item.Item.GetComponents().GetOrDefault<ApiaryHelperComponent>();

            string message = null;
            switch (State)
            {
                case ApiaryState.None:
                    if (!ValidHelperForState(item.Item, helper, ApiaryHelperComponent.HelperType.Queen))
                    {
                        message = "dornenor.notifications.apiary.needsQueen";
                    }
                    else
                    {
                        State = ApiaryState.Rallying;
                        entity.Inventory.ConsumeItem(new ItemStack(item.Item, 1), "");
                        BaseEffects.EmitParticlesAndSounds(Entity, null, Component.BeeBlastParticles, Component.BeeBlastSound);
                        // The queen's day is the baseline for daily bee growth in Update.
                        _day = facade.DayNightCycle().Day;
                    }
                    break;
                case ApiaryState.Rallying:
                    if (!ValidHelperForState(item.Item, helper, ApiaryHelperComponent.HelperType.Worker))
                    {
                        // A queen here means one is already placed; other wrong helpers are told
                        // that workers are needed.
                        message = helper.Type == ApiaryHelperComponent.HelperType.Queen ? "dornenor.notifications.apiary.hasQueen" : "dornenor.notifications.apiary.needsWorkers";
                    }
                    else if (BeeCount >= Component.MaxBeeCount)
                    {
                        message = "dornenor.notifications.apiary.fullWorkers";
                    }
                    else
                    {
                        entity.Inventory.ConsumeItem(new ItemStack(item.Item, 1), "");
                        BaseEffects.EmitParticlesAndSounds(Entity, null, Component.BeeBlastParticles, Component.BeeBlastSound);
                        // A worker adds one bee, and filling the hive starts production from
                        // today.
                        if (IncrementBeeCount(1))
                        {
                            State = ApiaryState.Producing;
                            _day = facade.DayNightCycle().Day;
                        }
                        // Returns early, since a successful worker use has no message to show.
                        return;
                    }
                    break;
                case ApiaryState.Producing:
                    // Producing accepts no item and only reports the days remaining.
                    ShowState(entity.PlayerEntityLogic);
                    break;
                case ApiaryState.Waiting:
                    if (!ValidHelperForState(item.Item, helper, ApiaryHelperComponent.HelperType.Smoker))
                    {
                        if (helper.Type == ApiaryHelperComponent.HelperType.Queen)
                        {
                            message = "dornenor.notifications.apiary.hasQueen";
                        }
                        else if (helper.Type == ApiaryHelperComponent.HelperType.Worker)
                        {
                            message = "dornenor.notifications.apiary.fullWorkers";
                        }
                        else
                        {
                            message = "dornenor.notifications.apiary.calmWorkers";
                        }
                    }
                    else
                    {
                        State = ApiaryState.Collection;
                    }
                    break;
                case ApiaryState.Collection:
                    if (!ValidHelperForState(item.Item, helper, ApiaryHelperComponent.HelperType.Collector))
                    {
                        if (helper.Type == ApiaryHelperComponent.HelperType.Queen)
                        {
                            message = "dornenor.notifications.apiary.hasQueen";
                        }
                        else if (helper.Type == ApiaryHelperComponent.HelperType.Worker)
                        {
                            message = "dornenor.notifications.apiary.fullWorkers";
                        }
                        else
                        {
                            message = "dornenor.notifications.apiary.needsCollector";
                        }
                    }
                    else
                    {
                        entity.Inventory.ConsumeItem(new ItemStack(item.Item, 1), "");
                        BaseEffects.EmitParticlesAndSounds(Entity, null, Component.BeeBlastParticles, Component.BeeBlastSound);

                        // A treasure code spawns its stacks as drops at the user's position; null
                        // stacks and stacks holding the null item are skipped.
                        if (!string.IsNullOrEmpty(helper.CollectedTreasure))
                        {
                            var stacks = GameContext.TreasureDatabase.Spawn(helper.CollectedTreasure);
                            foreach (var stack in stacks)
                            {
                                if (!stack.IsNull() && !stack.Item.Same(Item.NullItem))
                                {
                                    ItemEntityBuilder.SpawnDroppedItem(entity, facade, stack, entity.Physics.Position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid|SpawnDroppedFlags.SpawnJitter|SpawnDroppedFlags.AttemptPickup);
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(helper.CollectedItem))
                        {
                            // A temporary blob holding only the item code spawns one item instance
                            // and is freed right after.
                            var blob = BlobAllocator.Blob(true);
                            blob.SetString("code", helper.CollectedItem);
                            var itemInstance = GameContext.ItemDatabase.SpawnItem(blob, null);
                            Blob.Deallocate(ref blob);
                            ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(itemInstance, 1), entity.Physics.Position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
                        }

                        // Collection restarts production with the current day as the new baseline.
                        _day = facade.DayNightCycle().Day;
                        State = ApiaryState.Producing;
                    }
                    break;
            }

            var playerLogic = entity.PlayerEntityLogic;
            // Messages go only to entities with player logic.
            if (message != null && playerLogic != null)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(message, entity.Step, NotificationParams.EmptyParams);
                playerLogic.ShowNotification(notification);
            }
        }

        /// <summary>
        /// Checks the item against the apiary's lists before its helper type. If ExclusiveHelpers
        /// is set, the item code must be in it, and if ExcludedHelpers is set, the code must not
        /// be. Example: an item on ExcludedHelpers is refused even when its type matches the need.
        /// </summary>
        private bool ValidHelperForState(Item activeItem, ApiaryHelperComponent helper, ApiaryHelperComponent.HelperType needs)
        {
            if (Component.ExclusiveHelpers != null)
            {
                if (!Component.ExclusiveHelpers.Contains(activeItem.GetItemCode()))
                {
                    return false;
                }
            }
            if (Component.ExcludedHelpers != null)
            {
                if (Component.ExcludedHelpers.Contains(activeItem.GetItemCode()))
                {
                    return false;
                }
            }
            return helper.Type == needs;
        }

        /// <summary>
        /// Turns State into a notification code. Rallying passes the bee count and maximum,
        /// Producing passes the days remaining, and a null player is ignored.
        /// </summary>
        private void ShowState(PlayerEntityLogic player)
        {
            if (player == null)
            {
                return;
            }

            var parameters = NotificationParams.EmptyParams;
            string message;
            switch (State)
            {
                case ApiaryState.None:
                    message = "dornenor.notifications.apiary.needsQueen";
                    break;
                case ApiaryState.Rallying:
                    message = "dornenor.notifications.apiary.state.rallying";
                    parameters.Count = 2;
                    parameters.SetInt(0, BeeCount);
                    parameters.SetInt(1, Component.MaxBeeCount);
                    break;
                case ApiaryState.Producing:
                    message = "dornenor.notifications.apiary.state.producing";
                    parameters.Count = 1;
                    parameters.SetInt(0, _daysRemaining);
                    break;
                case ApiaryState.Waiting:
                    message = "dornenor.notifications.apiary.state.waiting";
                    break;
                case ApiaryState.Collection:
                    message = "dornenor.notifications.apiary.state.collection";
                    break;
                default:
                    // State values outside the enum throw.
                    throw new ArgumentOutOfRangeException();
            }
            if (parameters.IsNull)
            {
                var note = GameContext.NotificationDatabase.CreateNotificationFromCode(message, player.PlayerEntity.Step, NotificationParams.EmptyParams);
                player.ShowNotification(note);
            }
            else
            {
                var note = GameContext.NotificationDatabase.CreateNotificationFromCode(message, player.PlayerEntity.Step, parameters);
                player.ShowNotification(note);
            }
        }

        internal enum ApiaryState
        {
            None,
            Rallying,
            Producing,
            Waiting,
            Collection
        }

        #region Control Hint Functions

        public override bool Interactable()
        {
            return true;
        }

        public override string AltInteractVerb()
        {
            return "controlHint.verb.Check";
        }

        /// <summary>
        /// Gives a hint only for items with ApiaryHelperComponent, whatever the current state.
        /// Workers and queens show the dock verb, smokers and collectors use the item's own
        /// interact verb, and any other helper type throws.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb)
        {
            verb = null;
            var cmp = activeItem.Item.GetComponents().GetOrDefault<ApiaryHelperComponent>();
            if (cmp == null)
            {
                return false;
            }
            switch (cmp.Type)
            {
                case ApiaryHelperComponent.HelperType.Worker:
                    verb = Constants.ControlHintVerbDock;
                    break;
                case ApiaryHelperComponent.HelperType.Queen:
                    verb = Constants.ControlHintVerbDock;
                    break;
                case ApiaryHelperComponent.HelperType.Smoker:
                case ApiaryHelperComponent.HelperType.Collector:
                    verb = activeItem.Item.Configuration.InteractVerb;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return true;
        }
        #endregion
    }
}
