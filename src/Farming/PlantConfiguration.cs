/*
 * Loads one plant definition from a resource blob and answers growth, picking, wilting and
 * planting questions about tiles that carry that plant. Each growth stage is identified by a tile
 * alt, so runtime calls read the alt from a tile, look up its PlantGrowthStage, then build a new
 * tile by swapping in the target stage's alt while keeping the rest of the variant. The
 * constructor validates stage links that stay within this plant. Validate runs a second pass
 * against the tile, treasure and particle databases. CheckPlantability and the Make*Tile methods
 * are the entry points used when planting and advancing a placed plant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Tiles;
using Dornenor.Translation;
using Dornenor.Treasures;
using Dornenor.Voxel;

namespace Dornenor.Farming {
    /// <summary>
    /// Holds the parsed, immutable-after-construction settings of one plant, plus its growth stages
    /// keyed both by stage code and by tile alt.
    /// </summary>
    public sealed class PlantConfiguration {
        public Matrix4F RotationMatrix;
        public Drawable InHandDrawable;

        /// <summary>
        /// Bit set of seasons the plant may be planted in, built in the constructor and read
        /// through LivesInSeason.
        /// </summary>
        private readonly Season _growsInSeasons;

        /// <summary>
        /// Stages keyed by their code from the blob; used when following links such as grow,
        /// picked, wilted and withered, which are all stage codes.
        /// </summary>
        internal readonly Dictionary<string, PlantGrowthStage> _stages = new Dictionary<string, PlantGrowthStage>();
        /// <summary>
        /// Same stages keyed by tile alt, so that a placed tile's alt resolves to its stage; the
        /// constructor rejects two stages sharing an alt, which keeps this lookup one-to-one.
        /// </summary>
        private readonly UInt32Map<PlantGrowthStage> _stagesByAlt = new UInt32Map<PlantGrowthStage>();

        public Vector3F UsageOffset;
        public bool RequiresWatering;
        public bool Searchable;
        public bool UseWeedCursorColour;
        public HashSet<string> Categories;

        public Drawable Icon;

        /// <summary>
        /// Translation codes of the seasons the plant lives in, in enum order; its Count selects
        /// the translation key variant used by CheckPlantability and AppendGrowthInfo.
        /// </summary>
        public readonly List<string> GrowsInSeasonCodes = new List<string>();

        /// <summary>
        /// Reads the blob named by source, builds every stage, checks links between stages, then
        /// derives summary values such as growth times and seasons; the blob is deallocated at the
        /// end, so nothing may read it after that.
        /// </summary>
        public PlantConfiguration(string source, bool revalidate) {
            Components = new Components();
            Source = source;

            // The blob is released with Blob.Deallocate as the constructor's final step.
            Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, source);

            Code = blob.GetString("code");
            TileCode = blob.GetString("tile");

            // Duplicate stage codes make Dictionary.Add throw before the alt check runs; any stage
            // with breakRemains marks the whole plant as a tree.
            foreach (KeyValuePair<string, BlobEntry> stageKv in blob.GetBlob("stages").KeyValueIteratable) {
                PlantGrowthStage stage = new PlantGrowthStage(stageKv);
                _stages.Add(stage.Code, stage);
                if (_stagesByAlt.ContainsKey(stage.Alt)) {
                    throw new Exception("Multiple stages for the same plant alt: " + stage.Alt);
                }
                _stagesByAlt.Add(stage.Alt, stage);
                if (!string.IsNullOrEmpty(stage.BreakRemains)) {
                    IsTree = true;
                }
            }

            // The seed stage is the root for planting and for the growth-time walk below, so a
            // plant without one is rejected.
            if (!_stages.TryGetValue("seed", out PlantGrowthStage seed)) {
                throw new Exception("Plants must contain a 'seed' growth stage");
            }

            // A wilt link on the seed is logged and cleared rather than thrown, so loading
            // continues with the seed unable to wilt.
            if (!(string.IsNullOrEmpty(seed.Wilted))) {
                Logger.LogException(new Exception("Seed growth stage cannot wilt"));
                seed.Wilted = null;
                seed.WiltedWindow = Vector2I.Zero;
            }

            // First-pass checks run before the reachability pass because that pass indexes
            // stages[grow] directly and would fail with a bare key error on a missing stage.
            foreach (KeyValuePair<string, PlantGrowthStage> kv in _stages) {
                CheckValidity(kv.Value, false, null);
            }

            // Each stage starts its own walk with a branch length of 0, so every stage gets its
            // own flag and the depth limit applies per starting stage.
            foreach (KeyValuePair<string, PlantGrowthStage> kv in _stages) {
                kv.Value.DetermineCanBeGrownToPickableState(Code, _stages, 0);
            }

            // Missing keys fall back to a growth chance of 1 and a stack limit of 999.
            IsGrowable = true;
            GrowthChance = (float)blob.GetDouble("growthChance", 1);
            StackSizeLimit = (int)blob.GetLong("stackSizeLimit", 999);
            Categories = new HashSet<string>();
            foreach (BlobEntry categoryEntry in blob.GetList("categories")) {
                Categories.Add(categoryEntry.GetString());
            }
            // Every plant is placed in the item category regardless of what the blob lists.
            Categories.Add("item");

            RequiresWatering = blob.GetBool("requiresWatering", true);
            Searchable = blob.GetBool("searchable", true);
            UseWeedCursorColour = blob.GetBool("useWeedCursorColour", false);

            // The same icon resource is fetched for the icon, the collision boxes and the in-hand
            // drawable; the in-hand copy is shifted by inHandOffset.
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("icon"));
            CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, blob.GetString("icon"));
            InHandDrawable = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("icon")).Translate(blob.GetBlob("inHandOffset").GetVector3F()).CompressMatrix();

            Vector3F rotation = blob.GetBlob("inHandRotation").GetVector3F();
            // Rotations are combined as X, then Y, then Z; since matrix multiplication is not
            // commutative, changing this order changes the held orientation.
            this.RotationMatrix = Matrix4F.Multiply(Matrix4F.Multiply(Matrix4F.CreateRotationX(rotation.X), Matrix4F.CreateRotationY(rotation.Y)), Matrix4F.CreateRotationZ(rotation.Z));

            // A component is added for each registered builder whose key appears as a sub-blob;
            // keys that match no builder are ignored.
            foreach (KeyValuePair<string, IComponentBuilder> elem in GameContext.GeneralComponentBuilders) {
                if (blob.TryGetBlob(elem.Key, out Blob componentBlob)) {
                    Components.SetTypeless(elem.Value.Instance(componentBlob));
                }
            }

            // False when the plant has no gatherable component at all.
            GatherableComponent gatherableComponent = Components.GetOrDefault<GatherableComponent>();
            GatherableIsHarvestable = gatherableComponent != null && gatherableComponent.IsHarvestable();

            DescriptionImage = blob.GetString("descriptionImage", "");
            BreakOnSeasonChange = blob.GetBool("breakOnSeasonChange", false);

            CanBeGifted = blob.GetBool("canBeGifted", true);

            GrowsTree = blob.GetBool("growsTree", false);
            TreeStructurePoolCode = blob.GetString("treeStructurePoolCode", "");

            // Walks from seed along the first grow target of each stage, summing the upper bound
            // (Y) of each grow window. For example, seed window (1,2), sprout (2,3), ripe with no
            // grow gives GrowthTime 5 and FullyGrownStage ripe. If ripe is picked into sprout, the
            // second walk from sprout gives RegrowTime 3. Random branches beyond index 0 are not
            // counted.
            PlantGrowthStage current = GetStage("seed");
            string picked = null;
            GrowthTime = 0;
            RegrowTime = 0;
            // If seed has no grow link, the loop body never runs, so FullyGrownStage stays unset
            // and picked stays null.
            while (current.Grow != null) {
                GrowthTime += current.GrowWindow.Y;
                current = GetStage(current.Grow[0]);
                FullyGrownStage = current;
                picked = current.Picked;
            }
            // Regrow time is measured from the stage the fully grown stage turns into when picked.
            if (!picked.IsNullOrEmpty()) {
                current = GetStage(picked);
                while (current.Grow != null) {
                    RegrowTime += current.GrowWindow.Y;
                    current = GetStage(current.Grow[0]);
                }
            }

            // With no seasons key the plant lives all year; otherwise the listed seasons are ORed
            // together.
            if (!blob.Contains("seasons")) {
                _growsInSeasons = Season.Spring | Season.Summer | Season.Autumn | Season.Winter;
            } else {
                foreach (BlobEntry seasonEntry in blob.FetchList("seasons")) {
                    Season szn = SeasonHelper.FromString(seasonEntry.GetString());
                    _growsInSeasons |= szn;
                }
            }

            // Season.None is skipped so that only real seasons add a translation code.
            foreach (Season season in Enum.GetValues(typeof(Season))) {
                if (season == Season.None) {
                    // Do nothing
                } else
                if (SeasonHelper.HasFlag(_growsInSeasons, season))
                    GrowsInSeasonCodes.Add(SeasonHelper.GetCode(season));
            }

            // Built last so the item configuration sees every property assigned above.
            ItemConfiguration = new ItemConfiguration(this);

            Blob.Deallocate(ref blob);
        }

        public string Code {
            get;
            private set;
        }

        public string TileCode {
            get;
            private set;
        }

        public string Source {
            get;
            private set;
        }

        public bool IsGrowable {
            get;
            private set;
        }

        public bool GatherableIsHarvestable {
            get;
            private set;
        }

        public float GrowthChance {
            get;
            private set;
        }

        public int StackSizeLimit {
            get;
            private set;
        }

        public CollisionBoxF[] CollisionBoxes {
            get;
            private set;
        }

        public Components Components {
            get;
            private set;
        }

        public string DescriptionImage {
            get;
            private set;
        }

        public bool BreakOnSeasonChange {
            get;
            private set;
        }

        /// <summary>
        /// Sum of grow-window maxima along the seed's first-branch chain; 0 when the seed never
        /// grows.
        /// </summary>
        public int GrowthTime {
            get;
            private set;
        }

        /// <summary>
        /// Last stage reached by the first-branch walk from seed.
        /// </summary>
        public PlantGrowthStage FullyGrownStage {
            get;
            private set;
        }

        /// <summary>
        /// Sum of grow-window maxima from the picked stage of FullyGrownStage; 0 when that stage is
        /// not picked into another stage.
        /// </summary>
        public int RegrowTime {
            get;
            private set;
        }

        /// <summary>
        /// True when any stage has breakRemains.
        /// </summary>
        public bool IsTree {
            get;
            private set;
        }

        public ItemConfiguration ItemConfiguration {
            get;
            private set;
        }

        public bool GrowsTree {
            get;
            private set;
        }

        public string TreeStructurePoolCode {
            get;
            private set;
        }

        public bool CanBeGifted {
            get;
            private set;
        }

        /// <summary>
        /// Components are nulled after disposal so a repeated call skips them; each stage disposes
        /// its own components.
        /// </summary>
        public void Dispose() {
            if (Components != null) {
                Components.Dispose();
                Components = null;
            }

            foreach (KeyValuePair<string, PlantGrowthStage> kv in _stages) {
                kv.Value.Dispose();
            }
        }

        /// <summary>
        /// Convenience overload that discards the reason and notification parameters.
        /// </summary>
        public bool CheckPlantability(Entity entity, Vector3I cursor, Tile tile, EntityUniverseFacade facade) {
            return CheckPlantability(entity, cursor, tile, facade, out string _, out NotificationParams _);
        }

        /// <summary>
        /// Checks, in order: the tile at cursor and the one above are readable; the cursor tile is
        /// tilled unless the plant grows a tree; there is room above; the tile can be placed one
        /// block up; the current season suits the plant. The first failure returns false with
        /// reason set to a translation key.
        /// </summary>
        public bool CheckPlantability(Entity entity, Vector3I cursor, Tile tile, EntityUniverseFacade facade, out string reason, out NotificationParams parameters) {
            reason = "";
            parameters = NotificationParams.EmptyParams;

            // cursor is the ground block; the plant itself goes at cursor + Up.
            if (!facade.ReadTile(cursor, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out Tile belowTile)) {
                reason = "dornenor.notifications.planting.cantPlantHere";
                return false;
            }
            if (!facade.ReadTile(cursor + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out Tile aboveTile)) {
                reason = "dornenor.notifications.planting.cantPlantHere";
                return false;
            }
            // Plants with growsTree skip the tilled check on the ground block.
            if (!GameContext.FarmingDatabase.IsTilledMaterial(belowTile.Configuration) && !GrowsTree) {
                reason = "dornenor.notifications.needTilledTile";
                return false;
            }

            Season season;

            // For compound tiles every bottom occupied space must be readable and tilled; the
            // single-block check of the tile above is not applied in this branch.
            if (tile.Configuration.CompoundComponent) {
                Lyst<Vector3I> occupied = Allocator.Vector3ILystAllocator.Allocate();
                tile.Configuration.BottomOccupiedSpaces(tile, cursor, occupied);
                bool canPlant = true;
                foreach (Vector3I spot in occupied) {
                    if (!facade.ReadTile(spot, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out Tile cTile)) {
                        reason = "dornenor.notifications.planting.cantPlantHere";
                        canPlant = false;
                        break;
                    }

                    if (!GameContext.FarmingDatabase.IsTilledMaterial(cTile.Configuration)) {
                        reason = "dornenor.notifications.planting.notEnoughSpaceToPlant";
                        canPlant = false;
                        break;
                    }
                }

                // The list is cleared and released even after an early break, so the pooled list
                // always goes back to the allocator.
                occupied.Clear();
                Allocator.Vector3ILystAllocator.Release(ref occupied);

                if (!canPlant) {
                    return false;
                }
            } else {
                if (!GameContext.FarmingDatabase.IsValidMaterialAboveTillable(aboveTile)) {
                    reason = "dornenor.notifications.planting.notEnoughSpaceToPlant";
                    return false;
                }
            }

            // Final placement check at the block above the cursor, where the plant tile will live.
            if (!facade.CanPlaceTile(entity, cursor + Vector3I.Up, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                reason = "dornenor.notifications.planting.notEnoughSpaceToPlant";
                return false;
            }

            // The cycle reports the season as an int, which is converted to the Season flag before
            // testing it against the plant's seasons.
            season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());

            // The key suffix is the number of valid seasons, for example a plant of spring and
            // summer gives WrongSeason.2 with two translated season names; the single-season case
            // builds its parameters from one translation instead.
            if (!this.LivesInSeason(season)) {
                if (GrowsInSeasonCodes.Count == 1) {
                    reason = "dornenor.notifications.season.WrongSeason.1";
                    parameters = NotificationParams.CreateFromTranslation(GrowsInSeasonCodes[0]);
                } else {
                    reason = "dornenor.notifications.season.WrongSeason." + GrowsInSeasonCodes.Count;
                    parameters = new NotificationParams(GrowsInSeasonCodes.Count);
                    for (int i = 0; i < GrowsInSeasonCodes.Count; i++) {
                        parameters.SetTranslation(i, GrowsInSeasonCodes[i]);
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends one sentence to description giving growth time, optional regrow time and valid
        /// seasons, using a translation key suffixed with the season count.
        /// </summary>
        public string AppendGrowthInfo(LanguageDatabase lang, string description) {
            NotificationParams timeparams;

            // Codes containing "dornenor.tree." always use the wording without regrow time, even
            // when RegrowTime is positive.
            if (RegrowTime <= 0 || Code.Contains("dornenor.tree.")) {
                // Parameter slot 0 is the growth time and slots 1..n are the season names, for
                // example GrowthTime 5 with seasons spring and summer gives three slots and key
                // GrowTimeValidSeasons.2.
                timeparams = new NotificationParams(GrowsInSeasonCodes.Count + 1);
                if (GrowthTime <= 0) {
                    timeparams.SetString(0, lang.GetTranslationString("dornenor.description.GrowTimeImmediate"));
                } else {
                    NotificationParams daysparam = new NotificationParams(1);
                    daysparam.SetInt(0, GrowthTime);
                    timeparams.SetString(0, daysparam.Format(lang.GetTranslationString("dornenor.description.GrowTimeDays")));
                }
                for (int i = 0; i < GrowsInSeasonCodes.Count; i++) {
                    timeparams.SetString(i + 1, lang.GetTranslationString(GrowsInSeasonCodes[i]));
                }
                description += " " + timeparams.Format(lang.GetTranslationString("dornenor.description.GrowTimeValidSeasons." + GrowsInSeasonCodes.Count));
            } else {
                // Slot 0 is growth time, slot 1 regrow time and slots 2..n+1 the seasons;
                // GrowthTime 5, RegrowTime 3 and two seasons give four slots and key
                // GrowTimeRegrowValidSeasons.2.
                timeparams = new NotificationParams(GrowsInSeasonCodes.Count + 2);
                if (GrowthTime <= 0) {
                    timeparams.SetString(0, lang.GetTranslationString("dornenor.description.GrowTimeImmediate"));
                } else {
                    NotificationParams daysparam = new NotificationParams(1);
                    daysparam.SetInt(0, GrowthTime);
                    timeparams.SetString(0, daysparam.Format(lang.GetTranslationString("dornenor.description.GrowTimeDays")));
                }
                if (RegrowTime <= 0) {
                    timeparams.SetString(1, lang.GetTranslationString("dornenor.description.GrowTimeImmediate"));
                } else {
                    NotificationParams daysparam = new NotificationParams(1);
                    daysparam.SetInt(0, RegrowTime);
                    timeparams.SetString(1, daysparam.Format(lang.GetTranslationString("dornenor.description.GrowTimeDays")));
                }
                for (int i = 0; i < GrowsInSeasonCodes.Count; i++) {
                    timeparams.SetString(i + 2, lang.GetTranslationString(GrowsInSeasonCodes[i]));
                }
                description += " " + timeparams.Format(lang.GetTranslationString("dornenor.description.GrowTimeRegrowValidSeasons." + GrowsInSeasonCodes.Count));
            }

            return description;
        }

        /// <summary>
        /// Second validation pass, run after the tile, treasure and particle databases can answer;
        /// failure to fetch the tile is rethrown with the plant and tile codes attached.
        /// </summary>
        public void Validate() {
            TileConfiguration tile;
            try {
                tile = GameContext.TileDatabase.GetTileConfiguration(TileCode);
            } catch (Exception e) {
                throw new Exception("The plant " + Code + " failed to get the tile " + TileCode + ": ", e);
            }

            foreach (KeyValuePair<string, PlantGrowthStage> kv in _stages) {
                CheckValidity(kv.Value, true, tile);
            }
        }

        /// <summary>
        /// Throws when a stage links to a stage code missing from this plant. With secondPass
        /// false, tile may be null because it is used only after the early return. With secondPass
        /// true, it also checks the treasure pool, the particle effect, and that the stage alt is
        /// below the tile's alt count.
        /// </summary>
        public void CheckValidity(PlantGrowthStage stage, bool secondPass, TileConfiguration tile) {
            if (!string.IsNullOrEmpty(stage.BreakRemains) && !_stages.ContainsKey(stage.BreakRemains)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which when broken tries to go to a non-existent stage. (BreakRemains)");
            }

            if (!string.IsNullOrEmpty(stage.Wilted) && !_stages.ContainsKey(stage.Wilted)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which when wilted tries to go to a non-existent stage.");
            }

            if (!string.IsNullOrEmpty(stage.Withered)  && !_stages.ContainsKey(stage.Withered)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which when withered tries to go to a non-existent stage.");
            }

            if (!string.IsNullOrEmpty(stage.Picked) && !_stages.ContainsKey(stage.Picked)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which when picked tries to go to a non-existent stage.");
            }

            // Every random-grow option is checked, not only the first.
            if (stage.Grow != null) {
                foreach (string next in stage.Grow) {
                    if (!_stages.ContainsKey(next)) {
                        throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which tries to grow to the non-existent stage " + next);
                    }
                }
            }

            // The result is discarded; the lookup is made only for its effect on an unknown sound
            // group.
            if (!string.IsNullOrEmpty(stage.StepSoundGroup)) {
                GameContext.SoundDatabase.GetSoundDefinition(stage.StepSoundGroup);
            }

            if (!secondPass) {
                return;
            }

            TreasureDatabase.TreasurePool pool;
            ParticleDefinition particle;

            if (!string.IsNullOrEmpty(stage.PickedTreasure) && !GameContext.TreasureDatabase.TryGetPool(stage.PickedTreasure, out pool)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which has a picked treasure pool " + stage.PickedTreasure + " that does not exist.");
            }

            if (!string.IsNullOrEmpty(stage.Particles) && !GameContext.ParticleDatabase.TryGetParticle(stage.Particles, out particle)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which has a picked particle effect " + stage.Particles + " that does not exist.");
            }

            // Alts are zero-based, so a tile with 4 alts accepts stage alts 0 to 3.
            if (!(stage.Alt < tile.AltsCount)) {
                throw new Exception("The plant " + Code + " has a stage named " + stage.Code + " which uses an alt (" + stage.Alt + ") that is larger than the number of alts the tile has.(" + tile.AltsCount + ")");
            }
        }

        /// <summary>
        /// Builds a new seed tile: three random floats from the passed generator choose the
        /// variant, the seed stage's alt is ORed in, then the rotation is set.
        /// </summary>
        public Tile MakePlantedSeed(DeterministicRandom random) {
            TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(TileCode);
            uint variant = tile.BuildVariant(random.NextFloat(0f, 1f), random.NextFloat(0f, 1f), random.NextFloat(0f, 1f), 0) | tile.BuildAltVariant(this.GetStage("seed").Alt);
            // A randomly rotated seed draws one of four rotations from GameContext.RandomSource,
            // not from the passed generator; otherwise rotation 0 is used.
            if (this.GetStage("seed").RandomRotation) {
                variant = tile.UpdateVariantWithNewRotation(variant, (uint)GameContext.RandomSource.Next(4));
            } else {
                variant = tile.UpdateVariantWithNewRotation(variant, 0);
            }
            return tile.MakeTile(variant);
        }

        /// <summary>
        /// Looks a stage up by code and throws with the plant code when absent.
        /// </summary>
        private PlantGrowthStage GetStage(string stage) {
            if (this._stages.TryGetValue(stage, out PlantGrowthStage plantStage))
                return plantStage;

            throw new Exception("Unknown stage: " + stage + " for plant: " + this.Code);
        }

        /// <summary>
        /// Rebuilds a plant tile from a stored variant without changing it.
        /// </summary>
        public Tile RemakePlantedSeed(uint variant) {
            TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(this.TileCode);
            return tile.MakeTile(variant);
        }

        /// <summary>
        /// True with the stage's wither window when the tile's stage has a wither target;
        /// MakeWitheredTile depends on this being true.
        /// </summary>
        public bool CanWither(Tile tile, out Vector2I window) {
            uint alt = tile.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (stage.Withered != null) {
                    window = stage.WitheredWindow;
                    return true;
                }
            }

            window = Vector2I.Zero;
            return false;
        }

        public bool CanWilt(Tile tile, out Vector2I window) {
            uint alt = tile.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (stage.Wilted != null) {
                    window = stage.WiltedWindow;
                    return true;
                }
            }

            window = Vector2I.Zero;
            return false;
        }

        public bool CanGrow(Tile tile) {
            uint alt = tile.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (stage.Grow != null) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the one-argument overload, this also requires the current season to be in the
        /// stage's own growsDuring set, not the plant-level seasons.
        /// </summary>
        public bool CanGrow(Tile tile, Season currentSeason, out Vector2I window) {
            uint alt = tile.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (stage.Grow != null && this.GrowsInSeason(stage, currentSeason)) {
                    window = stage.GrowWindow;
                    return true;
                }
            }

            window = Vector2I.Zero;
            return false;
        }

        /// <summary>
        /// Uses the alt as a position among the stage count. For a non-tree with 4 stages, alt 2
        /// gives 2 / 4 = 0.5. For a tree with 5 stages, alt 1 gives 1 - (2 / 4) = 0.5. alt is held
        /// as a float, so the division is not integer division.
        /// </summary>
        public float GetGrowthPercentage(Tile tile, PlantConfiguration plant) {
            float alt = tile.Alt();
            int altsCount = this._stagesByAlt.Count;
            float percent;

            // Max(1, ...) keeps the tree divisor at least 1 when there are one or two stages.
            if (plant.IsTree)
                percent = 1 - (((alt + 1) / Math.Max(1, altsCount - 1)));
            else
                percent = alt / altsCount;

            return percent;
        }

        /// <summary>
        /// Unknown alts are not seeds; a known stage counts as a seed when its code is seed or its
        /// alt is 0.
        /// </summary>
        public bool IsSeedTile(Tile tile) {
            uint alt = tile.Alt();
            if (!this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage plantStage)) {
                return false;
            }

            return plantStage.Code == "seed" || alt == 0;
        }
        
        /// <summary>
        /// A stage counts as withered when any stage names it as its wither target; the scan covers
        /// every stage on each call.
        /// </summary>
        public bool IsWitheredTile(Tile tile) {
            if (!_stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage plantStage)) return false;

            foreach (KeyValuePair<string, PlantGrowthStage> search in _stages) if (search.Value.Withered == plantStage.Code) return true;
            return false;
        }

        /// <summary>
        /// Same scan as IsWitheredTile, but for wilt targets.
        /// </summary>
        public bool IsWiltedTile(Tile tile) {
            if (!_stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage plantStage)) return false;

            foreach (KeyValuePair<string, PlantGrowthStage> search in _stages) if (search.Value.Wilted == plantStage.Code) return true;
            return false;
        }

        /// <summary>
        /// Swaps the tile's alt for the wither target's alt, keeping the rest of the variant; a
        /// stage with no wither target makes GetStage throw, so callers check CanWither first.
        /// </summary>
        public Tile MakeWitheredTile(Tile original) {
            uint alt = original.Alt();
            if (_stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(TileCode);
                uint variant = original.Variant();
                if (stage.RandomRotation)
                    variant = tile.UpdateVariantWithNewRotation(original.Variant(), (uint)GameContext.RandomSource.Next(4));
                // When RandomRotation is set, the rotation is rerolled before the alt is replaced.
                return tile.MakeTile(tile.UpdateVariantWithNewAlt(variant, this.GetStage(stage.Withered).Alt));
            } else {
                // A tile whose alt matches no stage is reset to alt 0.
                return original.CloneWithNewAlt(0);
            }
        }

        public Tile MakeWiltedTile(Tile original) {
            uint alt = original.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(this.TileCode);
                uint variant = original.Variant();
                if (stage.RandomRotation) {
                    variant = tile.UpdateVariantWithNewRotation(original.Variant(), (uint)GameContext.RandomSource.Next(4));
                }
                return tile.MakeTile(tile.UpdateVariantWithNewAlt(variant, this.GetStage(stage.Wilted).Alt));
            } else {
                return original.CloneWithNewAlt(0);
            }
        }

        /// <summary>
        /// Picks one grow target uniformly from the stage's list using the passed generator, then
        /// swaps in its alt; rotation, when randomised, still comes from GameContext.RandomSource.
        /// </summary>
        public Tile MakeGrowTile(Tile original, DeterministicRandom random) {
            uint alt = original.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(this.TileCode);
                if (stage.Grow != null) {
                    // Next(0, Count) with a single target always picks index 0.
                    int growIndex = random.Next(0, stage.Grow.Count);
                    uint variant = original.Variant();
                    if (stage.RandomRotation)
                        variant = tile.UpdateVariantWithNewRotation(original.Variant(), (uint)GameContext.RandomSource.Next(4));
                    return tile.MakeTile(tile.UpdateVariantWithNewAlt(variant, this.GetStage(stage.Grow[growIndex]).Alt));
                }
            }

            return original.CloneWithNewAlt(0);
        }

        /// <summary>
        /// A stage that picks entirely is replaced by a sky tile with the same variant; otherwise
        /// the alt becomes the picked stage's alt, which requires Picked to be set.
        /// </summary>
        public Tile MakePickedTile(Tile original) {
            uint alt = original.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (stage.PickEntirely) {
                    TileConfiguration skyTile = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode);
                    return skyTile.MakeTile(original.Variant());
                } else {
                    TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(this.TileCode);
                    uint variant = original.Variant();
                    if (stage.RandomRotation) {
                        variant = tile.UpdateVariantWithNewRotation(original.Variant(), (uint)GameContext.RandomSource.Next(4));
                    }
                    return tile.MakeTile(tile.UpdateVariantWithNewAlt(variant, this.GetStage(stage.Picked).Alt));
                }
            } else {
                return original.CloneWithNewAlt(0);
            }
        }

        /// <summary>
        /// Turns a broken tile into its remains stage when breakRemains is set; any other case,
        /// including an unknown alt, yields a sky tile.
        /// </summary>
        public Tile MakeRemainsTile(Tile original) {
            uint alt = original.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                if (!string.IsNullOrEmpty(stage.BreakRemains)) {
                    TileConfiguration tile = GameContext.TileDatabase.GetTileConfiguration(this.TileCode);
                    uint variant = original.Variant();
                    if (stage.RandomRotation)
                        variant = tile.UpdateVariantWithNewRotation(original.Variant(), (uint)GameContext.RandomSource.Next(4));
                    return tile.MakeTile(tile.UpdateVariantWithNewAlt(variant, this.GetStage(stage.BreakRemains).Alt));
                }
            }

            TileConfiguration skyTile = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode);
            return skyTile.MakeTile(original.Variant());
        }

        /// <summary>
        /// Delegates to the tile's stage; an unknown alt does nothing.
        /// </summary>
        public void EntityInteract(Tile tile, Entity entity, EntityUniverseFacade facade) {
            uint alt = tile.Alt();
            if (this._stagesByAlt.TryGetValue(alt, out PlantGrowthStage stage)) {
                stage.EntityInteract(entity, facade);
            }
        }

        public string GrowthStepSoundGroup(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.StepSoundGroup : "";
        }

        public bool GrowsOnWatering(Tile tile) {
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                return stage.GrowsOnWatering;
            }

            return false;
        }

        public bool CanBePicked(Tile tile) {
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                return stage.Picked != null || stage.PickEntirely;
            }

            return false;
        }

        public bool DropsSeed(Tile tile) {
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                return stage.DropsSeed;
            }

            return false;
        }

        /// <summary>
        /// Rejects tiles of another tile code before reading the alt, since alts are only
        /// meaningful within this plant's tile.
        /// </summary>
        public bool IsQuestPlantStage(Tile tile) {
            if (tile.Configuration.Code != this.TileCode) return false;
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage ps)) {
                return ps.RegisterAsQuestPlant;
            }
            
            return false;
        }

        public bool CanBeGrownToPickableState(Tile tile) {
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                return stage.CanBeGrownToPickableState;
            }

            return false;
        }

        /// <summary>
        /// Unlike the neighbouring lookups, an unknown alt throws instead of returning a default.
        /// </summary>
        public string PickedTreasure(Tile tile) {
            if (this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                return stage.PickedTreasure;
            }
            throw new Exception();
        }

        public string PickParticles(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.Particles : "";
        }

        public Vector3D PickOffset(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.Offset : Vector3D.Zero;
        }

        public Vector3D PickDropOffset(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.DropOffset : Vector3D.Zero;
        }

        public Vector3D PickDropJitterOffset(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.DropJitterOffset : Vector3D.Zero;
        }

        /// <summary>
        /// Unknown alts fall back to the generic interact verb, while known stages default to the
        /// harvest verb when none is set.
        /// </summary>
        public string AltInteractVerb(Tile tile) {
            return this._stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage) ? stage.InteractVerb : Constants.ControlHintVerbInteract;
        }

        public bool LivesInSeason(Season season) {
            return SeasonHelper.HasFlag(this._growsInSeasons, season);
        }

        /// <summary>
        /// One growth stage parsed from a single entry of the stages blob; the key becomes the
        /// stage code and alt picks the tile alt used to show it.
        /// </summary>
        public sealed class PlantGrowthStage {
            public Vector2I GrowWindow {
                get;
                private set;
            }

            public Vector2I WitheredWindow {
                get;
                private set;
            }

            /// <summary>
            /// Settable within the assembly so the constructor can clear an invalid seed wilt.
            /// </summary>
            public Vector2I WiltedWindow { get; internal set; }
            public string Code {
                get;
                private set;
            }

            public uint Alt {
                get;
                private set;
            }

            public List<string> Grow {
                get;
                private set;
            }

            public string Withered {
                get;
                private set;
            }

            public string Wilted {
                get; internal set;
            }

            public string Picked {
                get;
                private set;
            }

            public bool PickEntirely {
                get;
                private set;
            }

            public string InteractionEntityAction {
                get;
                private set;
            }

            public string InteractVerb {
                get;
                private set;
            }

            public string StepSoundGroup {
                get;
                private set;
            }

            public bool GrowsOnWatering {
                get;
                private set;
            }

            public string PickedTreasure {
                get;
                private set;
            }

            public string Particles {
                get;
                private set;
            }

            public Vector3D Offset {
                get;
                private set;
            }

            public string BreakRemains {
                get;
                private set;
            }

            public Vector3D DropOffset {
                get;
                private set;
            }

            public Vector3D DropJitterOffset {
                get;
                private set;
            }

            public bool RandomRotation {
                get;
                private set;
            }

            public Season GrowsInSeasons {
                get;
                private set;
            }

            public bool CanBeGrownToPickableState {
                get;
                private set;
            }

            public bool DropsSeed {
                get;
                private set;
            }
            
            public bool RegisterAsQuestPlant {
                get;
                private set;
            }

            /// <summary>
            /// Stage-level components built from the same builder registry as the plant's; nulled
            /// on dispose.
            /// </summary>
            public Components Components = new Components();

            /// <summary>
            /// grow takes precedence over growRandom; either one produces a Grow list, and a stage
            /// with neither has a null Grow, which the rest of the class treats as not growing.
            /// </summary>
            public PlantGrowthStage(KeyValuePair<string, BlobEntry> stage) {
                Blob temp = stage.Value.Blob();
                this.Alt = (uint)temp.GetLong("alt");
                this.Code = stage.Key;
                if (temp.Contains("grow")) {
                    this.Grow = new List<string>();
                    string grow = temp.GetString("grow", null);
                    this.Grow.Add(grow);
                    if (grow != null)
                        this.GrowWindow = temp.GetBlob("growWindow").GetVector2I();
                } else if (temp.Contains("growRandom")) {
                    this.Grow = new List<string>();
                    List<BlobEntry> grow = temp.GetList("growRandom");
                    foreach (BlobEntry element in grow) {
                        this.Grow.Add(element.GetString());
                    }
                    this.GrowWindow = temp.GetBlob("growWindow").GetVector2I();
                    // The count check follows the reads, so an empty growRandom still throws after
                    // reading growWindow.
                    if (this.Grow.Count == 0) {
                        throw new Exception("'growRandom' must be non empty");
                    }
                }

                // Windows for withered and wilted are read only when the matching target is
                // present; otherwise they stay zero.
                this.Withered = temp.GetString("withered", null);
                if (this.Withered != null)
                    this.WitheredWindow = temp.GetBlob("witheredWindow").GetVector2I();

                this.Wilted = temp.GetString("wilted", null);
                if (this.Wilted != null)
                    this.WiltedWindow = temp.GetBlob("wiltedWindow").GetVector2I();

                this.InteractionEntityAction = temp.GetString("interactionEntityAction", "");
                this.InteractVerb = temp.GetString("interactVerb", Constants.ControlHintVerbHarvest);
                this.StepSoundGroup = temp.GetString("stepSoundGroup", "");
                this.GrowsOnWatering = temp.GetBool("growsOnWatering", false);

                this.Picked = temp.GetString("picked", null);
                this.PickEntirely = temp.GetBool("pickEntirely", false);
                this.PickedTreasure = temp.GetString("pickedTreasure", null);
                this.Particles = temp.GetString("particles", "");
                this.Offset = temp.Contains("offset") ? temp.GetBlob("offset").GetVector3D() : Vector3D.Zero;

                this.BreakRemains = temp.GetString("breakRemains", null);
                // Drop offset defaults to (0.5, 0, 0.5), the horizontal middle of the block, while
                // the other offsets default to zero.
                this.DropOffset = temp.Contains("dropOffset") ? temp.GetBlob("dropOffset").GetVector3D() : new Vector3D(0.5, 0, 0.5);
                this.DropJitterOffset = temp.Contains("dropJitterOffset") ? temp.GetBlob("dropJitterOffset").GetVector3D() : Vector3D.Zero;
                this.RandomRotation = temp.GetBool("randomRotation", false);
                this.DropsSeed = temp.GetBool("dropsSeed", false);
                this.RegisterAsQuestPlant = temp.GetBool("registerAsQuestPlant", false);

                foreach (KeyValuePair<string, IComponentBuilder> elem in GameContext.GeneralComponentBuilders) {
                    if (temp.TryGetBlob(elem.Key, out Blob componentBlob)) {
                        this.Components.SetTypeless(elem.Value.Instance(componentBlob));
                    }
                }

                // Without growsDuring the stage may grow in any season; CanGrow with a season
                // reads this set.
                if (!temp.Contains("growsDuring")) {
                    this.GrowsInSeasons = Season.Spring | Season.Summer | Season.Autumn | Season.Winter;
                } else {
                    foreach (BlobEntry seasonEntry in temp.FetchList("growsDuring")) {
                        Season szn = SeasonHelper.FromString(seasonEntry.GetString());
                        this.GrowsInSeasons |= szn;
                    }
                }
            }

            /// <summary>
            /// Marks the stage as able to reach a pickable state if it is pickable itself or any
            /// grow target can reach one, recursing depth first. For seed to sprout to ripe, where
            /// ripe is picked, all three end up true. A loop of stages with no pickable stage
            /// recurses until branchLength exceeds the constant and throws.
            /// </summary>
            public void DetermineCanBeGrownToPickableState(string plantCode, Dictionary<string, PlantGrowthStage> stages, int branchLength) {
                branchLength++;
                if (branchLength > Constants.MaxGrowthStageBranchLength) {
                    throw new Exception("Plant growth stage branch (involving " + Code + ") is too large. Must be less than or equal to " + Constants.MaxGrowthStageBranchLength + " stages long.");
                }

                // Once true, the loop below stops, so later branches are not visited.
                this.CanBeGrownToPickableState = this.PickEntirely || this.Picked != null;
                if (this.Grow != null) {
                    foreach (string grow in Grow) {
                        if (this.CanBeGrownToPickableState) {
                            break;
                        }

                        // Direct indexing relies on the first validity pass having confirmed that
                        // every grow target exists.
                        PlantGrowthStage nextStage = stages[grow];
                        nextStage.DetermineCanBeGrownToPickableState(plantCode, stages, branchLength);
                        this.CanBeGrownToPickableState = nextStage.CanBeGrownToPickableState;
                    }
                }
            }

            /// <summary>
            /// Queues the stage's own entity action, or the plant-stage check action when none is
            /// configured.
            /// </summary>
            public void EntityInteract(Entity entity, EntityUniverseFacade facade) {
                entity.Logic.ActionFacade.NextAction(!this.InteractionEntityAction.IsNullOrEmpty() ? this.InteractionEntityAction : CheckPlantGrowthStageAction.KindCode());
            }

            /// <summary>
            /// Nulls Components so a second call does nothing.
            /// </summary>
            public void Dispose() {
                if (this.Components != null) {
                    this.Components.Dispose();
                    this.Components = null;
                }
            }
        }

        public string GetTranslatedName(LanguageDatabase lang) {
            return lang.GetTranslationString(Code + ".name");
        }

        /// <summary>
        /// Takes the description from the translation key Code + .description and appends the
        /// growth sentence from AppendGrowthInfo.
        /// </summary>
        public string GetTranslatedDescription(LanguageDatabase lang) {
            return AppendGrowthInfo(lang, lang.GetTranslationString(Code + ".description"));
        }

        /// <summary>
        /// An unknown alt falls back to the stage registered under alt 0, logging only when a
        /// debugger is attached.
        /// </summary>
        public PlantGrowthStage GetGrowthStage(Tile tile) {
            if (!_stagesByAlt.TryGetValue(tile.Alt(), out PlantGrowthStage stage)) {
                if (Debugger.IsAttached) Logger.WriteLine("Unknown growth stage for plant:" + Code + ":" + tile.Alt());
                return _stagesByAlt[0];
            }

            return stage;
        }

        /// <summary>
        /// Reads the stage's own growsDuring set, not the plant-level seasons.
        /// </summary>
        public bool GrowsInSeason(PlantGrowthStage plantGrowthStage, Season season) {
            return SeasonHelper.HasFlag(plantGrowthStage.GrowsInSeasons, season);
        }
    }
}
