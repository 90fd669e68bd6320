/*
 * Drives a tile-bound entity that waits a configured delay and then releases what the tile's
 * SpawnerComponent describes: a farm animal, treasure drops and a villager spawn request. After a
 * second delay it removes its own tile and itself. Update re-reads the tile every tick and
 * measures both delays from the first tick that finds a matching tile. Any path that ends the
 * crate only sets _done, and PostUpdate then deletes the entity. Construct or Restore must run
 * before Update, because they fill _configuration, Location and _variant, which Update compares
 * against. UpdateWithData can inject a specific animal specification and status to spawn instead
 * of a random pick from the component's animal code.
 */
using System;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.FarmAnimals;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    /// <summary>
    /// Acts as its own animation facade and as a drop handler whose drops depend on whether
    /// spawning has already happened.
    /// </summary>
    public sealed class SpawningCrateTileStateEntityLogic : TileStateEntityLogic, IEntityAnimationFacade, IDropHandler
    {
        /// <summary>
        /// Fixed at Construct or Restore. Update treats any other configuration found at Location
        /// as the crate having been replaced.
        /// </summary>
        private TileConfiguration _configuration;
        private bool _done;
        /// <summary>
        /// Timestep of the first Update that found a matching tile. SpawnDelay and DestroyDelay are
        /// both measured from it.
        /// </summary>
        private Timestep _firstTick;
        private uint _variant;
        /// <summary>
        /// Guards the spawn step so that animals, drops and villagers are produced only once. It
        /// also empties GetItemDrops.
        /// </summary>
        private bool _spawned;
        private bool _destroyed;
        /// <summary>
        /// Tile bottom centre, raised by the tile's Y offset when one exists. It is the spawn point
        /// for animals and villagers and the painter's render position.
        /// </summary>
        private Vector3D _bottomCenter;
        /// <summary>
        /// When null, the component's AnimalCode picks the animal instead.
        /// </summary>
        private FarmAnimalSpecification _specification;
        private AnimalStatus _stats;
        /// <summary>
        /// When this entity still exists at spawn time, the treasure drops count as made by a
        /// player.
        /// </summary>
        private EntityId _placedBy = EntityId.NullEntityId;

        public SpawningCrateTileStateEntityLogic(Entity entity) : base(entity)
        {
            AnimationFacade = this;
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            _specification = null;
            _stats = null;
        }

        public Vector3F TileOffset()
        {
            return _configuration.PositionAdjustment(Location, 0U);
        }

        public override bool Interactable()
        {
            return false;
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        }

        public override bool CanChangeActiveItem()
        {
            return true;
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
            // The placer is only filled in when none is known yet. The first entity to look at the
            // crate becomes its placer unless NotifyPlacedBy has already set one.
            if (_placedBy == EntityId.NullEntityId)
            {
                _placedBy = entity.Id;
            }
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
            // If the tile cannot be read this tick, nothing changes and the check repeats on the
            // next tick.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) return;

            var spawner = tile.Configuration.Components.GetOrDefault<SpawnerComponent>();

            // A different configuration, a changed variant or a missing SpawnerComponent ends the
            // crate. Setting _done makes PostUpdate remove the entity.
            if (tile.Configuration != _configuration || _variant != tile.Variant() || spawner == null)
            {
                _done = true;
                // The tile is removed only when it still has this crate's configuration, meaning
                // the variant changed or the component is missing. A different tile now at
                // Location is left in place.
                if (tile.Configuration == _configuration)
                {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }
            }
            else
            {
                _bottomCenter = tile.Configuration.TileCenterBottom(Location, tile.Variant());
                var center = tile.Configuration.TileCenterTop(Location, tile);

                Vector3F offset;
                // Only the Y part of the tile offset is applied, so both points follow vertical
                // tile adjustment only.
                if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset))
                {
                    _bottomCenter += new Vector3D(0, offset.Y, 0);
                    center += new Vector3D(0, offset.Y, 0);
                }

                // Particles and the emote play once, on the first matching tick, which also starts
                // the delay clock.
                if (_firstTick.IsNull())
                {
                    if (!spawner.SpawnParticles.IsNullOrEmpty())
                    {
                        BaseEffects.EmitParticles(Entity, spawner.SpawnParticles);
                    }
                    if (!spawner.SpawnEmote.IsNullOrEmpty())
                    {
                        BaseEffects.Emote(Entity, GameContext.EmoteDatabase.Get(spawner.SpawnEmote));
                    }
                    _firstTick = timestep;
                }

                // Fires on the first tick where the time elapsed since _firstTick is no longer
                // below SpawnDelay, i.e. elapsed >= SpawnDelay.
                if (!_spawned && !((timestep - _firstTick) < spawner.SpawnDelay))
                {
                    _spawned = true;

                    // An injected specification and status take priority over a random pick from
                    // AnimalCode.
                    if (_specification != null)
                    {
                        FarmAnimalEntityBuilder.Spawn(Entity, _bottomCenter, _specification, _stats, universe);
                    }
                    else if (!spawner.AnimalCode.IsNullOrEmpty())
                    {
                        FarmAnimalEntityBuilder.Spawn(Entity, _bottomCenter, GameContext.FarmAnimalDatabase.Get(spawner.AnimalCode, GameContext.RandomSource), null, universe);
                    }
                    if (!spawner.Treasure.IsNullOrEmpty())
                    {
                        Entity source;
                        bool creative = false;
                        // If the placer entity still exists, it becomes the drop source and the
                        // drops are flagged ByPlayer. Otherwise the crate itself is the source and
                        // the flag stays off.
                        if (universe.TryGetEntity(_placedBy, out source))
                        {
                            creative = true;
                        }
                        else
                        {
                            source = Entity;
                        }

                        var drops = GameContext.TreasureDatabase.Spawn(spawner.Treasure);

                        foreach (var drop in drops)
                        {
                            // Each drop appears 0.1 above the tile's top centre and takes the
                            // crate's velocity and heading.
                            ItemEntityBuilder.SpawnDroppedItem(source, universe, drop, center + new Vector3D(0, 0.1, 0), Entity.Physics.Velocity,
                                Heading().ToVector(), SpawnDroppedFlags.CancelUpwardsVelocity | SpawnDroppedFlags.CorrectLocation | (creative ? SpawnDroppedFlags.ByPlayer : 0));
                        }
                    }
                    if (spawner.Villager != null)
                    {
                        // The blob is cloned so that writing the position below leaves the
                        // component's own villager blob unchanged.
                        var blob = spawner.Villager.Clone();
                        VillagerDefinition villagerDefintion;
                        // A "code" entry selects a stored villager definition. Otherwise a random
                        // definition is built from the name, personality, job and totem entries,
                        // each defaulting to an empty string.
                        if (blob.Contains("code"))
                        {
                            villagerDefintion = ServerContext.VillagerDefinitionDatabase.Get(blob.GetString("code"));
                        }
                        else
                        {
                            var blobName = blob.GetString("name", "");
                            var personality = ServerContext.VillagerPersonalityDatabase.Get(blob.GetString("personality", ""));
                            var job = ServerContext.VillagerJobDatabase.Get(blob.GetString("job", ""));
                            var totem = blob.GetString("totem", "");
                            villagerDefintion = new RandomVillagerDefintion(blobName, personality, job, totem);
                        }
                        var characterDesign = GameContext.CharacterDesignDatabase.GetCharacterDesign(villagerDefintion.InitialDesign);
                        var bodyType = characterDesign.ResolveBodyType();
                        // The position is bottom centre plus body height minus shoulder height.
                        // For example, a body height of 1.8 and a shoulder height of 1.5 put it
                        // 0.3 above the tile bottom.
                        var offsetToCenter = new Vector3D(0, bodyType.BodyHeight - bodyType.ShoulderHeight, 0);
                        var shoulderPosition = _bottomCenter + offsetToCenter;
                        blob.FetchBlob("position").SetVector3D(shoulderPosition);
                        // The villager is not created here. The request goes to the director as a
                        // SpawnNpc event carrying the crate's id and the prepared blob.
                        ServerContext.DirectorFacade.AddEvent(EntityId.NullEntityId, Entity.Id, EntityId.NullEntityId, DirectorFacade.DirectorFacadeEventKind.SpawnNpc, blob);
                    }
                }

                // Removal requires _spawned and is timed from _firstTick, not from the spawn. If
                // DestroyDelay is below SpawnDelay (for example 1 and 3), spawn and removal happen
                // on the same tick, at elapsed 3.
                if (!_destroyed && _spawned && !((timestep - _firstTick) < spawner.DestroyDelay))
                {

                    _destroyed = true;
                    _done = true;

                    // The tile goes now; the entity itself is deleted in PostUpdate because _done
                    // is set.
                    universe.RemoveTile(Entity, Location, TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }

            }


        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                universe.RemoveEntity(Entity.Id);
            }
        }

        public override void Store()
        {
            // Writes the fields that Restore reads back. The specification and stats are written
            // only when present.
            base.Store();
            _blob.SetBool("done", _done);
            _blob.SetString("tile", _configuration.Code);
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("spawned", _spawned);
            _blob.FetchBlob("bottomCenter").SetVector3D(_bottomCenter);
            _blob.SetLong("placedBy", _placedBy.Id);

            if (_specification != null)
            {
                _specification.Store(_blob.FetchBlob("specification"));
            }
            if (_stats != null)
            {
                _stats.Store(_blob.FetchBlob("stats"));
            }
        }

        public override void Restore()
        {
            base.Restore();
            _done = _blob.GetBool("done");
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Location = _blob.GetBlob("location").GetVector3I();
            _variant = (uint)_blob.GetLong("variant");

            _bottomCenter = _blob.GetBlob("bottomCenter").GetVector3D();
            // A missing "spawned" entry counts as already spawned, so such a crate will not spawn
            // again.
            _spawned = _blob.GetBool("spawned", true);
            // A missing "placedBy" entry yields the null entity id.
            _placedBy = new EntityId(_blob.GetLong("placedBy", EntityId.NullEntityId.Id));

            if (_blob.Contains("specification"))
            {
                // Existing objects are reused and overwritten in place. Absent entries leave the
                // current values untouched.
                if (_specification == null)
                {
                    _specification = new FarmAnimalSpecification();
                }
                _specification.Restore(_blob.GetBlob("specification"));
            }
            if (_blob.Contains("stats"))
            {
                if (_stats == null)
                {
                    _stats = new AnimalStatus();
                }
                _stats.Restore(_blob.GetBlob("stats"));
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");

            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(),
                arguments.FetchBlob("velocity").GetVector3D());
            // Physics is switched off after the start position is set, so the entity is placed but
            // not simulated.
            Entity.Physics.MakePhysicsless();
        }

        public override void UpdateWithData(Blob blob)
        {
            // Reads both "specification" and "stats" from the given blob, replacing any previous
            // objects. Store then writes them into the entity's own blob.
            _specification = new FarmAnimalSpecification();
            _specification.Restore(blob.GetBlob("specification"));
            _stats = new AnimalStatus();
            _stats.Restore(blob.GetBlob("stats"));
            Store();
        }


        /// <summary>
        /// Crates are never persisted. The two persistence hooks below throw after running the base
        /// implementation.
        /// </summary>
        public override bool IsPersistent()
        {
            return false;
        }

        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            throw new Exception("SpawnCrate TSEs are not persistable!");
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            base.RestoreFromPersistedData(data, facade);
            throw new Exception("SpawnCrate TSEs are not persistable!");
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

        Gfx.BoneDefinition IEntityAnimationFacade.BoneDefinition()
        {
            // Bones come from the Animation entry of the crate's tile configuration.
            return GameContext.AnimationDatabase.GetBoneDefinition(_configuration.Animation);
        }

        CharacterDesign IEntityAnimationFacade.CharacterDesign()
        {
            throw new Exception("No character design for spawning crate tiles.");
        }

        public Vector3D GetTileCenterBottom()
        {
            return _bottomCenter;
        }

        public override void NotifyPlacedBy(Entity entity)
        {
            _placedBy = entity.Id;
        }

        public System.Collections.Generic.IEnumerable<ItemStack> GetItemDrops()
        {
            // Once spawned, the crate drops nothing. Before that, breaking it returns one placer
            // item for its own tile configuration.
            if (_spawned)
            {
                yield break;
            }
            yield return new ItemStack(TilePlacerItemBuilder.FromMaterial(_configuration), 1);
        }
    }
}
