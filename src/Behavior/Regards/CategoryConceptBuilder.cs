/*
 * Creates CategoryConcept instances from blobs and reports the kind code that Regard uses to look
 * this builder up.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Regards
{
    /// <summary>
    /// Builder for "dornenor.concepts.Category" blobs.
    /// </summary>
    public class CategoryConceptBuilder : IConceptBuilder
    {
        public Concept Build(Blob blob)
        {
            return new CategoryConcept(blob);
        }

        public string Kind()
        {
            return CategoryConcept.KindCode;
        }
    }
}
