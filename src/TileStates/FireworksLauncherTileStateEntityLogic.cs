/*
 * Runs a fireworks-launcher tile as a timed entity. The countdown starts at construction, or on
 * alt input when the component sets InteractCountdown. The next Update then schedules each
 * firework unit with its own launch timestep and starts the fuse effect. Later Updates fire each
 * due launch as a firework entity or a dropped item, and publish LaunchSecondsRemaining for the
 * painter's countdown digits. When no launch is left, or the tile under it changes, _done is set
 * and PostUpdate removes the unchanged tile and the entity. State, including each launch,
 * round-trips through Store/Restore and the persistence blobs.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {

    internal sealed class FireworksLauncherTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback {

        #region data

        /// <summary>
        /// Set once every launch has fired or the tile no longer matches; PostUpdate then tears the
        /// launcher down.
        /// </summary>
        private bool _done;

        private TileConfiguration _configuration;
        /// <summary>
        /// Taken from the tile configuration at Construct and Restore, never from saved data.
        /// </summary>
        internal FireworksLauncherComponentBuilder.FireworksLauncherComponent FireworksLauncherComponent;

        private uint _variant;
        /// <summary>
        /// The tile location as a double vector with Y raised by the tile offset; the base point
        /// for fuse, launch and countdown positions.
        /// </summary>
        private Vector3D _bottomOffset;
        /// <summary>
        /// True once launches are scheduled; it guards the one-time setup and decides whether
        /// launch entries are restored.
        /// </summary>
        private bool _spawned;
        private List<LaunchData> _launches;

        /// <summary>
        /// Whole seconds to the earliest launch, clamped between 0 and _maxLaunchSecondsRemaining;
        /// the painter reads it.
        /// </summary>
        internal float LaunchSecondsRemaining;
        /// <summary>
        /// Floor of the earliest unit's countdown, in seconds.
        /// </summary>
        private int _maxLaunchSecondsRemaining;
        private Timestep _firstLaunchTimestep;

        /// <summary>
        /// False only for launchers that wait for interaction; Interact sets it and nothing here
        /// clears it.
        /// </summary>
        private bool _startCountdown;

        #endregion

        public FireworksLauncherTileStateEntityLogic(Entity entity) : base(entity) {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public override bool Interactable() {
            return true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            // If the tile cannot be read, nothing changes this tick.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                return;
            }

            // A different configuration or variant, or a configuration without a launcher
            // component, ends the launcher without firing anything.
            if (tile.Configuration != _configuration || _variant != tile.Variant() || FireworksLauncherComponent == null) {
                _done = true;
                return;
            }

            _bottomOffset = Location.ToVector3D();

            Vector3F tileOffset;
            if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tileOffset)) {
                // Only the Y part of the tile offset is applied.
                _bottomOffset.Y += tileOffset.Y;
            }

            // Until the countdown starts, the display shows 0 and nothing is scheduled.
            if (!_startCountdown) {
                LaunchSecondsRemaining = 0;
                return;
            }

            if (!_spawned) {
                _spawned = true;

                // MaxValue lets the first computed countdown win the minimum search below.
                LaunchSecondsRemaining = float.MaxValue;

                // The capacity is the number of configs; a config with Quantity 3 still adds three
                // entries.
                _launches = new List<LaunchData>(FireworksLauncherComponent.Fireworks.Count);

                foreach (var firework in FireworksLauncherComponent.Fireworks) {
                    // Each unit draws its own random countdown between CountdownSeconds and
                    // CountdownSeconds plus the spread.
                    for (var i = 0; i < firework.Quantity; i++) {
                        var countdown = firework.CountdownSeconds;
                        if (firework.CountdownSecondsSpread > 0) {
                            countdown += firework.CountdownSecondsSpread * GameContext.RandomSource.NextFloat(0, 1);
                        }

                        var launch = new LaunchData {
                            Config = firework
                        };
                        // The countdown in seconds is scaled by TimestepsPerSecond, and the long
                        // cast drops any fraction of a timestep.
                        launch.LaunchTimestep = timestep + (long)(countdown * Constants.TimestepsPerSecond);
                        // With <=, a tie goes to the later unit; the earliest unit's floored
                        // seconds cap the display and its timestep drives it.
                        if (countdown <= LaunchSecondsRemaining) {
                            LaunchSecondsRemaining = countdown;
                            _maxLaunchSecondsRemaining = (int)Math.Floor(countdown);
                            _firstLaunchTimestep = launch.LaunchTimestep;
                        }

                        _launches.Add(launch);
                    }
                }

                // The fuse effect starts once, at scheduling time, at FuseOffset above the bottom
                // point.
                if (!string.IsNullOrEmpty(FireworksLauncherComponent.FuseEffect)) {
                    var effectblob = BlobAllocator.Blob(true);
                    effectblob.FetchBlob("position").SetVector3D(_bottomOffset + FireworksLauncherComponent.FuseOffset);

                    Entity.Effects.Trigger(new Dornenor.Effects.EffectTrigger(FireworksLauncherComponent.FuseEffect, effectblob));
                }
            }
            // Example: earliest countdown 3.7 s gives a cap of 3; with 2.2 s left, ceiling 3 and
            // cap 3 give 3; with 0.4 s left it shows 1; after the first launch the negative value
            // clamps to 0.
            LaunchSecondsRemaining = Math.Max(0, Math.Min(_maxLaunchSecondsRemaining, (int)Math.Ceiling((_firstLaunchTimestep - timestep) / (double)Constants.TimestepsPerSecond)));

            var hasRemaining = false;
            // Each pending launch whose timestep has arrived fires exactly once, and several may
            // fire in the same tick.
            foreach (var launch in _launches) {
                if (launch.Launched) continue;

                if (timestep < launch.LaunchTimestep) {
                    hasRemaining = true;
                    continue;
                }

                // Marked as launched before spawning, so it cannot fire again.
                launch.Launched = true;

                if (!string.IsNullOrEmpty(launch.Config.LaunchEffect)) {
                    var effectblob = BlobAllocator.Blob(true);
                    effectblob.FetchBlob("position").SetVector3D(_bottomOffset + launch.Config.LaunchEffectOffset);

                    Entity.Effects.Trigger(new Dornenor.Effects.EffectTrigger(launch.Config.LaunchEffect, effectblob));
                }

                var item = GameContext.ItemDatabase.SpawnItem(launch.Config.ItemBlob, null);

                // Items with a FireworkComponent fly as a firework with a random velocity spread
                // and flight time; other items drop as a one-item stack with the same velocity
                // rule.
                if (item.Configuration.Components.Contains<FireworkComponent>()) {
                    Entities.FireworkEntityBuilder.SpawnFirework(Entity, universe, item, _bottomOffset + launch.Config.LaunchOffset, launch.Config.LaunchVelocity + launch.Config.LaunchVelocitySpread * GameContext.RandomSource.NextVector3DInSphere(), launch.Config.FlightSeconds + launch.Config.FlightSecondsSpread * GameContext.RandomSource.NextFloat(0, 1));
                } else {
                    Entities.ItemEntityBuilder.SpawnDroppedItem(Entity, universe, new ItemStack(item, 1), _bottomOffset + launch.Config.LaunchOffset, launch.Config.LaunchVelocity + launch.Config.LaunchVelocitySpread * GameContext.RandomSource.NextVector3DInSphere(), Vector3D.Zero, Entities.SpawnDroppedFlags.AchievementValid | Entities.SpawnDroppedFlags.SpawnJitter, -1,0);
                }
            }

            // True in the tick the last launch fires, and at once if the component listed no
            // fireworks.
            _done = !hasRemaining;

            // The fuse effect stops together with the last launch.
            if (!hasRemaining && !string.IsNullOrEmpty(FireworksLauncherComponent.FuseEffect)) {
                Entity.Effects.Stop(FireworksLauncherComponent.FuseEffect);
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            // Nothing is torn down while launches remain.
            if (!_done) {
                return;
            }
            Tile tile;
            if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {

                // The tile is removed only while it is still this launcher tile, so a replaced
                // tile stays; the entity is removed in every case, including when the tile cannot
                // be read.
                if (tile.Configuration == _configuration && _variant == tile.Variant() && FireworksLauncherComponent != null) {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }

            }
            universe.RemoveEntity(Entity.Id);
        }

        public override void Store() {
            base.Store();
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("done", _done);
            _blob.FetchBlob("bottomOffset").SetVector3D(_bottomOffset);
            _blob.SetString("tile", _configuration.Code);
            _blob.SetBool("spawned", _spawned);
            _blob.SetDouble("launchSecondsRemaining", LaunchSecondsRemaining);
            _blob.SetLong("maxLaunchSecondsRemaining", _maxLaunchSecondsRemaining);
            _blob.SetTimestep("firstLaunchTimestep", _firstLaunchTimestep);
            _blob.SetBool("startCountdown", _startCountdown);
            // Launch entries are written last, under "launches", keyed by list index.
            StoreLaunchData(_blob);
        }

        public override void Restore() {
            base.Restore();
            Location = _blob.FetchBlob("location").GetVector3I();
            _variant = (uint)_blob.GetLong("variant");
            _done = _blob.GetBool("done");
            _bottomOffset = _blob.GetBlob("bottomOffset").GetVector3D();
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            // The component comes again from the configuration that was read back.
            FireworksLauncherComponent = _configuration.Components.GetOrDefault<FireworksLauncherComponentBuilder.FireworksLauncherComponent>();
            _spawned = _blob.GetBool("spawned");
            LaunchSecondsRemaining = (float)_blob.GetDouble("launchSecondsRemaining");
            _maxLaunchSecondsRemaining = (int)_blob.GetLong("maxLaunchSecondsRemaining");
            // A missing key falls back to Timestep.Null.
            _firstLaunchTimestep = _blob.GetTimestep("firstLaunchTimestep", Timestep.Null);
            _startCountdown = _blob.GetBool("startCountdown");
            // Launch entries only exist after scheduling, so they are read only when _spawned is
            // set.
            if (_spawned) RestoreLaunchData(_blob);
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            FireworksLauncherComponent = _configuration.Components.GetOrDefault<FireworksLauncherComponentBuilder.FireworksLauncherComponent>();
            // Launchers without InteractCountdown count down at once; the rest wait for Interact.
            _startCountdown = !FireworksLauncherComponent.InteractCountdown;
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            // The launcher is placed with zero velocity and made physicsless.
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), Vector3D.Zero);
            Entity.Physics.MakePhysicsless();
        }

        public override void Bind() {
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            // Any tick with alt held starts the countdown.
            if (alt.Down) _startCountdown = true;
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool IsPersistent() {
            return true;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);

            // constructData holds what Construct needs so RestoreFromPersistedData can rebuild the
            // entity first.
            var constructData = data.FetchBlob("constructData");
            constructData.SetString("tile", _configuration.Code);
            constructData.FetchBlob("location").SetVector3I(Location);
            constructData.SetLong("variant", _variant);
            constructData.FetchBlob("position").SetVector3D(Entity.Physics.Position);

            data.SetBool("done", _done);
            data.FetchBlob("bottomOffset").SetVector3D(_bottomOffset);
            data.SetBool("spawned", _spawned);
            data.SetDouble("launchSecondsRemaining", LaunchSecondsRemaining);
            data.SetLong("maxLaunchSecondsRemaining", _maxLaunchSecondsRemaining);
            data.SetTimestep("firstLaunchTimestep", _firstLaunchTimestep);
            data.SetBool("startCountdown", _startCountdown);
            StoreLaunchDataPersistent(data);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            // Entity.Construct resets _startCountdown from the component; the saved value read
            // later overrides that.
            Entity.Construct(data.GetBlob("constructData"), facade);

            base.RestoreFromPersistedData(data, facade);
            _done = data.GetBool("done");
            _bottomOffset = data.GetBlob("bottomOffset").GetVector3D();
            _spawned = data.GetBool("spawned");
            LaunchSecondsRemaining = (float)data.GetDouble("launchSecondsRemaining");
            _maxLaunchSecondsRemaining = (int)data.GetLong("maxLaunchSecondsRemaining");
            _firstLaunchTimestep = data.GetTimestep("firstLaunchTimestep", Timestep.Null);
            _startCountdown = data.GetBool("startCountdown");
            if (_spawned) RestoreLaunchData(data);
        }

        public Vector3D GetBottomOffset() {
            return _bottomOffset;
        }

        public override bool IsLingering() {
            return _done;
        }

        public override void KeepAlive() {
        }

        public override void BeingLookedAt(Entity entity) {
        }

        public override bool IsBeingLookedAt() {
            return false;
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position) {
        }

        /// <summary>
        /// Returns the named child blob; an existing entry that is not of Blob kind is deleted
        /// and fetched fresh, so stale non-blob entries do not survive.
        /// </summary>
        private static Blob BackwardsCompatFetchBlob(Blob blob, string name) {
            // A missing entry or a non-blob entry both end in a freshly fetched child blob.
            BlobEntry entry;
            if (blob.KeyValueIteratable.TryGetValue(name, out entry)) {
                if (entry.Kind == BlobEntryKind.Blob) {
                    return entry.Blob();
                } else {

                    blob.Delete(name);
                    return blob.FetchBlob(name);
                }
            } else {
                return blob.FetchBlob(name);
            }
        }

        private void StoreLaunchData(Blob blob) {
            if (_launches == null) return;

            // Children are keyed "0", "1" and so on in list order; nothing is written before
            // launches exist.
            var Blob = BackwardsCompatFetchBlob(blob, "launches");
            var index = 0;
            foreach (var launch in _launches) {
                var launchblob = Blob.FetchBlob(IntegerStrings.ToString(index++));
                launch.Store(launchblob);
            }
        }

        private void StoreLaunchDataPersistent(Blob blob) {
            if (_launches == null) return;

            var Blob = BackwardsCompatFetchBlob(blob, "launches");
            var index = 0;
            foreach (var launch in _launches) {
                var launchblob = Blob.FetchBlob(IntegerStrings.ToString(index++));
                launch.StorePersistenceData(launchblob);
            }
        }

        private void RestoreLaunchData(Blob blob) {
            // The list is rebuilt from every child of "launches", replacing any entries held in
            // memory.
            if (_launches == null) _launches = new List<LaunchData>();
             else _launches.Clear();

            var data = BackwardsCompatFetchBlob(blob, "launches");
            foreach (var val in data.KeyValueIteratable) {
                _launches.Add(new LaunchData().Restore(val.Value.Blob()));
            }
        }

        /// <summary>
        /// One scheduled firework unit: its config, the timestep it fires at, and whether it has
        /// fired.
        /// </summary>
        private class LaunchData {
            public FireworksLauncherComponentBuilder.FireworkConfig Config;
            public bool Launched;
            public Timestep LaunchTimestep;

            /// <summary>
            /// Writes four config fields; Restore builds a new FireworkConfig from the same four.
            /// </summary>
            public void Store(Blob blob) {
                blob.SetTimestep("launcTimestep", LaunchTimestep);
                blob.SetBool("launched", Launched);
                var cblob = blob.FetchBlob("config");
                // The item blob is merged into the fetched child rather than stored by reference.
                cblob.FetchBlob("itemBlob").MergeFrom(Config.ItemBlob);
                cblob.SetDouble("countdownSeconds", Config.CountdownSeconds);
                cblob.FetchBlob("launchVelocity").SetVector3D(Config.LaunchVelocity);
                cblob.SetDouble("flightSeconds", Config.FlightSeconds);
            }

            public LaunchData Restore(Blob blob) {
                LaunchTimestep = blob.GetTimestep("launcTimestep", Timestep.Null);
                Launched = blob.GetBool("launched", false);
                var cblob = blob.GetBlob("config");
                Config = new FireworksLauncherComponentBuilder.FireworkConfig {
                    ItemBlob = cblob.GetBlob("itemBlob").Clone(),
                    CountdownSeconds = (float)cblob.GetDouble("countdownSeconds"),
                    LaunchVelocity = cblob.GetBlob("launchVelocity").GetVector3D(),
                    FlightSeconds = (float)cblob.GetDouble("flightSeconds")
                };
                return this;
            }

            public void StorePersistenceData(Blob blob) {
                // Persistent data uses the same layout as the runtime blob.
                Store(blob);
            }
        }

        public override string AltInteractVerb() {
            // Text key for the alt-interaction hint.
            return "controlHint.verb.Launch";
        }
    }
}
