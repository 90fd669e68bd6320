using System;

namespace Dornenor.Commands
{
    /// <summary>
    /// Reads the on/off words that players type as command arguments: true, yes, on, y, t, 1,
    /// enable(d) and their opposites, ignoring case and surrounding spaces.
    /// </summary>
    public static class Truthiness
    {
        private static readonly string[] TrueWords = {"true", "yes", "on", "y", "t", "1", "enable", "enabled"};
        private static readonly string[] FalseWords = {"false", "no", "off", "n", "f", "0", "disable", "disabled"};

        public static bool TryParse(string text, out bool value)
        {
            value = false;
            if (text == null)
            {
                return false;
            }

            var word = text.Trim();
            foreach (var candidate in TrueWords)
            {
                if (string.Equals(word, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    value = true;
                    return true;
                }
            }
            foreach (var candidate in FalseWords)
            {
                if (string.Equals(word, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A word that is neither on nor off reads as false.
        /// </summary>
        public static bool Parse(string text)
        {
            bool value;
            return TryParse(text, out value) && value;
        }
    }
}
