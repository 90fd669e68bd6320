namespace Dornenor.EntityStorage
{
    /// <summary>
    /// The parts of a player's record that are saved separately, each under its own key in the
    /// entity blob database; All saves every part at once.
    /// </summary>
    public enum EntityStorageKey
    {
        Position,
        Inventory,
        OtherPlayerData,
        All
    }
}
