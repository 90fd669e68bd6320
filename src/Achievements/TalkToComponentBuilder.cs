/*
 * Registers the "talkTo" kind and builds TalkToComponent from its config, ignoring the server
 * flag.
 */
using System.Reflection;
using Plukit.Base;
namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class TalkToComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "talkTo";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new TalkToComponent(config, validate);
        }
    }
}
