namespace Dornenor.Effects
{
    /// <summary>
    /// Trigger effects play once and then report completed; Sustain effects run until stopped.
    /// </summary>
    public enum EffectMode
    {
        Trigger,
        Sustain
    }
}
