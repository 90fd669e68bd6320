/*
 * Registers the "misc" kind and builds MiscAchievementComponent from its config, ignoring the
 * server flag.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class MiscAchievementComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "misc";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new MiscAchievementComponent(config, validate);
        }
    }
}
