/*
 * Creates FoodConcept instances from blobs and reports the kind code Regard uses to pick this
 * builder on restore.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Regards
{
    /// <summary>
    /// Builder for "dornenor.concepts.Food" blobs.
    /// </summary>
    public class FoodConceptBuilder : IConceptBuilder
    {
        public Concept Build(Blob blob)
        {
            return new FoodConcept(blob);
        }

        public string Kind()
        {
            return FoodConcept.KindCode;
        }
    }
}
