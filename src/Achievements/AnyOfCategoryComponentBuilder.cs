/*
 * Registers the "anyOfCategory" kind and builds AnyOfCategoryComponent from its config; the server
 * flag is not passed on.
 */
using System.Reflection;
using Plukit.Base;
namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class AnyOfCategoryComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "anyOfCategory";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new AnyOfCategoryComponent(config, validate);
        }
    }
}
