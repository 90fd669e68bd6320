/*
 * Builder under the kind "restrictedSpawn" that turns a config blob into a
 * RestrictedSpawnComponent, which decides whether spawning is allowed.
 */
using Plukit.Base;
using Dornenor.Core;
namespace Dornenor.Behavior
{
    
    public class RestrictedSpawnComponentBuilder : IComponentBuilder
    {
        public object Instance(Blob config)
        {
            return new RestrictedSpawnComponent(config);
        }

        public string Kind()
        {
            return "restrictedSpawn";
        }

    }

}
