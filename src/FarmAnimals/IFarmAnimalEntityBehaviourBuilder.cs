namespace Dornenor.FarmAnimals
{
    /// <summary>
    /// Creates one kind of farm animal behaviour; found by Loader and kept by kind in the
    /// FarmAnimalBehaviourDatabase.
    /// </summary>
    public interface IFarmAnimalEntityBehaviourBuilder
    {
        string Kind();
        IFarmAnimalEntityBehaviour Instance();
    }
}
