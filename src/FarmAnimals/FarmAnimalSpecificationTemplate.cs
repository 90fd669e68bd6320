/*
 * Loads a farm animal's fixed definition from a config blob, works out which items it eats, checks
 * that every asset it names exists, and rolls individual animals from it. The constructor reads
 * every setting. It then builds EatsItems from the "eatsFromHand" list plus each feeder-helper
 * item that can replace an empty feeder tile of this animal's FeedKind, so the tile and item
 * databases must already be loaded. Validate looks up each animation, particle, emote, sound,
 * item, crate tile, model and body type the template names, and throws on the first one that is
 * missing. Instance draws a name, design and models from a DeterministicRandom; AddModel extends
 * the model lists later, and Dispose releases the item blobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Expressions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;
using static Dornenor.TileStates.FeederComponentBuilder;
using static Dornenor.TileStates.FeederHelperComponentBuilder;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.FarmAnimals {
    public class FarmAnimalSpecificationTemplate {

        public float TurnSmoothingFactor;
        public float StandingResistance;
        public float AirResistance;

        public string EatParticles = string.Empty;
        public string ParamAnimation;

        /// <summary>
        /// Set only in the constructor. Instance uses it as a ± range on AnimationJitterFactor: a
        /// value of 0.1 scales the jitter by NextFloat(0.9, 1.1).
        /// </summary>
        protected readonly float VelocityRandomizationFactor;

        /// <summary>
        /// file becomes Resource and is also passed to MoodDefinition along with the whole config.
        /// </summary>
        public FarmAnimalSpecificationTemplate(string file, Blob config) {
            Resource = file;
            Code = config.GetString("code");

            Names = config.GetStringList("names").ToArray();
            SpawnBehaviours = config.GetStringList("spawnBehaviours").ToArray();
            IdleBehaviours = config.GetStringList("idleBehaviours").ToArray();
            MilkingBehaviours = config.GetStringList("milkingBehaviours").ToArray();
            ShearingBehaviours = config.GetStringList("shearingBehaviours").ToArray();
            PlayBehaviours = config.GetStringList("playBehaviours").ToArray();
            UnhappyBehaviourKind = config.GetStringList("unhappyBehaviours").ToArray();
            DespawnBehaviourKind = config.GetStringList("despawnBehaviourKind").ToArray();

            ParamAnimation = config.GetString("paramAnimator", "");
            EatParticles = config.GetString("eatPartcles", "");

            // Each design entry is restored into its own CharacterDesign. Instance clones the
            // design it picks, so the stored designs are never edited per animal.
            Designs = config.GetList("designs").Select(x => {
                var design = new CharacterDesign();
                design.Restore(x.Blob());
                return design;
            }).ToArray();

            HappyEmotes = config.GetBlob("happy").GetStringList("emotes").ToArray();
            HappySounds = config.GetBlob("happy").GetStringList("sounds").ToArray();

            UnhappyEmotes = config.GetBlob("unhappy").GetStringList("emotes").ToArray();
            UnhappySounds = config.GetBlob("unhappy").GetStringList("sounds").ToArray();

            EatingEmotes = config.GetBlob("eating").GetStringList("emotes").ToArray();
            CatatonicEmotes = config.GetBlob("catatonic").GetStringList("emotes").ToArray();

            // Clones make these blobs owned by the template; Dispose deallocates them together
            // with EatsItems.
            PoopItems = config.GetList("poops").Select(x => x.Blob().Clone()).ToArray();
            EggItems = config.GetList("eggs").Select(x => x.Blob().Clone()).ToArray();
            MilkItems = config.GetList("milks").Select(x => x.Blob().Clone()).ToArray();
            WoolItems = config.GetList("wools").Select(x => x.Blob().Clone()).ToArray();

            Models = config.GetStringList("models").ToList();
            NudeModels = config.GetStringList("nudeModels").ToList();

            Expressions = new MoodDefinition(file, config);

            MovementVelocity = config.GetDouble("movementVelocity");
            JumpForce = config.GetDouble("jumpForce");

            AnimationParameters.Restore(config.FetchBlob("animationParameters"));

            StandingResistance = (float)config.GetDouble("standingResistance");
            AirResistance = (float)config.GetDouble("airResistance");
            TurnSmoothingFactor = (float)config.GetDouble("turnSmoothingFactor");
            VelocityRandomizationFactor = (float)config.GetDouble("velocityRandomizationFactor");


            PushedForce = (float)config.GetDouble("pushedForce");
            ResistedPushedForce = (float)config.GetDouble("resistedPushedForce");
            FeedKind = config.GetString("feedKind");
            Grazes = config.GetBool("grazes");
            EatsGrass = config.GetBool("eatsGrass");

            IsSleepy = config.GetBool("sleepy", false);

            NpcPet = config.GetBool("npcPet", false);


            CrateTile = config.GetString("crateTile");

            var eatsFromHand = config.GetList("eatsFromHand").Select(x => x.Blob().Clone()).ToArray();

            // Takes the empty-feeder tile configuration of each tile whose FeederComponent has the
            // same FeedKind as this animal. This LINQ query is deferred, so it runs again for
            // every item the filter below tests.
            var feederTiles = GameContext.TileDatabase.AllMaterials().Where(x => {
                var fc = x.Components.GetOrDefault<FeederComponent>();
                if (fc == null) return false;
                return fc.FeedKind == FeedKind;
            }).Select(x => {
                var fc = x.Components.Get<FeederComponent>();
                return GameContext.TileDatabase.GetTileConfiguration(fc.EmptyFeederTileConfiguration);
            });


            // An item qualifies when its FeederHelperComponent can replace at least one of those
            // empty feeder configurations (looked up by tile code) and its code is not already in
            // eatsFromHand. Each match becomes a fresh blob holding only kind and code.
            var eatsFromFeeder = GameContext.ItemDatabase.SearchByComponent<FeederHelperComponent>().Where(x => {
                var component = x.Components.Get<FeederHelperComponent>();

                if (!feederTiles.Any(tile => component.CanReplaceFeederTileConfigurations.ContainsKey(tile.Code))) return false;

                foreach (var fromHand in eatsFromHand) {
                    if (x.Code == fromHand.GetString("code", null)) return false;
                }
                return true;
            }).Select(x => {
                var b = BlobAllocator.Blob(true);
                b.SetString("kind", x.Kind);
                b.SetString("code", x.Code);
                return b;
            });


            // Hand-listed entries come first, then the feeder-derived ones. ToArray forces both
            // deferred queries to run here, during construction.
            EatsItems = eatsFromHand.Union(eatsFromFeeder).ToArray();
        }

        /// <summary>
        /// Throws an Exception that names the missing asset and this Code on the first failure. An
        /// empty ParamAnimation, EatParticles or CrateTile skips its check.
        /// </summary>
        public virtual void Validate() {

            if (!string.IsNullOrEmpty(ParamAnimation)) {
                Gfx.AnimationDatabase.ParamAnimation v;
                if (!GameContext.AnimationDatabase.TryGetParamAnimation(ParamAnimation, out v)) {
                    throw new Exception("Non-existent param animation " + ParamAnimation + " in FarmAnimal " + Code);
                }
            }

            if (!string.IsNullOrEmpty(EatParticles)) {
                Particles.ParticleDefinition particle;
                if (!GameContext.ParticleDatabase.TryGetParticle(EatParticles, out particle)) {
                    throw new Exception("Non-existent eat particles " + EatParticles + " in FarmAnimal " + Code);
                }
            }

            ValidateEmotes("happy emote", HappyEmotes);
            ValidateEmotes("unhappy emote", UnhappyEmotes);
            // Eating and catatonic emotes may exist only as begin/loop/end parts, which is what
            // DoEatingEffects plays, so the suffix lookup is turned on for them.
            ValidateEmotes("eating emote", EatingEmotes, true);
            ValidateEmotes("catatonic emote", CatatonicEmotes, true);

            ValidateSounds("happy sound", HappySounds);
            ValidateSounds("unhappy sound", UnhappySounds);

            ValidateItems("poop", PoopItems);
            ValidateItems("egg", EggItems);
            ValidateItems("milk", MilkItems);
            ValidateItems("wool", WoolItems);

            TileConfiguration crateTileConfig;
            if (CrateTile != "")
                if (!GameContext.TileDatabase.TryGetTileConfiguration(CrateTile, out crateTileConfig))
                    throw new Exception("Non-existent crate tile '" + CrateTile + "' in FarmAnimal '" + Code + "'");

            // Each model is loaded synchronously and its layer keys are checked against the body
            // type of every design, so the cost grows as models × designs.
            foreach (var model in Models) {
                var bits = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, model);
                foreach (var design in Designs) {
                    design.ResolveBodyType().ValidateLayers(bits.Keys, model);
                }
            }

            // Nude models get the same layer check as the main models.
            foreach (var model in NudeModels) {
                var bits = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, model);
                foreach (var design in Designs) {
                    design.ResolveBodyType().ValidateLayers(bits.Keys, model);
                }
            }

            // One EntityPhysics is reused for every design. SetFromBodyType is called only to see
            // whether it throws, and any exception is wrapped with the body type and animal codes.
            var body = new EntityPhysics();
            foreach (var design in Designs) {
                var bodytype = design.ResolveBodyType();
                try {
                    body.SetFromBodyType(bodytype);
                } catch (Exception e) {
                    throw new Exception("Exception occured when checking bodytype '" + bodytype.Code + "' for animal '" + Code + "':", e);
                }
            }
        }

        /// <summary>
        /// An emote passes if it exists under its own name. When checkPostfix is set, it also
        /// passes if any one of name+".begin", ".loop" or ".end" exists, so "chew" passes when only
        /// "chew.loop" is defined.
        /// </summary>
        protected void ValidateEmotes(string name, string[] emotes, bool checkPostfix = false) {
            foreach (string emote in emotes) {
                EmoteConfiguration ec;
                if (!GameContext.EmoteDatabase.TryGet(emote, out ec)) {
                    if (checkPostfix) {
                        if (GameContext.EmoteDatabase.TryGet(emote + ".begin", out ec))
                            continue;
                        if (GameContext.EmoteDatabase.TryGet(emote + ".loop", out ec))
                            continue;
                        if (GameContext.EmoteDatabase.TryGet(emote + ".end", out ec))
                            continue;
                    }


                    throw new Exception("Non-existent " + name + " " + emote + " in FarmAnimal " + Code);
                }
            }
        }

        protected void ValidateSounds(string name, string[] sounds) {
            foreach (string sound in sounds) {
                IEnumerable<Dornenor.Sound.SoundDefinition> soundDef;
                if (!GameContext.SoundDatabase.TryGetSoundDefinitions(sound, out soundDef)) {
                    throw new Exception("Non-existent " + name + " " + sound + " in FarmAnimal " + Code);
                }
            }
        }

        /// <summary>
        /// Each blob is spawned through the item database with no owner; getting back Item.NullItem
        /// counts as invalid.
        /// </summary>
        protected void ValidateItems(string name, Blob[] items) {
            foreach (var item in items) {
                if (GameContext.ItemDatabase.SpawnItem(item, null).Same(Item.NullItem)) {
                    throw new Exception("Error validating " + name + " item in FarmAnimal " + Code);
                }
            }
        }

        public string Code { get; private set; }
        public string Resource { get; private set; }
        public bool Grazes { get; private set; }
        public bool EatsGrass { get; private set; }
        public bool IsSleepy { get; private set; }
        public bool NpcPet { get; private set; }

        public string CrateTile { get; private set; }

        public CharacterDesign[] Designs;

        public List<string> Models;
        public List<string> NudeModels;
        public MoodDefinition Expressions;

        /// <summary>
        /// Overrides the "npcPet" value read in the constructor.
        /// </summary>
        public void SetIsNpcPet(bool bNpcPet) {
            NpcPet = bNpcPet;
        }
        public string[] Names;

        public string[] SpawnBehaviours;
        public string[] IdleBehaviours;
        public string[] MilkingBehaviours;
        public string[] ShearingBehaviours;
        public string[] PlayBehaviours;
        public string[] UnhappyBehaviourKind;
        public string[] DespawnBehaviourKind;

        public string[] HappyEmotes;
        public string[] HappySounds;

        public string[] UnhappyEmotes;
        public string[] UnhappySounds;

        public string[] EatingEmotes;
        public string[] CatatonicEmotes;

        public Blob[] EatsItems;
        public Blob[] PoopItems;
        public Blob[] EggItems;
        public Blob[] MilkItems;
        public Blob[] WoolItems;

        public double MovementVelocity;
        public double JumpForce;
        public CharacterAnimationParameters AnimationParameters;
        public float PushedForce;
        public float ResistedPushedForce;

        public string FeedKind;

        /// <summary>
        /// The random draws happen in a fixed order: name, design, model index, a nude pick when
        /// one is needed, face mood, then jitter. The same random state therefore yields the same
        /// animal, and reordering these calls changes what a given seed produces.
        /// </summary>
        public virtual FarmAnimalSpecification Instance(DeterministicRandom random) {
            var name = random.Pick(Names);
            var design = random.Pick(Designs);
            var instance = new FarmAnimalSpecification {
                Code = Code,
                Name = name,
                CharacterDesign = design.Clone(),
                NudeCharacterDesign = design.Clone()
            };

            var modelIndex = random.Next(Models.Count);
            instance.CharacterDesign.Model.Model = Models[modelIndex];
            // When the two lists have equal length, models are paired by index: with 3 models and
            // 3 nude models, index 1 uses both entries at index 1. Otherwise a nude model is
            // picked independently. If there are no nude models, the nude design keeps the model
            // it was cloned with.
            if (NudeModels.Count == Models.Count)
                instance.NudeCharacterDesign.Model.Model = NudeModels[modelIndex];
            else if (NudeModels.Count > 0)
                instance.NudeCharacterDesign.Model.Model = random.Pick((IList<string>)NudeModels);
            instance.SetFaceMood(this, random, Moods.Normal);

            // The template's parameters are taken as the base, and only AnimationJitterFactor is
            // scaled before being stored back.
            instance.AnimationParameters = AnimationParameters;
            var paramCopy = instance.AnimationParameters;
            paramCopy.AnimationJitterFactor *= random.NextFloat(1 - VelocityRandomizationFactor, 1 + VelocityRandomizationFactor);
            instance.AnimationParameters = paramCopy;

            return instance;
        }

        /// <summary>
        /// Adding a model without a "nudeModel" makes the two list lengths differ, which switches
        /// Instance from index pairing to a random nude pick.
        /// </summary>
        public void AddModel(Blob config) {
            Models.Add(config.GetString("model"));
            if (config.Contains("nudeModel")) NudeModels.Add(config.GetString("nudeModel"));
            if (config.Contains("moods")) Expressions.AddMoodOverride(config);
        }

        /// <summary>
        /// Deallocates every owned item blob and nulls each array after its loop.
        /// </summary>
        public void Dispose() {
            foreach (var blob in EatsItems) {
                var mutable = blob;
                Blob.Deallocate(ref mutable);
            }
            EatsItems = null;
            foreach (var blob in PoopItems) {
                var mutable = blob;
                Blob.Deallocate(ref mutable);
            }
            PoopItems = null;
            foreach (var blob in EggItems) {
                var mutable = blob;
                Blob.Deallocate(ref mutable);
            }
            EggItems = null;
            foreach (var blob in MilkItems) {
                var mutable = blob;
                Blob.Deallocate(ref mutable);
            }
            MilkItems = null;
            foreach (var blob in WoolItems) {
                var mutable = blob;
                Blob.Deallocate(ref mutable);
            }
            WoolItems = null;
        }
    }
}
