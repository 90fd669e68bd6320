/*
 * Factory contract that pairs a kind string with building a component from its config blob.
 */
using System.Reflection;
using Plukit.Base;
namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    public interface IAchievementComponentBuilder
    {
        string Kind();
        IAchievementComponent Instance(Blob config, bool validate, bool server);
    }
}
