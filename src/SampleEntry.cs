/*
 * Pairs a sound resource and a timecode with its SoundDefinition.
 */
using Dornenor.Sound;
namespace Dornenor
{
    public struct SampleEntry
    {
        public string Resource;

        public int Timecode;

        public SoundDefinition SoundDefinition;
    }
}
