/*
 * Runs an entity action as a named-state machine whose progress lives in the entity's action
 * cookies. Subclasses register states in their constructors. RunAnimation plays an emote and
 * writes the next state together with the step at which it falls due. Update is called repeatedly:
 * it runs the state's per-tick update, waits for the due step, then runs the state's handler, or
 * Start when no state is set. OnCancel clears the cached copy of the last state that Update uses
 * to recover.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Gfx;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    public abstract class EntityActionDriver : IEntityAction
    {
        private readonly Dictionary<string, Action<Entity, EntityUniverseFacade>> _stateHandlers
            = new Dictionary<string, Action<Entity, EntityUniverseFacade>>();

        private readonly Dictionary<string, Action<Entity, EntityUniverseFacade>> _stateUpdates
            = new Dictionary<string, Action<Entity, EntityUniverseFacade>>();

        /// <summary>
        /// Cancellable and AllowInventoryUse answer true only while the current "state" cookie is
        /// in these sets.
        /// </summary>
        private readonly HashSet<string> _cancellableState = new HashSet<string>();
        private readonly HashSet<string> _inventoryState = new HashSet<string>();

        /// <summary>
        /// The last state and due step written by UpdateActionCookie, used to resume when the
        /// cookie names a state with no handler here.
        /// </summary>
        private string _cachedState = "";
        private Timestep _cachedTimestep = Timestep.Null;

        public abstract string Kind();
        public abstract void Start(Entity entity, EntityUniverseFacade facade);

        public virtual void Load()
        {
        }

        public void Update(Entity entity, EntityUniverseFacade facade)
        {
            var timestep = new Timestep(entity.Logic.ActionFacade.GetActionCookie("timestep", 0));
            var state = entity.Logic.ActionFacade.GetActionCookie("state", "");

            Action<Entity, EntityUniverseFacade> stateUpdate;
            // Per-tick updates run before the due-step check, so they fire on every call even
            // while an emote is still playing.
            if (_stateUpdates.TryGetValue(state, out stateUpdate))
            {
                stateUpdate(entity, facade);
            }

            // Example: an emote of duration 30 started at step 100 stores timestep 130, so the
            // handler runs at step 130 or later.
            if (timestep > entity.Step)
            {
                return;
            }

            Action<Entity, EntityUniverseFacade> handler;
            if (_stateHandlers.TryGetValue(state, out handler))
            {
                handler(entity, facade);
            }
            else if (!String.IsNullOrEmpty(state) && !String.IsNullOrEmpty(_cachedState))
            {
                // Rewrites the cookies from the cached values before calling the cached handler; a
                // missing handler is logged rather than thrown.
                UpdateActionCookie(entity, _cachedTimestep, _cachedState);

                try
                {
                    _stateHandlers[_cachedState](entity, facade);
                }
                catch (Exception ex)
                {
                    Logger.LogException("Missing cached state: " + _cachedState, ex);
                }
            }
            else
            {
                // An empty state cookie starts the action, as on the first Update; so does an
                // unknown state when nothing is cached.
                Start(entity, facade);
            }
        }

        public virtual bool Cancellable(Entity entity)
        {
            return _cancellableState.Contains(entity.Logic.ActionFacade.GetActionCookie("state", ""));
        }

        public virtual bool AllowInventoryUse(Entity entity)
        {
            return _inventoryState.Contains(entity.Logic.ActionFacade.GetActionCookie("state", ""));
        }

        public virtual bool PrevNextInUse(Entity entity)
        {
            return false;
        }

        public virtual void Cancel(Entity entity)
        {
            OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();
            BaseEffects.CancelEmote(entity);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void OnCancel(Entity entity)
        {
            _cachedState = "";
            _cachedTimestep = Timestep.Null;
        }

        protected virtual void Dispose(bool diposing)
        {

        }

        public void RegisterState(string state, Action<Entity, EntityUniverseFacade> action,
            bool cancellable = false, Action<Entity, EntityUniverseFacade> update = null, bool allowInventory = false)
        {
            // Kind must already return a non-empty value when a subclass constructor registers its
            // states.
            var kind = Kind();
            if (String.IsNullOrEmpty(kind))
            {
                throw new Exception("Invalid Kind. Kind must be valid before calls to RegisterState.");
            }

            state = CookieSafeState(state);

            // Registering the same state twice on one driver throws from Dictionary.Add.
            _stateHandlers.Add(state, action);

            if (update != null)
            {
                _stateUpdates.Add(state, update);
            }

            if (cancellable)
            {
                _cancellableState.Add(state);
            }

            if (allowInventory)
            {
                _inventoryState.Add(state);
            }
        }

        public void RunAnimation(Entity entity, string emote, string nextState)
        {
            var emoteConfig = GameContext.EmoteDatabase.Get(emote);

            if (entity.TileStateEntityLogic != null)
            {
                entity.TileStateEntityLogic.SetActiveEmote(emoteConfig);
            }

            // If the duration lookup or emote fails, the cookies stay unchanged, so the current
            // handler runs again on the next Update.
            try
            {
                var boneDefinition = entity.Logic.AnimationFacade.BoneDefinition();

                var duration = boneDefinition.AnimationDuration(emoteConfig.Animation);
                BaseEffects.Emote(entity, emoteConfig);
                UpdateActionCookie(entity, entity.Step + duration, CookieSafeState(nextState));
            }
            catch (Exception ex)
            {
                Logger.LogException("Failed to run animation: " + emote, ex);
            }
        }

        /// <summary>
        /// Returns 0 after logging any failure in the lookup.
        /// </summary>
        public long AnimationDuration(Entity entity, string emote)
        {
            try
            {
                var emoteConfig = GameContext.EmoteDatabase.Get(emote);
                var boneDefinition = entity.Logic.AnimationFacade.BoneDefinition();

                return boneDefinition.AnimationDuration(emoteConfig.Animation);
            }
            catch (Exception ex)
            {
                Logger.LogException("Failed to run animation: " + emote, ex);
                return 0;
            }
        }

        /// <summary>
        /// Keeps the cached fields and the cookies in step, which the recovery path in Update
        /// relies on.
        /// </summary>
        private void UpdateActionCookie(Entity entity, Timestep timestep, string cookieSafeState)
        {
            _cachedTimestep = timestep;
            _cachedState = cookieSafeState;
            entity.Logic.ActionFacade.SetActionCookie("timestep", _cachedTimestep.Step);
            entity.Logic.ActionFacade.SetActionCookie("state", _cachedState);
        }

        private string CookieSafeState(string state)
        {
            // For example, "Loop" for the Drink action becomes "Loop+dornenor.entityAction.Drink".
            return new StringBuilder(state).Append('+').Append(Kind()).ToString();
        }

        public virtual bool LocksPlayerPosition()
        {
            return false;
        }
    }
}
