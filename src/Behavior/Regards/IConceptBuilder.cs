using Plukit.Base;

namespace Dornenor.Behavior.Regards
{
    /// <summary>
    /// Rebuilds a stored Concept of one kind; found by Loader and keyed by Kind().
    /// </summary>
    public interface IConceptBuilder
    {
        Concept Build(Blob blob);
        string Kind();
    }
}
