using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Input {
	public class GamePadAxisHelper {
		public static readonly Dictionary<GamePadAxis, string> Mapping =
			new Dictionary<GamePadAxis, string>();

		public static readonly Dictionary<GamePadAxis, string> TranslationKeys =
			new Dictionary<GamePadAxis, string>();

		public static string[] Names = Enum.GetNames(typeof(GamePadAxis));
		public static GamePadAxis[] Values = Enum.GetValues(typeof(GamePadAxis)).
			AsQueryable().Cast<GamePadAxis>().ToArray();

		static GamePadAxisHelper() {
			// Names and Values come from the same enum in the same order, so each index pairs a
			// value with its name.
			for (int i = 0; i < Names.Length; ++i) {
				// A name that shares its value with another (GamePadAxis.Back and ButtonBack)
				// keeps the entries of the name met first.
				if (Mapping.ContainsKey(Values[i])) {
					continue;
				}
				Mapping.Add(Values[i], Names[i]);
				// Keys take the form "dornenor.gamePadAxis." plus the enum name.
				TranslationKeys[Values[i]] = "dornenor.gamePadAxis." + Names[i];
			}
		}

		public static string GetTranslationKey(GamePadAxis gamePadAxis) {
			// An axis with no entry makes the indexer throw KeyNotFoundException.
			return TranslationKeys[gamePadAxis];
		}
	}
}
