/*
 * Mood scale from -5 to 5 with Neutral at zero, so values order as integers.
 */
namespace Dornenor.Behavior
{
    public enum Feeling
    {
        Horrible = -5,
        Poor = -4,
        Bad = -3,
        Negative = -2,
        Down = -1,
        Neutral = 0,
        Up = 1,
        Positive = 2,
        Good = 3,
        Great = 4,
        Fantastic = 5
    }
}
