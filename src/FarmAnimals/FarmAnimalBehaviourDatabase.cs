/*
 * Maps each behaviour kind string to the builder that makes behaviours of that kind. Initialize
 * fills the map from every builder that Loader.Instance yields, and it must run before Instance or
 * TryGetBuilder.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.FarmAnimals
{
    public class FarmAnimalBehaviourDatabase
    {
        private readonly Dictionary<string, IFarmAnimalEntityBehaviourBuilder> _behaviours
            = new Dictionary<string, IFarmAnimalEntityBehaviourBuilder>();

        public void Dispose()
        {
            _behaviours.Clear();
        }

        public void Initialize()
        {
            _behaviours.Clear();

            foreach (var builder in Loader.Instance<IFarmAnimalEntityBehaviourBuilder>())
            {
                // Dictionary.Add throws if two builders report the same Kind.
                _behaviours.Add(builder.Kind(), builder);
            }
        }

        public IFarmAnimalEntityBehaviour Instance(string behaviourKind)
        {
            // An unknown kind throws KeyNotFoundException; TryGetBuilder is the lookup that does
            // not throw.
            return _behaviours[behaviourKind].Instance();
        }

        public bool TryGetBuilder(string behaviourKind, out IFarmAnimalEntityBehaviourBuilder builder)
        {
            return _behaviours.TryGetValue(behaviourKind, out builder);
        }

    }
}
