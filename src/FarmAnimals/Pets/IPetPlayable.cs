using Dornenor.Items;

namespace Dornenor.FarmAnimals.Pets
{
    /// <summary>
    /// A pet behaviour that a held item can start (a stick to fetch, a whistle to command).
    /// </summary>
    public interface IPetPlayable
    {
        bool CanActivateBehaviour(Item item);
    }
}
