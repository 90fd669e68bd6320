/*
 * Holds one instance of each entity action, keyed by its Kind string; Initialize loads them and
 * Clear disposes them.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.EntityActions
{
    public sealed class EntityActionDatabase
    {
        private readonly Dictionary<string, IEntityAction> _actions = new Dictionary<string, IEntityAction>();
        
        public void Initialize()
        {
            // Clearing first disposes any actions from an earlier Initialize.
            Clear();

            foreach (var action in Loader.Instance<IEntityAction>())
            {
                action.Load();
                // Dictionary.Add throws if two actions report the same Kind.
                _actions.Add(action.Kind(), action);
            }
        }

        public IEntityAction Get(string code)
        {
            IEntityAction action;

            // An unknown code throws instead of returning null.
            if (!_actions.TryGetValue(code, out action))
            {
                throw new Exception("EntityAction does not exist: " + code);
            }

            return action;
        }

        public void Dispose()
        {
            Clear();
        }

        private void Clear()
        {
            foreach (var pair in _actions)
            {
                pair.Value.Dispose();
            }

            _actions.Clear();
        }
    }
}
