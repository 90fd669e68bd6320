/*
 * Describes one concrete farm animal: its display name, code, pet flag, clothed and nude character
 * designs and animation parameters, linked to the shared template it came from. Store and
 * StorePersistenceData write it to blobs. Restore and RestorePersistenceData read it back and
 * resolve the template from the code when the template is missing or differs. Most other methods
 * read lists from that template to pick behaviours, emotes, sounds or produce items, or to tell
 * what produce the animal yields, so Template must be set before they are called.
 */
using System.Linq;
using Plukit.Base;
using Dornenor.Expressions;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.FarmAnimals
{
    public class FarmAnimalSpecification
    {
        public string Code { get; internal set; }
        public CharacterDesign CharacterDesign { get; internal set; }
        public CharacterDesign NudeCharacterDesign { get; internal set; }
        public string Name { get; internal set; }
        public bool NpcPet { get; internal set; }
        /// <summary>
        /// The shared template this animal was created from. Restore replaces it whenever the
        /// stored code differs from the template's code.
        /// </summary>
        public FarmAnimalSpecificationTemplate Template;
        public CharacterAnimationParameters AnimationParameters;

        /// <summary>
        /// Both designs start empty so that Restore can fill them in place.
        /// </summary>
        public FarmAnimalSpecification()
        {
            CharacterDesign = new CharacterDesign();
            NudeCharacterDesign = new CharacterDesign();

        }

        public virtual void Store(Blob blob)
        {
            CharacterDesign.Store(blob.FetchBlob("characterDesign"));
            NudeCharacterDesign.Store(blob.FetchBlob("nudeCharacterDesign"));

            // npcPet is written when set, or when the blob already holds a displayName. A pet
            // fresh from its template's Instance has it unset, so a first Store leaves it out and
            // Restore takes the template value.
            if (NpcPet || blob.Contains("displayName"))
            {
                blob.SetBool("npcPet", NpcPet);
            }
            blob.SetString("displayName", Name);
            blob.SetString("code", Code);
            AnimationParameters.Store(blob.FetchBlob("animationParameters"));

        }

        /// <summary>
        /// Unlike Store, this always writes npcPet, so a persisted blob keeps the exact flag.
        /// </summary>
        public void StorePersistenceData(Blob blob)
        {
            CharacterDesign.StorePersistenceData(blob.FetchBlob("characterDesign"));
            NudeCharacterDesign.StorePersistenceData(blob.FetchBlob("nudeCharacterDesign"));
            blob.SetString("displayName", Name);
            blob.SetString("code", Code);
            blob.SetBool("npcPet", NpcPet);
            AnimationParameters.StorePersistenceData(blob.FetchBlob("animationParameters"));
        }

        /// <summary>
        /// Name and code are read first because the template lookup depends on the code.
        /// </summary>
        public virtual void Restore(Blob blob)
        {
            Name = blob.GetString("displayName");
            Code = blob.GetString("code");

            // The lookup is skipped when the template already matches, for example when restoring
            // over an existing specification of the same animal.
            if (Template == null || Template.Code != Code)
            {
                FindAndSetTemplate();

                if (Template == null)
                {
                    throw new System.Exception("Failed to restore data for FarmAnimalSpecification: " + Code);
                }
            }

            // A missing npcPet falls back to the template's default rather than to false.
            if (blob.Contains("npcPet"))
            {
                NpcPet = blob.GetBool("npcPet");
            }
            else if (Template != null) {
                NpcPet = Template.NpcPet;
            }

            AnimationParameters.Restore(blob.GetBlob("animationParameters"));
            CharacterDesign.Restore(blob.GetBlob("characterDesign"));
            // A blob without a nude design gets one derived: a clone of the clothed design, with
            // the template's first nude model swapped in when the template has any.
            if (!blob.Contains("nudeCharacterDesign"))
            {
                NudeCharacterDesign = CharacterDesign.Clone();
                if (Template.NudeModels.Count > 0)
                {
                    NudeCharacterDesign.Model.Model = Template.NudeModels[0];
                }
            }
            else
            {
                NudeCharacterDesign.Restore(blob.GetBlob("nudeCharacterDesign"));
            }
        }

        /// <summary>
        /// Mirrors Restore, but uses the persistence variant of each part's restore.
        /// </summary>
        public virtual void RestorePersistenceData(Blob blob)
        {
            Name = blob.GetString("displayName");
            Code = blob.GetString("code");

            if (Template == null || Template.Code != Code)
            {
                FindAndSetTemplate();

                if (Template == null)
                {
                    throw new System.Exception("Failed to restore persistence data for FarmAnimalSpecification: " + Code);
                }
            }

            if (blob.Contains("npcPet"))
            {
                NpcPet = blob.GetBool("npcPet");
            }
            else if (Template != null)
            {
                NpcPet = Template.NpcPet;
            }

            AnimationParameters.RestorePersistenceData(blob.GetBlob("animationParameters"));
            CharacterDesign.RestorePersistenceData(blob.GetBlob("characterDesign"));
            if (!blob.Contains("nudeCharacterDesign"))
            {
                NudeCharacterDesign = CharacterDesign.Clone();
                if (Template.NudeModels.Count > 0)
                {
                    NudeCharacterDesign.Model.Model = Template.NudeModels[0];
                }
            }
            else
            {
                NudeCharacterDesign.RestorePersistenceData(blob.GetBlob("nudeCharacterDesign"));
            }
        }

        /// <summary>
        /// The base lookup throws KeyNotFoundException for an unknown code before Restore's null
        /// check is reached.
        /// </summary>
        protected virtual void FindAndSetTemplate()
        {
            Template = GameContext.FarmAnimalDatabase.Get(Code);
        }

        /// <summary>
        /// Builds a specification entirely from a blob written by Store.
        /// </summary>
        public static FarmAnimalSpecification Construct(Blob blob)
        {
            var specification = new FarmAnimalSpecification();
            specification.Restore(blob);
            return specification;
        }

        /// <summary>
        /// Returns null when the template lists no happy emotes. The other emote and sound pickers
        /// follow the same rule, except PickCatatonicEmote, which passes the list straight to Pick.
        /// </summary>
        public string PickHappyEmote(DeterministicRandom random)
        {
            return Template.HappyEmotes.Length == 0 ? null : random.Pick(Template.HappyEmotes);
        }

        public string PickHappySound(DeterministicRandom random)
        {
            return Template.HappySounds.Length == 0 ? null : random.Pick(Template.HappySounds);
        }

        public string PickUnhappyEmote(DeterministicRandom random)
        {
            return Template.UnhappyEmotes.Length == 0 ? null : random.Pick(Template.UnhappyEmotes);
        }

        public string PickUnhappySound(DeterministicRandom random)
        {
            return Template.UnhappySounds.Length == 0 ? null : random.Pick(Template.UnhappySounds);
        }

        public string PickEatingEmote(DeterministicRandom random)
        {
            return Template.EatingEmotes.Length == 0 ? null : random.Pick(Template.EatingEmotes);
        }

        public string PickCatatonicEmote(DeterministicRandom random)
        {
            return random.Pick(Template.CatatonicEmotes);
        }

        /// <summary>
        /// Restores in place when given an existing specification; with null, it builds a new one.
        /// </summary>
        public static FarmAnimalSpecification Restore(FarmAnimalSpecification specification, Blob blob)
        {
            if (specification == null)
            {
                return Construct(blob);
            }
            specification.Restore(blob);
            return specification;
        }

        /// <summary>
        /// This and the behaviour and item pickers below pass the template list straight to
        /// random.Pick, with no empty check of their own.
        /// </summary>
        public string PickSpawnBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.SpawnBehaviours);
        }

        public string PickIdleBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.IdleBehaviours);
        }

        public string PickMilkingBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.MilkingBehaviours);
        }

        public string PickShearingBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.ShearingBehaviours);
        }

        public string PickPlayBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.PlayBehaviours);
        }

        public string PickUnhappyBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.UnhappyBehaviourKind);
        }

        public string PickDespawnBehaviourKind(DeterministicRandom random)
        {
            return random.Pick(Template.DespawnBehaviourKind);
        }

        public Blob PickPoopItem(DeterministicRandom random)
        {
            return random.Pick(Template.PoopItems);
        }

        public Blob PickEggItem(DeterministicRandom random)
        {
            return random.Pick(Template.EggItems);
        }

        public Blob PickMilkItem(DeterministicRandom random)
        {
            return random.Pick(Template.MilkItems);
        }

        public Blob PickWoolItem(DeterministicRandom random)
        {
            return random.Pick(Template.WoolItems);
        }

        /// <summary>
        /// Picks eyes and a background for the mood twice, once against the clothed model and once
        /// against the nude model, since TryPickMood takes the model to match. The clothed eyes
        /// take whatever the first pick writes. The nude eyes fall back to the clothed eyes when no
        /// expression fits the nude model. The background returned is the one written by the
        /// second, nude-model pick.
        /// </summary>
        public string SetFaceMood(FarmAnimalSpecificationTemplate template, DeterministicRandom random, Moods mood)
        {
            string eyesPack;
            string background;

            template.Expressions.TryPickMood(mood, random, out eyesPack, out background, CharacterDesign.Model.Model);
            CharacterDesign.Eyes.Model = eyesPack;

            if (template.Expressions.TryPickMood(mood, random, out eyesPack, out background, NudeCharacterDesign.Model.Model))
            {
                NudeCharacterDesign.Eyes.Model = eyesPack;
            }
            else
            {
                NudeCharacterDesign.Eyes.Model = CharacterDesign.Eyes.Model;
            }

            return background;
        }

        /// <summary>
        /// Each produce check is true when the template lists at least one item of that kind.
        /// </summary>
        public bool Poops()
        {
            return Template.PoopItems.Length != 0;
        }

        public bool LaysEggs()
        {
            return Template.EggItems.Length != 0;
        }

        public bool ProducesMilk()
        {
            return Template.MilkItems.Length != 0;
        }

        public bool ProducesWool()
        {
            return Template.WoolItems.Length != 0;
        }

        /// <summary>
        /// Compares only code, name, clothed design and template identity; the nude design, npcPet
        /// and animation parameters do not affect the result.
        /// </summary>
        public virtual bool Same(FarmAnimalSpecification other)
        {
            if (Code!= other.Code)
            {
                return false;
            }
            if (Name != other.Name)
            {
                return false;
            }
            if (!CharacterDesign.Equals(other.CharacterDesign))
            {
                return false;
            }
            if (!ReferenceEquals(Template, other.Template))
            {
                return false;
            }

            return true;
        }
    }
}
