/*
 * Registers the "collectItems" kind; unlike the other builders it passes the server flag, which
 * turns on pruning in Restore.
 */
using System.Reflection;
using Plukit.Base;
namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class CollectItemsComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "collectItems";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new CollectItemsComponent(config, validate, server);
        }
    }
}
