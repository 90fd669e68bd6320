/*
 * Drives a short-lived entity that removes queued tiles over successive updates, hands out the
 * resulting item drops, then looks for tiles left without support so they collapse in a follow-up
 * cascade. Callers pick a tool mode through the Set*Mode, SetIgnoreLoot, SetIgnoreUnbreakable and
 * AttemptPickup methods and queue tiles with EnqueueDeferredDestructionQueue; Construct supplies
 * the position, the acting user and a hit sound. Each Update drains the deferred queue, merges
 * drops in _drops, flushes them and emits break effects. Once the queue is empty, Update resets
 * the mode flags to cascade mode and runs ScanForCascade, which refills the same queue from a
 * 32-cube support analysis around the positions recorded in _postCheckQueue. PostUpdate removes
 * the entity a fixed linger after both queues are empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Items.Farming.Seed;
using Dornenor.Items.ItemComponents;
using Dornenor.Journal;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.TileStates.Totems;
using Dornenor.Tiles;

namespace Dornenor.Destruction
{
    /// <summary>
    /// Holds per-run state shared by Update, ScanForCascade and DropItem. Only _done and _linger
    /// survive Store and Restore, so queued work, mode flags and pending drops are lost across a
    /// restore.
    /// </summary>
    public sealed class DestructionEntityLogic : EntityLogic
    {
        /// <summary>
        /// The destruction entity itself. It is the fallback poster for drops and the source of
        /// sounds and particles.
        /// </summary>
        private readonly Entity _entity;
        /// <summary>
        /// The entity that caused the destruction, resolved in Construct. ClearStateForCascade
        /// nulls it, so drops from cascade work are credited to _entity instead.
        /// </summary>
        private Entity _user;
        /// <summary>
        /// The "logic" sub-blob, where Store and Restore keep the done flag and the linger
        /// timestep.
        /// </summary>
        private readonly Blob _blob;

        /// <summary>
        /// Tiles waiting for removal. Each entry holds the tile expected at its position and the
        /// earliest timestep at which to process it. EnqueueDeferredDestructionQueue and
        /// ScanForCascade both fill this queue.
        /// </summary>
        private readonly Queue<DestructionRequest> _deferredDestructionQueue = new Queue<DestructionRequest>();
        /// <summary>
        /// World positions of handled entries. ScanForCascade centres its support scan on them and
        /// keeps any that fall outside its inner window for a later scan.
        /// </summary>
        private readonly Queue<Vector3I> _postCheckQueue = new Queue<Vector3I>();

        /// <summary>
        /// Access flags passed to CanRemoveTile, RemoveTile and ReplaceTile. SetIgnoreUnbreakable
        /// adds OverrideUnbreakable, and cascade mode resets the flags to None.
        /// </summary>
        private TileAccessFlags _flags = TileAccessFlags.None;
        /// <summary>
        /// _done is set the first time both queues are empty; _linger records that timestep, and
        /// PostUpdate measures the cleanup delay from it.
        /// </summary>
        private bool _done;
        private Timestep _linger;

        /// <summary>
        /// When non-null, tiles are replaced with this configuration instead of being removed.
        /// </summary>
        private TileConfiguration _replaceMode;
        private bool _sweepMode;
        private bool _scytheMode;
        private bool _miningMode;
        private bool _shovelMode;
        private bool _axeMode;
        /// <summary>
        /// Counts queue entries handled, including ones that could not be removed. Once it exceeds
        /// Constants.DestructionBulkModeThreshold, _bulkMode stays on for good, dropping the
        /// per-update cap, the timestep gate and the break effects.
        /// </summary>
        private int _blocksBroken;
        private bool _bulkMode;
        /// <summary>
        /// _attemptPickup adds the AttemptPickup flag to aggregated, swept, spawn-on-break and
        /// mixed-seed drops. _ignoreLoot sends Update into the reduced branch, which only breaks
        /// catchables; IDropHandler drops still spawn.
        /// </summary>
        private bool _attemptPickup;
        private bool _ignoreLoot;

        /// <summary>
        /// Set in Construct from the user's player status effects. Only DropItem reads them, and
        /// only when useLuck is true.
        /// </summary>
        private bool _isLucky = false;
        private bool _isUnlucky = false;

        /// <summary>
        /// False for the first, caller-configured batch, then set by ClearStateForCascade. In
        /// cascade mode, axeable tiles can give treasure without axe mode, and mineable tiles give
        /// treasure only when they need no strength.
        /// </summary>
        private bool _cascadeMode;

        /// <summary>
        /// Compared with each component's StrengthRequired. ClearStateForCascade carries it into
        /// cascade mode unchanged.
        /// </summary>
        private int _toolStrength = 0;

        /// <summary>
        /// Drops merged by item during one Update, then spawned together by FlushDrops.
        /// </summary>
        private readonly List<Drop> _drops = new List<Drop>();

        /// <summary>
        /// One pending drop. Count accumulates merged stacks, and Position is their count-weighted
        /// mean.
        /// </summary>
        private struct Drop
        {
            public readonly Item Item;
            public int Count;
            public Vector3D Position;

            public Drop(Item item, int count, Vector3D position)
            {
                this.Item = item;
                this.Count = count;
                this.Position = position;
            }
        }

        /// <summary>
        /// Fetches the "logic" sub-blob up front so Store and Restore can use it later.
        /// </summary>
        public DestructionEntityLogic(Entity entity)
        {
            this._entity = entity;
            this._blob = entity.Blob.FetchBlob("logic");

            // Use a fake entity chunk bounds so the entity manager will fetch chunks beyond the regular entity thresholds.
            this._entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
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

        public override Heading Heading()
        {
            return Dornenor.Core.Heading.Zero;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
        }

        /// <summary>
        /// Sweep and replace modes set the tool strength to zero. The strength-taking setters below
        /// overwrite it, so when several setters are called the last one decides the strength.
        /// </summary>
        public void SetSweepMode()
        {
            this._sweepMode = true;
            _toolStrength = 0;
        }

        public void SetReplaceMode(TileConfiguration tileToReplaceTo)
        {
            this._replaceMode = tileToReplaceTo;
            _toolStrength = 0;
        }
        
        /// <summary>
        /// Skips the tile-specific drop handling in Update. Catchables are still broken and
        /// IDropHandler drops are still spawned.
        /// </summary>
        public void SetIgnoreLoot()
        {
            _ignoreLoot = true;
        }

        /// <summary>
        /// Lets removal and replacement pass tiles marked unbreakable, until cascade mode resets
        /// _flags.
        /// </summary>
        public void SetIgnoreUnbreakable()
        {
            this._flags |= TileAccessFlags.OverrideUnbreakable;
        }

        public void SetScytheMode(int toolStrength)
        {
            this._scytheMode = true;
            _toolStrength = toolStrength;
        }

        public void SetAxeMode(int toolStrength)
        {
            this._axeMode = true;
            _toolStrength = toolStrength;
        }

        public void SetMiningMode(int toolStrength)
        {
            this._miningMode = true;
            _toolStrength = toolStrength;
        }

        public void SetShovelMode(int toolStrength)
        {
            this._shovelMode = true;
            _toolStrength = toolStrength;
        }

        public void AttemptPickup()
        {
            _attemptPickup = true;
        }

        /// <summary>
        /// Processes the deferred queue strictly in order, so one blocked entry holds back every
        /// later one. Break effects collected in data are sent once at the end, after the drops are
        /// flushed.
        /// </summary>
        public override void Update(Timestep timestep, EntityUniverseFacade facade)
        {
            var data = new List<BaseEffects.BreakTilesData>();

            // Per-update cap outside bulk mode. With a limiter of 3 the check sees 3, 2 and 1 and
            // lets three entries through, then sees 0 and stops.
            var count = Constants.DestructionLimiter;

            while (this._deferredDestructionQueue.Count > 0)
            {
                var entry = this._deferredDestructionQueue.Peek();
                if (!this._bulkMode)
                {
                    // An entry waits until its scheduled timestep is reached. Cascade entries use
                    // Timestep 0, so this check never holds them back.
                    if (entry.Timestep > timestep)
                    {
                        break;
                    }

                    if (count-- <= 0)
                    {
                        break;
                    }
                }

                Vector3I coreLocation;
                Tile realTile;
                // Resolves compound tiles to their core. If the position cannot be read, the entry
                // stays at the head and the loop stops until a later update.
                if (!facade.FindReadCompoundTileCore(entry.Position, TileAccessFlags.None, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId, out coreLocation, out realTile))
                {
                    break;
                }

                // The tile changed since it was queued. The entry is dropped without being counted
                // or recorded for the cascade scan.
                if (realTile != entry.Tile)
                {
                    this._deferredDestructionQueue.Dequeue();
                    continue;
                }

                // Tiles that cannot be removed, and open tiles, skip this block but still reach
                // the bookkeeping at the end. They count toward bulk mode and seed the cascade
                // scan.
                if (facade.CanRemoveTile(this._entity, coreLocation, this._flags, ChunkFetchKind.DestructionEntity,
                    EntityId.NullEntityId) && !realTile.Configuration.Open)
                {
                    var location = coreLocation;
                    // Drops and breaks are credited to the user when one is known, otherwise to
                    // this entity.
                    var poster = this._user ?? this._entity;
                    // True when a handler has already removed or replaced the tile. In that case
                    // RemoveTile and its break effect are skipped below.
                    var destructionDone = false;
                    TileStateEntityLogic state;
                    if (!facade.TryFetchTileStateEntityLogic(coreLocation, TileAccessFlags.None, ChunkFetchKind.DestructionEntity,
                        EntityId.NullEntityId, out state))
                    {
                        state = null;
                    }

                    // Every site of a dock explodes before the tile goes.
                    var dockTileState = state as DockTileStateEntityLogic;
                    if (dockTileState != null)
                    {
                        foreach (var site in dockTileState.GetSites())
                        {
                            site.Explode(this._entity, facade);
                        }
                    }

                    var totemTileState = state as TotemTileStateEntityLogic;
                    // Only a player user is warned, and only when the totem defines a warning
                    // notification code.
                    if(totemTileState != null && !totemTileState.TotemConfig.WarningNotification.IsNullOrEmpty() && this._user != null && this._user.PlayerEntityLogic != null)
                    {
                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(totemTileState.TotemConfig.WarningNotification, this._user.Step, NotificationParams.EmptyParams);
                        this._user.PlayerEntityLogic.ShowNotification(notification);
                    }
                    // A state implementing IDropHandler supplies its own drops. Quest items among
                    // them spawn at once with pickup, others join the merged drops, and the tile's
                    // own drop handling is skipped.
                    var dropper = state as IDropHandler;
                    var skipDropItem = this._ignoreLoot;
                    if (dropper != null)
                    {
                        foreach (var drop in dropper.GetItemDrops())
                        {
                            if (drop.Item.GetComponents().Contains<QuestItemComponent>()) ItemEntityBuilder.SpawnDroppedItem(poster, facade, drop, coreLocation.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
                            else this.DropItem(drop, coreLocation);
                        }

                        skipDropItem = true;
                    }

                    // Reduced branch, used for ignored loot or drops already handled. Only
                    // catchables are broken, and the tile is then removed normally because
                    // destructionDone stays false.
                    if (skipDropItem)
                    {
                        var catchableTileStateEntityLogic = state as CatchableTileStateEntityLogic;
                        if (catchableTileStateEntityLogic != null)
                        {
                            GameContext.GatheringDatabase.EntityBreak(poster, facade, coreLocation, false, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);                        
                        }
                    }
                    else
                    {
                        // From here on, skipDefaultLogic only suppresses the fallback tile-item
                        // drop at the end. Whether the tile itself is removed depends on
                        // destructionDone.
                        var skipDefaultLogic = false;
                        var dirtTileStateEntityLogic = state as DirtTileStateEntityLogic;
                        if (dirtTileStateEntityLogic != null)
                        {
                            // A dirt state is broken right away and its state entity removed
                            // before the tile goes.
                            dirtTileStateEntityLogic.BreakImmediately(timestep, facade, ChunkFetchKind.DestructionEntity);
                            facade.RemoveEntity(dirtTileStateEntityLogic.Entity.Id);
                        }

                        var merchantDockTile = state as MerchantDockTileStateEntityLogic;
                        if (merchantDockTile != null)
                        {
                            // A merchant dock gives no tile item when its configuration has no
                            // representative tile.
                            if (realTile.Configuration.RepresentativeTile.IsNullOrEmpty())
                            {
                                skipDefaultLogic = true;
                            }
                        }

                        var merchantSellBoxTile = state as MerchantSellBoxTileStateEntityLogic;
                        if (merchantSellBoxTile != null)
                        {
                            skipDefaultLogic = true;
                        }

                        // Outside scythe mode, any plant in the cell one step in Direction.Down is
                        // broken. Its loot is suppressed for ignored loot, axe mode or harvestable
                        // tiles, and success means RemoveTile is not called here.
                        if (!this._scytheMode)
                        {
                            var plantPosition = coreLocation + Direction.Down.ToVector();
                            if (GameContext.FarmingDatabase.EntityBreakPlant(poster, facade, plantPosition, ChunkFetchKind.DestructionEntity, !this._ignoreLoot && !this._axeMode && !GameContext.GatheringDatabase.IsTileHarvestable(realTile)))
                            {
                                destructionDone = true;
                                skipDefaultLogic = true;
                            }
                        }

                        var catchableTileStateEntityLogic = state as CatchableTileStateEntityLogic;
                        if (catchableTileStateEntityLogic != null)
                        {
                            // A successful catchable break likewise counts as the removal.
                            if (GameContext.GatheringDatabase.EntityBreak(poster, facade, coreLocation, false, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId))
                            {
                                destructionDone = true;
                                skipDefaultLogic = true;
                            }
                        }

                        // Axeable tiles never drop their tile item. Treasure comes only in axe or
                        // cascade mode with enough strength; for example, strength 2 against a
                        // requirement of 3 gives nothing.
                        var axeComponent = facade.ResolveTileComponent<AxeableComponent>(realTile);
                        if (axeComponent != null)
                        {
                            if ((this._axeMode || this._cascadeMode) && this._toolStrength >= axeComponent.StrengthRequired())
                            {
                                var treasure = GameContext.TreasureDatabase.Spawn(axeComponent.TreasureDrop());
                                foreach (var drop in treasure)
                                {
                                    this.DropItem(drop, location, true);
                                }
                            }
                            skipDefaultLogic = true;
                        }

                        var mineableComponent = facade.ResolveTileComponent<MineableComponent>(realTile);
                        if (mineableComponent != null)
                        {
                            // Mining mode needs enough strength. Cascade mode gives treasure only
                            // when the tile requires strength 0 or less.
                            if ((this._miningMode && this._toolStrength >= mineableComponent.StrengthRequired()) || (this._cascadeMode && mineableComponent.StrengthRequired() <= 0))
                            {
                                var treasure = GameContext.TreasureDatabase.Spawn(mineableComponent.TreasureDrop());
                                foreach (var drop in treasure)
                                {
                                    this.DropItem(drop, coreLocation, true);
                                }
                            }
                            skipDefaultLogic = true;
                        }

                        // Replace mode swaps the tile instead of removing it and records its own
                        // break effect. It has to, because the effect at the end only runs when
                        // destructionDone is false.
                        if (this._replaceMode != null)
                        {
                            // The variant seed is the tile's offset from this entity, scaled by 10
                            // and rounded; for example, (0.5, 1.0, -0.3) becomes (5, 10, -3). That
                            // is hashed into a value bounded by 0 and 65535, then masked and
                            // adjusted to the neighbours, so equal offsets give equal variants.
                            var local = Vector3I.Round((coreLocation.ToVector3D() - this._entity.Physics.Position) * 10.0);
                            var defaultVariant = (uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(local.X, local.Y, local.Z), 0, 65535);
                            var variant = this._replaceMode.MaskPlacementVariant(defaultVariant);
                            variant = this._replaceMode.UpdateVariantWithNeighbours(variant, facade, coreLocation, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);
                            var newTile = this._replaceMode.MakeTile(variant);
                            // If the replacement is refused the tile stays as it is, yet it is
                            // still treated as done.
                            if (facade.CanReplaceTile(this._entity, coreLocation, newTile, TileAccessFlags.IgnoreEntities | this._flags, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId))
                            {
                                facade.ReplaceTile(this._entity, coreLocation, newTile, null, TileAccessFlags.IgnoreEntities | this._flags, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);
                            }

                            if (!this._bulkMode)
                            {
                                var particleOffset = BaseEffects.FetchTileObjectParticleOffset(realTile, coreLocation);
                                var color = realTile.Configuration.FaceColor[2];
                                data.Add(new BaseEffects.BreakTilesData
                                {
                                    DamageSoundGroup = realTile.Configuration.DamageSoundGroup,
                                    ParticleCode = BaseEffects.BreakParticleCode,
                                    Offset = particleOffset,
                                    Color = color
                                });
                            }

                            destructionDone = true;
                            skipDefaultLogic = true;
                        }

                        // Scytheable tiles never give the fallback tile item.
                        var scytheableComponent = facade.ResolveTileComponent<ScytheableComponent>(realTile);
                        if (scytheableComponent != null)
                        {
                            if (this._scytheMode)
                            {
                                // With enough strength, the plant one step down is harvested if it
                                // can be picked, or else broken with loot. Mixed seeds drop only
                                // when neither applies.
                                if (this._toolStrength >= scytheableComponent.StrengthRequired())
                                {
                                    var plantPosition = coreLocation + Direction.Down.ToVector();
                                    if (GameContext.FarmingDatabase.CanBePicked(this._entity, facade, plantPosition, ChunkFetchKind.DestructionEntity))
                                    {
                                        var drops = new List<ItemStack>();
                                        // Harvested drops get the luck roll when they start a new
                                        // merged entry. Quest items bypass both merging and luck.
                                        GameContext.FarmingDatabase.EntityHarvestPlant(poster, facade, plantPosition, drops, ChunkFetchKind.DestructionEntity);
                                        foreach (var drop in drops)
                                        {
                                            if (drop.Item.GetComponents().Contains<QuestItemComponent>()) ItemEntityBuilder.SpawnDroppedItem(poster, facade, new ItemStack(drop.Item, drop.Count), coreLocation.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
                                            else this.DropItem(drop, coreLocation, true);
                                        }

                                        destructionDone = true;

                                        PlantConfiguration plantConfiguration;
                                        if (GameContext.PlantDatabase.TryGetByTile(realTile, out plantConfiguration))
                                        {
                                            // Pick particles are emitted only when the plant
                                            // configuration defines a particle code.
                                            var particleCode = plantConfiguration.PickParticles(realTile);
                                            if (!string.IsNullOrEmpty(particleCode))
                                            {
                                                var basePos = realTile.Configuration.TileCenter(coreLocation, realTile.Variant());
                                                BaseEffects.EmitParticles(this._entity, basePos + plantConfiguration.PickOffset(realTile), particleCode);
                                            }
                                        }
                                    }
                                    else if (GameContext.FarmingDatabase.EntityBreakPlant(poster, facade, plantPosition, ChunkFetchKind.DestructionEntity, true))
                                    {
                                        destructionDone = true;
                                    }
                                    else if (scytheableComponent.SpawnsMixedSeeds())
                                    {
                                        var basePos = realTile.Configuration.TileCenter(coreLocation, realTile.Variant());
                                        MixedSeedsToolBuilder.DropMixedSeedsItem(
                                            poster, facade,
                                            basePos,        // dropPosition
                                            Vector3D.Zero,  // dropVelocity 
                                            Vector3D.UnitY, // upDirection
                                            this._attemptPickup // should pickup
                                        );

                                    }
                                }
                            }

                            skipDefaultLogic = true;

                            // The petal roll sits outside the scythe-mode check. Any destruction
                            // of such a tile, cascade included, can drop petals with probability
                            // Constants.ColoredPetalDropChance.
                            if (!scytheableComponent.SpawnsColoredPetalsTreasure().IsNullOrEmpty())
                            {
                                if (GameContext.RandomSource.NextDouble() < Constants.ColoredPetalDropChance)
                                {
                                    var treasure = GameContext.TreasureDatabase.Spawn(scytheableComponent.SpawnsColoredPetalsTreasure());
                                    foreach (var drop in treasure) ItemEntityBuilder.SpawnDroppedItem(poster, facade, drop, realTile.Configuration.TileCenter(coreLocation, realTile.Variant()), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, 1);
                                }
                            }
                        }

                        var sweepableComponent = facade.ResolveTileComponent<SweepableComponent>(realTile);
                        if (sweepableComponent != null)
                        {
                            // Sweep treasure spawns directly, one spawn per drop, instead of being
                            // merged, so it gets no luck roll.
                            if (this._sweepMode)
                            {
                                var treasure = GameContext.TreasureDatabase.Spawn(sweepableComponent.TreasureDrop());
                                foreach (var drop in treasure)
                                {
                                    var dropPosition = coreLocation.ToTileCenterVector3D();
                                    ItemEntityBuilder.SpawnDroppedItem(poster, facade, new ItemStack(drop.Item, drop.Count), dropPosition, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | (this._attemptPickup ? SpawnDroppedFlags.AttemptPickup : 0));
                                }
                            }

                            skipDefaultLogic = true;
                        }

                        // A shovel too weak for the tile only loses the tile item; the tile is
                        // still removed.
                        if (this._shovelMode)
                        {
                            var shovelableComponent = facade.ResolveTileComponent<ShovelableComponent>(realTile);
                            if (shovelableComponent != null)
                            {
                                if (this._toolStrength < shovelableComponent.StrengthRequired())
                                {
                                    skipDefaultLogic = true;
                                }
                            }
                        }

                        var spawnOnBreakComponent = facade.ResolveTileComponent<SpawnOnBreakComponent>(realTile);
                        // Spawn-on-break drops replace the tile item, but only when no earlier
                        // handler has already suppressed it.
                        if (spawnOnBreakComponent != null && !skipDefaultLogic)
                        {
                            spawnOnBreakComponent.SpawnInteractionDrops(poster, facade, coreLocation, _attemptPickup);
                            skipDefaultLogic = true;
                        }

                        var petHouseTileState = state as PetHouseTileStateEntityLogic;
                        if (petHouseTileState != null)
                        {
                            // A housed pet becomes a totem item carrying its specification and
                            // status. Without a pet, the house falls through to the fallback drop.
                            PetEntityLogic petEntityLogic = petHouseTileState.GetPet(facade);
                            if (petEntityLogic != null)
                            {
                                PetSpecification petSpec = petEntityLogic.Specification as PetSpecification;
                                AnimalStatus status = petEntityLogic.Status;
                                Item totem = PetTotemItemBuilder.FromPetSpecification(realTile.Configuration.Code, petSpec, status);
                                DropItem(new ItemStack(totem, 1), coreLocation);
                                skipDefaultLogic = true;
                            }
                        }
                        if (!skipDefaultLogic)
                        {
                            // Fallback drop: the tile's placer item. It spawns at once if it is a
                            // quest item; otherwise it is merged without a luck roll.
                            var item = TilePlacerItemBuilder.FromMaterial(realTile.Configuration);
                            if (item.GetComponents().Contains<QuestItemComponent>()) ItemEntityBuilder.SpawnDroppedItem(poster, facade, new ItemStack(item, 1), coreLocation.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
                            else this.DropItem(new ItemStack(item, 1), coreLocation);
                        }
                    }

                    if (!destructionDone)
                    {
                        facade.RemoveTile(this._entity, coreLocation, this._flags, ChunkFetchKind.DestructionEntity,
                            EntityId.NullEntityId);

                        // Bulk mode skips per-tile break effects.
                        if (!this._bulkMode)
                        {
                            var particleOffset = BaseEffects.FetchTileObjectParticleOffset(realTile, coreLocation);
                            var color = realTile.Configuration.FaceColor[2];
                            data.Add(new BaseEffects.BreakTilesData
                            {
                                DamageSoundGroup = realTile.Configuration.DamageSoundGroup,
                                ParticleCode = BaseEffects.BreakParticleCode,
                                Offset = particleOffset,
                                Color = color
                            });
                        }
                    }
                }
                // This bookkeeping runs for every entry that reaches this point, whether it was
                // removed or not. Bulk mode turns on once more than
                // Constants.DestructionBulkModeThreshold entries are handled, and nothing here
                // turns it off.
                this._blocksBroken++;
                this._bulkMode = this._blocksBroken > Constants.DestructionBulkModeThreshold;
                // The dequeued position seeds the next cascade scan.
                this._postCheckQueue.Enqueue(this._deferredDestructionQueue.Dequeue().Position);
                ServerContext.VillageDirector.Village.TriggerTotemScansIfPlacementInRangeOf(coreLocation.ToVector3D(), _user);
            }

            // The hit sound plays on the first Update even if nothing was broken, and at most
            // once.
            if (!this._hitSound.IsNullOrEmpty() && !_hitSoundPlayed)
            {
                _hitSoundPlayed = true;
                BaseEffects.PlaySound(this._entity, this._hitSound);
            }

            // Drops are spawned after the loop, so the same item from many tiles arrives as one
            // spawn per item.
            this.FlushDrops(facade, this._attemptPickup);
            BaseEffects.BreakTilesEffect(this._entity, data);

            // An empty queue ends the current batch. The mode flags are reset for cascade mode
            // before ScanForCascade may queue unsupported tiles for the next update.
            if (this._deferredDestructionQueue.Count == 0)
            {
                this.ClearStateForCascade(this._toolStrength);
                this.ScanForCascade(facade);
            }
        }

        /// <summary>
        /// Nulls _user, so cascade drops are credited to this entity. It clears the replace, axe,
        /// sweep, scythe and mining flags, pickup, ignore-loot and the access flags. The strength
        /// passed in is kept, so cascade axe treasure still checks it.
        /// </summary>
        private void ClearStateForCascade(int toolStrength)
        {
            this._user = null;
            this._cascadeMode = true;
            this._replaceMode = null;
            this._axeMode = false;
            this._sweepMode = false;
            this._scytheMode = false;
            this._miningMode = false;
            this._attemptPickup = false;
            this._ignoreLoot = false;
            this._toolStrength = toolStrength;
            this._flags = TileAccessFlags.None;
        }

        /// <summary>
        /// Finds tiles near the recent breaks that are no longer held up and queues them with
        /// Timestep 0. It reads a 32x32x32 region, classifies each cell in distance and marks the
        /// region's outer shell as support or fallen. It then spreads support and falling through
        /// mutually attached neighbours, using a worklist kept inside distance itself.
        /// </summary>
        private void ScanForCascade(EntityUniverseFacade facade)
        {
            // Nothing has been broken since the last scan, so there is nothing to centre on.
            if (this._postCheckQueue.Count == 0)
            {
                return;
            }

            // The oldest recorded position decides which group of breaks this scan covers.
            var threshold = this._postCheckQueue.Peek();

            // calculate center point of post points
            var center = Vector3D.Zero;
            var passingCheckEntriesCount = 0;
            foreach (var entry in this._postCheckQueue)
            {
                // Only positions within 7 tiles (squared length 49) of the first one are averaged.
                // The first always passes, so the count is never zero. For example, (0,0,0),
                // (2,0,0) and (20,0,0) give a centre of (1,0,0).
                if ((entry - threshold).LengthSquared() <= 49)
                {
                    center += entry.ToVector3D();
                    passingCheckEntriesCount++;
                }
            }
            center /= passingCheckEntriesCount;

            var epicenter = Vector3I.QhFloor(center);

            var tiles = new Tile[32*32*32];
            var distance = new int[32*32*32];
            var attach = new DirectionMask[32*32*32];

            // Places the epicentre at local (16, 5, 16), so the region reaches 26 tiles above it
            // but only 5 below.
            var offset = epicenter - new Vector3I(16, 5, 16);

            // If the region is not fully readable, the scan is abandoned with _postCheckQueue
            // untouched. It runs again on the next Update that ends with an empty deferred queue.
            if (!facade.ReadTileRegion(offset, new Vector3I(32, 32, 32), tiles, TileAccessFlags.None, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId))
            {
                //post points failed; not enough of the thing is loaded
                return;
            }

            // Sentinel values stored in distance. Any non-negative value is instead a link to
            // another cell's index in the worklist below.
            var anchorValue = -3;
            var unknownValue = -4;
            var fallenValue = -2;
            var noneValue = -1;

            var anchorsFound = false;

            // This pass indexes as y<<10 | z<<5 | x and adds y to world Y, so the region arrays
            // are vertical-major. Later passes use the same layout but name the vertical axis z.
            for (var y = 0; y < 32; ++y)
            {
                for (var z = 0; z < 32; ++z)
                {
                    for (var x = 0; x < 32; ++x)
                    {
                        var index = y << 10 | z << 5 | x;
                        // Open cells are marked unknown and never take part in support.
                        if (tiles[index].Configuration.Open)
                        {
                            distance[index] = unknownValue;
                            continue;
                        }

                        // Floating anchors are fixed support. Finding any of them changes how the
                        // worklist is seeded.
                        if (tiles[index].Configuration.FloatingAnchor)
                        {
                            anchorsFound = true;
                            distance[index] = anchorValue;
                            attach[index] = tiles[index].Configuration.ConnectableDirections(tiles[index]);
                            continue;
                        }

                        distance[index] = noneValue;

                        // Compound parts attach in their own directions and also toward every side
                        // where the compound extends past this cell, so the parts connect to one
                        // another.
                        if (tiles[index].Configuration.CompoundFiller || tiles[index].Configuration.CompoundComponent)
                        {
                            var faketilelocation = offset;
                            faketilelocation.X += x;
                            faketilelocation.Y += y;
                            faketilelocation.Z += z;

                            Vector3I outCoreLocations;
                            Tile outTile;

                            if (facade.FindReadCompoundTileCore(faketilelocation, TileAccessFlags.None, ChunkFetchKind.DestructionEntity,
                                EntityId.NullEntityId, out outCoreLocations,
                                out outTile))
                            {
                                Vector3I corelocs1;
                                Vector3I corelocs2;
                                outTile.Configuration.CompoundRelativeBounds(outTile, out corelocs1, out corelocs2);

                                // Converts the compound's bounds from core-relative to
                                // region-local coordinates, so they can be compared with x, y and
                                // z.
                                corelocs1.X = corelocs1.X + outCoreLocations.X - offset.X;
                                corelocs1.Y = corelocs1.Y + outCoreLocations.Y - offset.Y;
                                corelocs1.Z = corelocs1.Z + outCoreLocations.Z - offset.Z;

                                corelocs2.X = corelocs2.X + outCoreLocations.X - offset.X;
                                corelocs2.Y = corelocs2.Y + outCoreLocations.Y - offset.Y;
                                corelocs2.Z = corelocs2.Z + outCoreLocations.Z - offset.Z;

                                attach[index] = outTile.Configuration.AttachmentDirections(outTile) | outTile.Configuration.PlacementDirections(outTile);

                                if (corelocs1.X < x)
                                {
                                    attach[index].XN = true;
                                }

                                if (corelocs1.Y < y)
                                {
                                    attach[index].YN = true;
                                }

                                if (corelocs1.Z < z)
                                {
                                    attach[index].ZN = true;
                                }


                                if (corelocs2.X > x)
                                {
                                    attach[index].XP = true;
                                }

                                if (corelocs2.Y > y)
                                {
                                    attach[index].YP = true;
                                }

                                if (corelocs2.Z > z)
                                {
                                    attach[index].ZP = true;
                                }
                            }
                            else
                            {
                                //not loaded and thus assumed to be something that will be broken
                                attach[index] = DirectionMask.All;
                            }
                        }
                        else
                        {
                            attach[index] = tiles[index].Configuration.ConnectableDirections(tiles[index]);
                        }
                    }
                }
            }

            // Classifies only the outer shell. In an interior row, x jumps from 1 to 31, so only x
            // = 0 and x = 31 are visited; here z is the vertical index.
            for (var z = 0; z < 32; ++z)
            {
                for (var y = 0; y < 32; ++y)
                {
                    for (var x = 0; x < 32; ++x)
                    {
                        if (y != 0 && y != 31 && z != 0 && z != 31 && x != 0 && x != 31)
                        {
                            x = 31;
                        }

                        var index = (z << 10) | (y << 5) | x;

                        if (distance[index] != noneValue)
                        {
                            continue;
                        }

                        // The top layer counts as fallen, and so do no-support tiles above the
                        // bottom layer. Every other solid shell cell counts as anchored support.
                        if (z == 31 || z > 0 && tiles[index].Configuration.DestructionLogicNoSupport)
                        {
                            distance[index] = fallenValue;
                        }
                        else
                        {
                            distance[index] = anchorValue;
                        }
                    }
                }
            }

            // last is the head and front the tail of a queue threaded through distance. Each
            // queued cell stores the index of the next one toward front, and the tail stores
            // noneValue.
            var front = noneValue;
            var last = noneValue;

            // Seeds the queue with every interior cell still marked none. When no floating anchor
            // was found, only cells on the layer just inside the shell are seeded, using the same
            // x jump as above.
            for (var z = 30; z >= 1; --z)
            {
                for (var y = 1; y < 31; ++y)
                {
                    for (var x = 1; x < 31; ++x)
                    {
                        if (!anchorsFound && x != 1 && x != 30 && z != 1 && z != 30 && y != 1 && y != 30)
                        {
                            x = 30;
                        }

                        var position = z << 10 | y << 5 | x;
                        if (distance[position] != noneValue)
                        {
                            continue;
                        }

                        if (front == noneValue)
                        {
                            front = position;
                        }

                        distance[position] = last;
                        last = position;
                    }
                }
            }

            if (last != noneValue)
            {
                for (;;)
                {
                    // The head must hold a link, none or fallen. Finding an anchor or unknown cell
                    // here means the queue was threaded wrongly, so the method throws.
                    if (distance[last] < fallenValue)
                    {
                        throw new Exception();
                    }

                    // Neighbour indices: ±1 is X, ±32 is horizontal Z and ±1024 is vertical Y,
                    // which is why ya/yp test ZN/ZP and za/zp test YN/YP. Masking with 32767 keeps
                    // them inside the 32768-cell arrays.
                    var da = last - 1 & 32767;
                    var dp = last + 1 & 32767;
                    var ya = last - 32 & 32767;
                    var yp = last + 32 & 32767;
                    var za = last - 1024 & 32767;
                    var zp = last + 1024 & 32767;

                    // A cell is anchored when a neighbour is anchored and both attach toward each
                    // other, and falling when such a neighbour is fallen. Anchored wins when both
                    // hold.
                    var anchors = distance[da] == anchorValue && attach[last].XN && attach[da].XP || distance[dp] == anchorValue && attach[last].XP && attach[dp].XN || distance[ya] == anchorValue && attach[last].ZN && attach[ya].ZP || distance[yp] == anchorValue && attach[last].ZP && attach[yp].ZN || distance[za] == anchorValue && attach[last].YN && attach[za].YP || distance[zp] == anchorValue && attach[last].YP && attach[zp].YN;
                    var decay = distance[da] == fallenValue && attach[last].XN && attach[da].XP || distance[dp] == fallenValue && attach[last].XP && attach[dp].XN || distance[ya] == fallenValue && attach[last].ZN && attach[ya].ZP || distance[yp] == fallenValue && attach[last].ZP && attach[yp].ZN || distance[za] == fallenValue && attach[last].YN && attach[za].YP || distance[zp] == fallenValue && attach[last].YP && attach[zp].YN;

                    // With neither, the cell is popped back to none. It can be queued again if a
                    // neighbour is resolved later.
                    if (!anchors && !decay)
                    {
                        var dist = distance[last];
                        distance[last] = noneValue;
                        if (last == front)
                        {
                            break;
                        }
                        last = dist;
                    }
                    else
                    {
                        // Anchored support spreads to none neighbours and also upgrades fallen
                        // ones, while falling spreads only to none neighbours. The front checks
                        // stop the tail, whose own value is noneValue, from being appended twice;
                        // cells already queued hold links, so they are never added again.
                        if (anchors)
                        {
                            if (front != da && (distance[da] == noneValue || distance[da] == fallenValue))
                            {
                                distance[front] = da;
                                front = da;
                            }

                            if (front != dp && (distance[dp] == noneValue || distance[dp] == fallenValue))
                            {
                                distance[front] = dp;
                                front = dp;
                            }

                            if (front != ya && (distance[ya] == noneValue || distance[ya] == fallenValue))
                            {
                                distance[front] = ya;
                                front = ya;
                            }

                            if (front != yp && (distance[yp] == noneValue || distance[yp] == fallenValue))
                            {
                                distance[front] = yp;
                                front = yp;
                            }

                            if (front != za && (distance[za] == noneValue || distance[za] == fallenValue))
                            {
                                distance[front] = za;
                                front = za;
                            }

                            if (front != zp && (distance[zp] == noneValue || distance[zp] == fallenValue))
                            {
                                distance[front] = zp;
                                front = zp;
                            }
                        }
                        else
                        {
                            if (front != da && distance[da] == noneValue)
                            {
                                distance[front] = da;
                                front = da;
                            }
                            if (front != dp && distance[dp] == noneValue)
                            {
                                distance[front] = dp;
                                front = dp;
                            }

                            if (front != ya && distance[ya] == noneValue)
                            {
                                distance[front] = ya;
                                front = ya;
                            }
                            if (front != yp && distance[yp] == noneValue)
                            {
                                distance[front] = yp;
                                front = yp;
                            }

                            if (front != za && distance[za] == noneValue)
                            {
                                distance[front] = za;
                                front = za;
                            }
                            if (front != zp && distance[zp] == noneValue)
                            {
                                distance[front] = zp;
                                front = zp;
                            }
                        }
                        // The link is read only after appending, because appending to a head that
                        // is also the tail rewrites its link.
                        var next = distance[last];

                        // Popping stores the final verdict in place of the link.
                        distance[last] = anchors ? anchorValue : fallenValue;

                        if (last == front)
                        {
                            break;
                        }

                        last = next;
                    }
                }
            }

            // Queues interior cells for destruction. Cells still none found no mutually attached
            // support and are queued anywhere; fallen cells are queued only within local
            // horizontal 5..26 and vertical below 27.
            for (var z = 1; z < 31; ++z)
            {
                for (var y = 1; y < 31; ++y)
                {
                    for (var x = 1; x < 31; ++x)
                    {
                        var index = z << 10 | y << 5 | x;
                        var set = false;

                        if (distance[index] == noneValue)
                        {
                            set = true;
                        }
                        else if (distance[index] == fallenValue)
                        {
                            if (x >= 5 &&
                                y >= 5 &&
                                x < 27 &&
                                y < 27 &&
                                z < 27)
                            {
                                set = true;
                            }
                        }

                        if (!set)
                        {
                            continue;
                        }

                        var tile = tiles[index];
                        // Converts back to world coordinates, with the loop's z going into Y.
                        var tilelocation = new Vector3I(x, z, y) + offset;

                        // Compound fillers, floating tiles and floating anchors are never queued;
                        // EnqueueDeferredDestructionQueue would reject fillers anyway.
                        if (tile.Configuration.CompoundFiller || tile.Configuration.Floats || tile.Configuration.FloatingAnchor)
                        {
                            continue;
                        }

                        // Timestep 0 makes these entries due straight away in the next Update.
                        this._deferredDestructionQueue.Enqueue(new DestructionRequest
                        {
                            Timestep = new Timestep(0),
                            Position = tilelocation,
                            Tile = tile
                        });
                                
                    }
                }
            }

            // MaxValue marks where this pass ends, so each existing entry is examined once.
            // Entries inside the scanned inner window are dropped, and those outside it are queued
            // again for a later scan.
            this._postCheckQueue.Enqueue(Vector3I.MaxValue);
            while (this._postCheckQueue.Count > 0)
            {
                var entry = this._postCheckQueue.Dequeue();
                if (entry == Vector3I.MaxValue)
                {
                    break;
                }
                var lp = entry - offset;
                // The window is local 5..26 on every axis. For example, a position 3 tiles below
                // the epicentre has local Y 2 and is kept.
                if (lp.Y < 5 || lp.X < 5 || lp.Z < 5 || lp.X >= 27 || lp.Z >= 27 || lp.Y >= 27)
                {
                    this._postCheckQueue.Enqueue(entry);
                }
            }
        }

        /// <summary>
        /// Merges the stack into a pending drop of the same item and moves the position to the
        /// count-weighted mean: 2 at x=0 plus 1 at x=3 gives 3 at x=1. A merged stack returns early
        /// and skips the luck roll, which applies only to a stack that starts a new entry.
        /// </summary>
        private void DropItem(ItemStack stack, Vector3I position, bool useLuck = false)
        {
            if (stack.IsNull()) return;

            var dropPosition = position.ToTileCenterVector3D();
            for (var i = 0; i < this._drops.Count; i++)
            {
                if (this._drops[i].Item.Same(stack.Item))
                {
                    var v = this._drops[i];
                    v.Position = (v.Position * v.Count + dropPosition * stack.Count) / (v.Count + stack.Count);
                    v.Count += stack.Count;
                    this._drops[i] = v;
                    return;
                }
            }

            if (useLuck)
            {
                // Lucky and unlucky together give only a chance of +1, at half the usual
                // percentage. Otherwise lucky may add one item and unlucky may take one away.
                if (_isLucky && _isUnlucky)
                {
                    if (GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent / 2)
                        stack.Count += 1;
                }
                else
                {
                    if (_isLucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent)
                    {
                        stack.Count += 1;
                    }
                    else if (_isUnlucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent)
                    {
                        stack.Count -= 1;
                    }
                }
                // A single item reduced by bad luck ends at zero, not at a negative count.
                if (stack.Count < 0) stack.Count = 0;

            }

            this._drops.Add(new Drop(stack.Item, stack.Count, dropPosition));
        }

        /// <summary>
        /// Spawns each pending drop once, credited to the user or to this entity, then empties the
        /// list for the next Update.
        /// </summary>
        private void FlushDrops(EntityUniverseFacade facade, bool attemptPickup)
        {
            foreach (var drop in _drops)
            {
                ItemEntityBuilder.SpawnDroppedItem(this._user ?? _entity, facade, new ItemStack(drop.Item, drop.Count), drop.Position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | (attemptPickup ? SpawnDroppedFlags.AttemptPickup : 0));
            }

            this._drops.Clear();
        }

        /// <summary>
        /// Marks the entity done the first time both queues are empty and removes it once
        /// Constants.TileStateCleanupLinger has passed since then. Work queued later does not clear
        /// _done.
        /// </summary>
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (!this._done && this._deferredDestructionQueue.Count == 0 && this._postCheckQueue.Count == 0)
            {
                this._done = true;
                this._linger = timestep;
            }

            if (this._done && (timestep - this._linger) >= Constants.TileStateCleanupLinger)
            {
                universe.RemoveEntity(this._entity.Id);
            }
        }

        /// <summary>
        /// Saves only the completion state; the linger timestep is written only when done.
        /// </summary>
        public override void Store()
        {
            this._blob.SetBool("done", this._done);
            if (this._done) this._blob.SetTimestep("linger", this._linger);
        }

        public override void Restore()
        {
            this._done = this._blob.GetBool("done");
            if (this._done) this._linger = this._blob.GetTimestep("linger");
        }

        /// <summary>
        /// Reads position, velocity, the acting user's id and the hit sound. The luck flags come
        /// from the user's status effects, and only when the user is a player.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade facade)
        {
            this._entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            facade.TryGetEntity(new EntityId(arguments.GetLong("user")), out this._user); 
            if (this._user != null && this._user.PlayerEntityLogic != null)
            {
                _isLucky = this._user.PlayerEntityLogic != null && this._user.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Lucky);
                _isUnlucky = this._user.PlayerEntityLogic != null && this._user.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Unlucky);
            }
            this._entity.Physics.MakePhysicsless();
            this._hitSound = arguments.GetString("hitSound");
        }

        /// <summary>
        /// Update compares the queued tile with the compound core tile it resolves at the position,
        /// so callers must queue core tiles rather than fillers.
        /// </summary>
        public void EnqueueDeferredDestructionQueue(Timestep timestep, Vector3I position, Tile tile)
        {
            if (tile.Configuration.CompoundFiller) throw new Exception();

            this._deferredDestructionQueue.Enqueue(new DestructionRequest()
            {
                Timestep = timestep,
                Position = position,
                Tile = tile
            });
        }

        /// <summary>
        /// This entity is never persisted, so the two persistence methods below throw if called.
        /// </summary>
        public override bool IsPersistent()
        {
            return false;
        }

        public override void StorePersistenceData(Blob data)
        {
            throw new Exception("Destruction entities are not persistable!");
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            throw new Exception("Destruction entities are not persistable!");
        }

        public override bool IsCollidable()
        {
            return false;
        }

        public override void Bind()
        {
        }

        /// <summary>
        /// Hit sound read in Construct. _hitSoundPlayed limits it to a single play in Update.
        /// </summary>
        private string _hitSound;

        private bool _hitSoundPlayed;
    }
}
