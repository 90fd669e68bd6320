/*
 * Holds one spinner option read from config: its code, the raw color string, and that string
 * parsed to a color once at construction.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Characters {
    public class CharacterDesignSpinnerEntry {

        public string Code;
        public string ColorString;
        public Color Color;

        public CharacterDesignSpinnerEntry(Blob config) {
            Code = config.GetString("code");
            ColorString = config.GetString("color");
            Color = ColorMath.ParseString(ColorString);
        }
    }
}
