/*
 * Describes a species with a code, an icon, a playable flag and one body per gender. Each body
 * carries an icon, a body type, a model and a sorted palette list built through the shared palette
 * database. Gender lookups treat the exact string "male" as male and any other value as female.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Characters {

    public class CharacterSpecies {
        public string Code;
        public string Icon;
        public CharacterSpeciesBody Male;
        public CharacterSpeciesBody Female;

        public bool Playable;

        public CharacterSpecies(Blob config) {
            Code = config.GetString("code");
            Icon = config.GetString("icon");
            Male = new CharacterSpeciesBody(config.FetchBlob("male"));
            Female = new CharacterSpeciesBody(config.FetchBlob("female"));
            Playable = config.GetBool("playable", false);
        }

        public CharacterSpeciesBody GetBodyByGender(string gender) {
            // Any gender other than exactly "male", including null or "Male", selects Female.
            return gender == "male" ? Male : Female;
        }

        public bool HasBodyForGender(string gender) {
            return gender == "male" ? Male != null : Female != null;
        }

        public void Validate() {
            Male.Validate();
            Female.Validate();
        }
    }

    public class CharacterSpeciesBody {
        public string Icon;
        public string BodyType;
        public string Model;
        public List<string> Palettes = new List<string>();

        public CharacterSpeciesBody(Blob config) {
            Icon = config.GetString("icon");
            BodyType = config.GetString("bodyType");
            Model = config.GetString("model");
            // Explicit palettes are merged with the palettes of the listed groups, then sorted.
            // Both lists are read with FetchList.
            Palettes = GameContext.PaletteDatabase.SortPalettes(
                GameContext.PaletteDatabase.AddGroupPalettes(
                    config.FetchList("palettes").Select(x => x.GetString()).ToList(),
                    config.FetchList("paletteGroups").Select(x => x.GetString())));
        }

        /// <summary>
        /// Compares only body type, model and icon, so palettes are ignored. A null field on this
        /// instance makes the Equals call throw.
        /// </summary>
        public bool Same(CharacterSpeciesBody other) {
            return BodyType.Equals(other.BodyType) && Model.Equals(other.Model) && Icon.Equals(other.Icon);
        }

        public void Validate() { }
    }
}
