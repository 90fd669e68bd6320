/*
 * Holds one species' hair rules for CharacterAccessory.GetHairFor: a map from hair type to
 * replacement accessory code, plus a default for unlisted types. Both are read from config, and
 * Validate checks them against the accessory database.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Characters
{
    public class SpeciesHairReplacement
    {
        private readonly string _defaultHair;
        private Dictionary<string, string> _hairReplacements;

        public SpeciesHairReplacement(Blob config)
        {
            _defaultHair = config.GetString("default");
            _hairReplacements = new Dictionary<string, string>();
            foreach (var e in config.FetchList("specific"))
            {
                var type = e.Blob().GetString("type");
                var code = e.Blob().GetString("code");
                // A repeated hair type makes Add throw.
                _hairReplacements.Add(type, code);
            }
        }

        public string GetReplacement(string type)
        {
            string result;
            if (_hairReplacements.TryGetValue(type, out result)) return result;
            return _defaultHair;
        }

        /// <summary>
        /// Empty codes are skipped rather than looked up; the looked-up accessory is discarded, so
        /// this only has an effect when a lookup throws.
        /// </summary>
        public void Validate()
        {
            if(!_defaultHair.IsNullOrEmpty()) GameContext.CharacterDesignDatabase.GetAccessoryByCode(_defaultHair);
            foreach (var replacements in _hairReplacements)
            {
                if (replacements.Value.IsNullOrEmpty())
                    continue;
                GameContext.CharacterDesignDatabase.GetAccessoryByCode(replacements.Value);
            }
        }
    }
}
