/*
 * Creates ItemConcept instances from blobs and reports the kind code that Regard maps to this
 * builder on restore.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Regards
{
    /// <summary>
    /// Builder for "dornenor.concepts.Item" blobs.
    /// </summary>
    public class ItemConceptBuilder : IConceptBuilder
    {
        public Concept Build(Blob blob)
        {
            return new ItemConcept(blob);
        }

        public string Kind()
        {
            return ItemConcept.KindCode;
        }
    }
}
