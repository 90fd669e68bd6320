/*
 * Builds, in the static constructor, a name table and a translation-key table holding an entry for
 * each MouseAxis value, so GetTranslationKey is a dictionary lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Input {
	public class MouseAxisHelper {
		public static readonly Dictionary<MouseAxis, string> Mapping =
			new Dictionary<MouseAxis, string>();

		public static readonly Dictionary<MouseAxis, string> TranslationKeys =
			new Dictionary<MouseAxis, string>();

		public static string[] Names = Enum.GetNames(typeof(MouseAxis));
		public static MouseAxis[] Values =
			Enum.GetValues(typeof(MouseAxis)).AsQueryable().Cast<MouseAxis>().ToArray();

		static MouseAxisHelper() {
			for (var i = 0; i < Names.Length; ++i) {
				Mapping.Add(Values[i], Names[i]);
				// Keys take the form "dornenor.mouseAxis." plus the enum name.
				TranslationKeys[Values[i]] = "dornenor.mouseAxis." + Names[i];
			}
		}

		/// <summary>
		/// Indexing throws KeyNotFoundException for a value outside the enum's members.
		/// </summary>
		public static string GetTranslationKey(MouseAxis mouseAxis) {
			return TranslationKeys[mouseAxis];
		}
	}
}
