using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Behavior.Regards
{
    /// <summary>
    /// Something a villager can have an attitude towards (an item, a food, a set of categories).
    /// Store writes it under the kind that names its IConceptBuilder.
    /// </summary>
    public interface Concept
    {
        string Kind();
        void Store(Blob blob);
        bool Same(Concept concept);
        bool RelatesTo(Item item);
    }
}
