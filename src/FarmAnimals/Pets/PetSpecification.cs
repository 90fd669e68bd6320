/*
 * Per-pet specification that resolves its template from the pet database by code and picks emotes
 * and the treasure pool from it. Construct builds a new one from a blob. Restore updates an
 * existing instance in place, or constructs one when given null.
 */
using Plukit.Base;

namespace Dornenor.FarmAnimals.Pets
{
    public class PetSpecification : FarmAnimalSpecification
    {
        protected override void FindAndSetTemplate()
        {
            Template = GameContext.PetDatabase.GetTemplate(Code);
        }

        public static PetSpecification Construct(Blob blob)
        {
            var spec = new PetSpecification();
            spec.Restore(blob);
            return spec;
        }

        public static PetSpecification Restore(PetSpecification specification, Blob blob)
        {
            if (specification == null) return Construct(blob);
            specification.Restore(blob);
            return specification;
        }
        
        /// <summary>
        /// Returns null when the template lists no sitting emotes, which PetEntityLogic treats as
        /// no emote. The other Pick methods do the same for their lists.
        /// </summary>
        public string PickSittingEmote(DeterministicRandom random)
        {
            var template = (PetSpecificationTemplate)this.Template;
            return (template.SittingEmotes.Length == 0) ? null : random.Pick(template.SittingEmotes);
        }

        public string PickPickUpEmote(DeterministicRandom random)
        {
            var template = (PetSpecificationTemplate)this.Template;
            return template.PickUpEmotes.Length == 0 ? null : random.Pick(template.PickUpEmotes);
        }
        public string PickBeggingEmote(DeterministicRandom random)
        {
            var template = (PetSpecificationTemplate)this.Template;
            return template.BeggingEmotes.Length == 0 ? null : random.Pick(template.BeggingEmotes);
        }
        public string PickRollingEmote(DeterministicRandom random)
        {
            var template = (PetSpecificationTemplate)this.Template;
            return template.RollingEmotes.Length == 0 ? null : random.Pick(template.RollingEmotes);
        }

        /// <summary>
        /// Returns the template's "treasure" config value, or an empty string when the config
        /// leaves it out.
        /// </summary>
        public string GetTreasurePool()
        {
            var template = (PetSpecificationTemplate) this.Template;
            return template.TreasurePool;
        }
    }
}
