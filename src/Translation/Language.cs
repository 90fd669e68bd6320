/*
 * Parses key=value language lines and holds one language's strings. LangFileParser turns a line
 * into a key/value pair, skipping blank and comment lines and rewriting dashed format fields.
 * Language gathers the content file paths for one code, and Merge folds in other files of that
 * code before loading. LoadLanguage parses every path on worker threads with one shared parser,
 * then applies the results in path order, so later files override earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Allocator = Dornenor.Allocator;

namespace Dornenor.Translation {
	public class LangFileParser {
		private readonly System.Text.RegularExpressions.Regex expandFields = new System.Text.RegularExpressions.Regex("{([0-9])([^{}]*?)-([^{}]*?)}");
		private readonly Lyst<System.Text.RegularExpressions.Regex> replaceChecker = new Lyst<System.Text.RegularExpressions.Regex>();
 
		public LangFileParser() {
			for (var i = 0; i <= 31; i++) {
				replaceChecker.Add(new System.Text.RegularExpressions.Regex("{" + i + "(.*?)}"));
			}
		}
			
		/// <summary>
		/// Returns false, with a default entry, for null, blank and comment lines. Throws for any
		/// other line that has no '='.
		/// </summary>
		public bool ParseLine(string input, out Pair<string, string> entry) {
			entry = default(Pair<string, string>);
			if (input == null) {
				return false;
			}

			input = input.Trim();

			if (input.Length == 0) {
				return false;
			}

			var equalsLocation = input.IndexOf('=');
			var commentLocation = input.IndexOf('#');
			// A line is a comment only when '#' comes before the first '=', or when there is no
			// '=' at all. A '#' after the '=' stays in the value.
			if (commentLocation != -1 && (equalsLocation == -1 || commentLocation < equalsLocation)) {
				return false;
			}
			// '/' is handled the same way, so "url=a/b" parses to key "url" and value "a/b", while
			// "//x=1" is skipped.
			commentLocation = input.IndexOf('/');
			if (commentLocation != -1 && (equalsLocation == -1 || commentLocation < equalsLocation)) {
				return false;
			}
			if (equalsLocation == -1) {
				throw new Exception("Line " + input + " is an invalid language string.");
			}

			// Splits at the first '=' without trimming around it, so "a = b" gives key "a " and
			// value " b".
			var key = input.Substring(0, equalsLocation);
			var value = input.Substring(equalsLocation + 1);

			if (value.IndexOf('{') != -1) {
				var maxArg = 0;
				var seenArgs = 0;

				value = expandFields.Replace(value, match => {
					var argNumberString = match.Groups[1].Value;
					int checkArgVal;
					seenArgs++;
					if (!int.TryParse(argNumberString, out checkArgVal)) {
						throw new Exception("Invalid arg value: " + argNumberString + " found in string " + input);
					}
					if (checkArgVal > maxArg) {
						maxArg = checkArgVal;
					}
					// Keeps the text between the brace and the dash, so "{0Hello-world}" becomes
					// "{0Hello}".
					return "{" + match.Value.Substring(1, match.Value.IndexOf('-') - 1) + "}";
				});

				// Each index from 0 up to the highest one seen must still appear as a "{n...}"
				// field. The check runs only when at least one dashed field was rewritten.
				if (seenArgs > 0) {
					for (var i = 0; i <= maxArg; i++) {
						if (!replaceChecker[i].IsMatch(value)) {
							throw new Exception("No format argument for " + i + " found in string " + input);
						}
					}
				}
			}
			entry = new Pair<string, string>(key, value);
			return true;
		}
	}

	public class Language {
		/// <summary>
		/// Keys are compared ignoring case, so keys that differ only by case are one entry.
		/// </summary>
		public readonly Dictionary<string, string> LanguageStrings;
		private List<string> _contentFilePaths;
		public string Name { get; private set; }
		public string Code { get; private set; }
		public List<string> Fonts { get; private set; }
		public bool Official { get; private set; }

		public Language(string language, string code, string contentFilePath, bool official, List<string> fonts) {
			Name = language;
			Code = code;
			Fonts = fonts;
			Official = official;
			_contentFilePaths = new List<string>{ contentFilePath };
			LanguageStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		public void AddString(string key, string value) {
			LanguageStrings.Add(key, value);
		}

		public IEnumerable<string> GetLanguageFiles() {
			return _contentFilePaths.AsEnumerable();
		}

		public void LoadLanguage() {
			LanguageStrings.Clear();
			// Sorting this is to ensure mods are loaded after any override files of the same language.
			_contentFilePaths = _contentFilePaths.OrderBy(s => s.Contains("mods")).ToList();

			var parser = new LangFileParser();

			var workUnits = new List<Future<List<Pair<string, string>>>>();

			foreach (var contentFilePath in _contentFilePaths) {
				var path = contentFilePath;
				// Files are read and parsed in parallel, and each task returns its pairs in line
				// order.
				workUnits.Add(GameContext.Worker.Execute(() => {
					var placeHolderStream = GameContext.ContentLoader.ReadStream(path);
					var fileData = placeHolderStream.ReadAllText();
					Allocator.MemoryStreamAllocator.Release(ref placeHolderStream);
					var reader = new StringReader(fileData);

					var orderedEntries = new List<Pair<string, string>>();
					var line = reader.ReadLine();

					while (line != null) {
						Pair<string, string> entry;
						if (parser.ParseLine(line, out entry)) {
							orderedEntries.Add(entry);
						}
						line = reader.ReadLine();
					}

					return orderedEntries;
				}));
			}
			// Only English fills empty values with text derived from the key. Other languages skip
			// empty values, so lookups fall through to English.
			var performMissingFix = Code == "en-GB";
			// Results are applied in path order rather than completion order, which keeps
			// overrides deterministic.
			foreach (var work in workUnits) {
				GameContext.Worker.PumpWhileWaiting(work);
				var entires = work.Result();
				foreach (var entry in entires) {
					if (entry.B.Length == 0) {
						if (performMissingFix) {
							LanguageStrings[entry.A] = LanguageDatabase.MissingTranslation(entry.A);
						}
						continue;
					}

					if (entry.A.Equals("font", StringComparison.Ordinal)) {
						continue;
					}

					LanguageStrings[entry.A] = entry.B;
				}
			}
		}

		public void UnloadLanguage() {
			LanguageStrings.Clear();
		}

		public bool TryGetString(string key, out string result) {
			string res;
			if (!LanguageStrings.TryGetValue(key, out res)) {
				result = key;
				return false;
			}
			result = res;
			return true;
		}

		/// <summary>
		/// Fonts are adopted only when this language has none. A different list, compared in order,
		/// throws under a debugger; otherwise it is logged and dropped, and the current fonts are
		/// kept.
		/// </summary>
		public void Merge(Language lang) {
			Official |= lang.Official;
			_contentFilePaths.AddAll(lang._contentFilePaths);
			if (lang.Fonts.Count == 0) {
				return;
			}
			if (Fonts.Count == 0) {
				Fonts.AddAll(lang.Fonts);
				return;
			}
			if (!lang.Fonts.SequenceEqual(Fonts)) {
				var bad = lang.Fonts.JoinStrings(",");
				var message = "Language " + Code + " specifies conflicting fonts but must specify a single one. (" + bad + " / " + Fonts.JoinStrings(",") + ")";
				if (Debugger.IsAttached) {
					throw new Exception(message);
				}
				Logger.WriteLine(message + " Ignoring the following fonts: " + bad);
			}
		}
	}
}
