namespace Dornenor.Characters
{
    /// <summary>
    /// The part of a character an accessory dresses; content names it in the accessory's
    /// "kind" field, spelled as here.
    /// </summary>
    public enum CharacterAccessoryKind
    {
        None,
        Body,
        Eyes,
        Hair,
        Hat,
        Shirt,
        Trousers,
        Shoes,
        Accessory,
    }
}
