/*
 * Decides whether an item matches every search word. It looks in the item's translated name with
 * whitespace removed, and in its category codes plus their English and active-language
 * translations. A word fails only when none of these contain it, and one failing word ends the
 * check with false. An empty filter set matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Dornenor.Translation;

namespace Dornenor.Utilities {
	public class TextFilterMatcher {
		/// <summary>
		/// These words are skipped only when more than one filter word is given, so a lone "the" is
		/// still searched.
		/// </summary>
		private static readonly HashSet<string> _ignoreWords = new HashSet<string> { "and", "or", "of", "the" };

		public bool Match(HashSet<string> textFilters, HashSet<string> categories, TranslationMapper catMapper, string translatedName) {
			var matchResult = true;
			HashSet<string> totalStrings = null;

			if (categories != null) {
				if (catMapper == null) {
					throw new NullReferenceException("catMapper");
				}

				totalStrings = new HashSet<string>(categories);

				foreach (var category in categories) {
					var languageCat = GameContext.CategoryDatabase.GetCategoryTranslationCode(category);
					string englishTransCategory;

					if (catMapper.TryGetEnglishString(languageCat, out englishTransCategory)) {
						totalStrings.Add(englishTransCategory);
					} else if (Debugger.IsAttached) {
						if (ClientContext.LanguageDatabase != null) {
							ClientContext.LanguageDatabase.AppendMissingStringToEnglishFile(languageCat);
						} else {
							Console.WriteLine("Missing English translation string for category: " + languageCat);
						}
					}

					string foreignTransCategory;
					if (catMapper.TryGetTranslatedString(languageCat, out foreignTransCategory)) {
						totalStrings.Add(foreignTransCategory);
					}
				}
			}

			var totalNameLength = translatedName.Length;

			// Whitespace is removed, so "Iron Sword" becomes "IronSword" and the word "ironsw"
			// still matches it, ignoring case.
			for (var i = 0; i < totalNameLength; i++) {
				if (char.IsWhiteSpace(translatedName[i])) {
					var newNameBuilder = new StringBuilder();
					foreach (var c in translatedName) {
						if (!char.IsWhiteSpace(c)) {
							newNameBuilder.Append(c);
						}
					}
					translatedName = newNameBuilder.ToString();
					break;
				}
			}

			foreach (var textFilter in textFilters) {
				if (textFilters.Count > 1 && _ignoreWords.Contains(textFilter)) {
					continue;
				}

				var foundFilterText = translatedName.IndexOf(textFilter, StringComparison.OrdinalIgnoreCase) >= 0;

				if (!foundFilterText && totalStrings != null) {
					foreach (var category in totalStrings) {
						if (category.IndexOf(textFilter, StringComparison.OrdinalIgnoreCase) >= 0) {
							foundFilterText = true;
						}
					}
				}

				if (!foundFilterText) {
					matchResult = false;
					break;
				}
			}

			return matchResult;
		}
	}
}
