/*
 * Registers the "ownItems" kind and builds OwnItemsComponent from its config, ignoring the server
 * flag.
 */
using System.Reflection;
using Plukit.Base;
namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class OwnItemsComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "ownItems";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new OwnItemsComponent(config, validate);
        }
    }
}
