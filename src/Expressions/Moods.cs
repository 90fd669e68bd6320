namespace Dornenor.Expressions
{
    /// <summary>
    /// The moods a face can show. Content files name them (case ignored) as keys of a mood
    /// definition; AnimalStatus maps an animal's happiness onto Horrible..Great.
    /// </summary>
    public enum Moods
    {
        Horrible,
        Bad,
        Normal,
        Good,
        Great,
        Sleeping,
        NoEfect
    }
}
