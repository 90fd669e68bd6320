/*
 * Keeps the set of status effects currently on a player and saves it to a blob as one combined
 * flag value. Effects can be added or removed by enum value or by name; names are parsed
 * case-insensitively and unknown names are ignored. Store ORs every effect into one number and
 * Restore splits it back into separate flags, so the enum values must be distinct bits.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Player
{
    public class PlayerStatusManager
    {
        /// <summary>
        /// A set, so adding an effect that is already present changes nothing.
        /// </summary>
        private HashSet<PlayerStatusEffects> _statuses = new HashSet<PlayerStatusEffects>();

        public void AddStatus(PlayerStatusEffects effect)
        {
            _statuses.Add(effect);
        }

        public void AddStatus(string effectName)
        {
            PlayerStatusEffects effect;
            if (Enum.TryParse(effectName, true, out effect))
            {
                AddStatus(effect);
            }
        }

        public void RemoveAllStatuses()
        {
            _statuses.Clear();
        }

        /// <summary>
        /// Exhausted wins over Sleepy: if both were present only Exhausted is kept after the clear,
        /// otherwise Sleepy survives alone if it was there.
        /// </summary>
        public void RemoveAllStatusesExceptSleep()
        {
            var hasSleepyStatus = _statuses.Contains(PlayerStatusEffects.Sleepy);
            var hasExhaustedStatus = _statuses.Contains(PlayerStatusEffects.Exhausted);
            _statuses.Clear();
            if (hasExhaustedStatus)
            {
                AddStatus(PlayerStatusEffects.Exhausted);
            }
            else if (hasSleepyStatus) AddStatus(PlayerStatusEffects.Sleepy);
        }

        public void RemoveStatus(string effectName)
        {
            PlayerStatusEffects effect;
            if (Enum.TryParse(effectName, true, out effect))
            {
                RemoveStatus(effect);
            }
        }

        public bool RemoveStatus(PlayerStatusEffects effect)
        {
            if (_statuses.Contains(effect))
            {
                _statuses.Remove(effect);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the live set, not a copy, so a caller that changes it changes this manager's
        /// statuses.
        /// </summary>
        public HashSet<PlayerStatusEffects> GetEffects()
        {
            return _statuses;
        }

        /// <summary>
        /// Adds every current effect to the caller's set without clearing it first, so the caller's
        /// set accumulates effects.
        /// </summary>
        public void PollEffects(HashSet<PlayerStatusEffects> effects)
        {
            foreach (var effect in _statuses)
            {
                effects.Add(effect);
            }
        }

        public bool HasEffect(PlayerStatusEffects effect)
        {
            return _statuses.Contains(effect);
        }

        public void Store(Blob config)
        {
            PlayerStatusEffects allStatuses = 0;

            foreach (var status in _statuses)
            {
                allStatuses |= status;
            }

            config.SetLong("statuses", (int)allStatuses);
        }

        public void Restore(Blob config)
        {
            _statuses.Clear();
            var allStatuses = (PlayerStatusEffects)config.GetLong("statuses", 0);
            // Every defined enum value whose bits are all set in the stored number is added back;
            // bits that match no defined value are dropped.
            foreach (PlayerStatusEffects flag in Enum.GetValues(allStatuses.GetType()))
                if (allStatuses.HasFlag(flag)) 
                {
                    AddStatus(flag);
                }
        }
    }
}
