/*
 * Registry of scripts keyed by their Code(). Initialize fills it from each IScript the Loader
 * supplies, and Deintialize empties it.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
namespace Dornenor.Behavior
{

    public class ScriptDatabase
    {
        private readonly Dictionary<string, IScript> _scripts = new Dictionary<string, IScript>();

        public IScript Get(string code)
        {
            // An unknown code throws KeyNotFoundException.
            return _scripts[code];
        }

        public void Initialize()
        {
            foreach (var builder in Loader.Instance<IScript>())
            {
                // Add throws when two scripts report the same code.
                _scripts.Add(builder.Code(), builder);
            }
        }

        public void Deintialize()
        {
            _scripts.Clear();
        }
    }

}
