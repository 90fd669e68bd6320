/*
 * Finds every .lang file, builds one Language per code and picks the active one. Initialize must
 * run before any lookup. It reads only the header keys of each file on worker threads, merges
 * files that share a code, requires en-GB and loads it fully, gathers fonts, autodetects a
 * language on the first run, and then loads the active language. Lookups try the active language,
 * then English, and finally generate text from the key and add it to English. English stays
 * loaded, and only other languages are loaded or unloaded when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Translation {
	public sealed class LanguageDatabase {
		// must reside in SYSTEM32, eg: [C:/Windows/System32/Kernel32.dll]
		const uint MUI_LANGUAGE_NAME = 0x8; // MUI_LANGUAGE_ID = 0x4 / MUI_LANGUAGE_NAME = 0x8
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool GetUserPreferredUILanguages(uint dwFlags, out uint pulNumLanguages, StringBuilder pwszLanguagesBuffer, ref uint pcchLanguagesBuffer);
		
		public readonly Dictionary<string, Language> _languages;
		private readonly LangFileParser _parser;
		private readonly List<string> _fonts;
		private Language _activeLanguage;

		/// <summary>
		/// English is the final fallback for every lookup and the only language that receives
		/// generated entries.
		/// </summary>
		private Language _english;

		public LanguageDatabase() {
			_languages = new Dictionary<string, Language>();
			_parser = new LangFileParser();
			_fonts = new List<string>();
		}

		/// <summary>
		/// Writes code to display name, official languages first and then by code. Unofficial names
		/// get " (*)" appended.
		/// </summary>
		public void GetAvailableLanguagesData(Blob blob) {
			var sorterd = _languages.ToList();
			sorterd.Sort((a, b) => {
				var officalCompare = -a.Value.Official.CompareTo(b.Value.Official);
				if (officalCompare != 0) {
					return officalCompare;
				}
				return( a.Key.CompareTo(b.Key));
			});
			foreach (var lang in sorterd) {
				blob.SetString(lang.Key, lang.Value.Name + (lang.Value.Official ? "" : " (*)"));
			}
		}

		/// <summary>
		/// Always adds the generated value to English in memory, so the next lookup finds it. With
		/// a debugger attached it also appends "key=value" to the English source file on disk.
		/// Dictionary.Add throws if English already has the key.
		/// </summary>
		public void AppendMissingStringToEnglishFile(string key) {
			var value = MissingTranslation(key);
			_english.AddString(key, value);
			if (!Debugger.IsAttached) {
				return;
			}

			if (String.IsNullOrEmpty(key)) {
				throw new Exception("Cannot translation empty text.");
			}

			var englishLangPath = "dornenor/DornenorTranslations/en-GB/en_GB.lang";
			StringBuilder englishSb;
			using (var englishStream = GameContext.ContentLoader.ReadStream(englishLangPath)) {
				englishSb = new StringBuilder(englishStream.ReadAllText());
				englishSb.AppendLine();
				englishSb.Append(key);
				englishSb.Append('=');
				englishSb.Append(value);
			}

			var diskPath = GameContext.AssetBundleManager.DiskFilePath(englishLangPath);
			AtomicFile.WriteText(diskPath, englishSb.ToString(), null);
			Console.WriteLine("Added line " + key + " to English translation file");
		}

		/// <summary>
		/// Derives display text from a key. For "item.ironSword.name" it drops ".name", keeps the
		/// last segment "ironSword" and splits the camel case into "iron Sword". Keys ending in
		/// ".description" give an empty string.
		/// </summary>
		public static string MissingTranslation(string key) {
			var entry = key;
			if (entry.EndsWith(".name")) {
				entry = entry.Substring(0, entry.Length - 5);
			}
			if (entry.EndsWith(".description")) {
				return "";
			}

			var index = entry.LastIndexOf('.');
			if (index != -1) {
				entry = entry.Substring(index + 1);
			}
			index = 1;
			while (index < entry.Length) {
				// A space goes before an upper-case letter that follows a lower-case one. The
				// inserted space is not lower case, so the shifted letter is not split a second
				// time.
				if (char.IsUpper(entry, index) && char.IsLower(entry, index -1)) {
					entry = entry.Substring(0, index) + " " + entry.Substring(index);
				}
				index++;
			}
			return entry;
		}

		public string GetTranslationString(string key) {
			string str;
			if (!_activeLanguage.TryGetString(key, out str)) {
				if (!_english.TryGetString(key, out str)) {
					AppendMissingStringToEnglishFile(key);
					str = MissingTranslation(key);
				}
			}
			return str;
		}

		public bool ContainsTranslationKey(string key) {
			string res;
			return (_activeLanguage.TryGetString(key, out res) || _english.TryGetString(key, out res));
		}

		public List<string> GetActiveFontPaths() {
			return _activeLanguage.Fonts;
		}

		public List<string> GetAllFontPaths() {
			return _fonts;
		}

		/// <summary>
		/// Throws for an unknown code. English is never unloaded or reloaded here.
		/// </summary>
		public void SetActiveLanguage(string language) {
			Language here;
			if (!_languages.TryGetValue(language, out here)) {
				throw new Exception("No such language: " + language);
			}
			if (_activeLanguage != _english) {
				_activeLanguage.UnloadLanguage();
			}
			_activeLanguage = here;
			if (_activeLanguage != _english) {
				_activeLanguage.LoadLanguage();
			}
		}

		public TranslationMapper GetCategoryTranslationMapper() {
			return new TranslationMapper(_english, _activeLanguage);
		}

		public void Initialize(bool validate) {
			_languages.Clear();
			_fonts.Clear();
			var files = GameContext.AssetBundleManager.FindByExtension(".lang");
			var workUnits = new List<Future<Language>>();
			foreach (var file in files) {
				// The following loop copies 'file' var to a new var 'fileCapture' for the closure.
				var fileCapture = file;
			    // Each task reads one file and returns a Language that holds only its header data
			    // and path. Its strings are read later by LoadLanguage.
			    workUnits.Add(GameContext.Worker.Execute(() => {
				    try {
					    Stream reader = GameContext.ContentLoader.ReadStream(fileCapture);
					    var sr = new StreamReader(reader);
					    var line = sr.ReadLine();
					    string language=null;
					    string code = null;
					    var fonts = new List<string>();
					    var empty = true;
					    var official = false;
					    while (line != null) {
						    if (empty && !line.IsNullOrEmpty()) {
							    empty = false;
						    }
						    // Only lines that start exactly with these header keys are parsed. The
						    // prefix test is ordinal and runs on the untrimmed line.
						    if (!line.StartsWith("language=", StringComparison.Ordinal) && !line.StartsWith("language.code=", StringComparison.Ordinal) && !line.StartsWith("font=", StringComparison.Ordinal) && !line.StartsWith("language.official=", StringComparison.Ordinal)) {
							    line = sr.ReadLine();
							    continue;
						    }
						    Pair<string, string> entry;
						    if (!_parser.ParseLine(line, out entry)) {
							    line = sr.ReadLine();
							    continue;
						    }
						    if (entry.B.Length != 0) {
							    if (entry.A.Equals("language", StringComparison.Ordinal)) {
								    language = entry.B;
							    } else if (entry.A.Equals("language.code", StringComparison.Ordinal)) {
								    code = entry.B;
							    } else if (entry.A.Equals("language.official", StringComparison.Ordinal)) {
								    // bool.Parse throws for anything other than true or false; the
								    // catch below wraps that error with the file path.
								    official = bool.Parse(entry.B);
							    } else if (entry.A.Equals("font", StringComparison.Ordinal)) {
								    foreach (var newFont in entry.B.Split(commaSeperator, StringSplitOptions.RemoveEmptyEntries)) {
									    fonts.Add(newFont);
								    }
							    }
						    }
						    line = sr.ReadLine();
					    }
					    if (empty) {
						    throw new Exception("Language file " + fileCapture + " is empty");
					    }
					    if (language == null) {
						    throw new Exception("Language file " + fileCapture + " does not specify the Language string");
					    }
					    if (code == null) {
						    throw new Exception("Language file " + fileCapture + " does not specify the Language code");
					    }

					    return new Language(language, code, fileCapture, official, fonts);
				    } catch (Exception e) {
					    throw new Exception("Exception while processing .lang file: " + fileCapture, e);
				    }
				}));
			}
			// Results are taken in file order. The first file for a code becomes the Language, and
			// later files merge into it, which also sets the order in which its content files
			// load.
			foreach (var work in workUnits) {
				GameContext.Worker.PumpWhileWaiting(work);
				var lang = work.Result();
				Language preExistingLanguage;
				if (_languages.TryGetValue(lang.Code, out preExistingLanguage)) {
					preExistingLanguage.Merge(lang);
				} else {
					_languages.Add(lang.Code, lang);
				}
			}

			// en-GB must exist. Its strings are loaded once here and stay loaded.
			if (!_languages.TryGetValue("en-GB", out _english)) {
				throw new Exception("Default en-GB language not found.");
			}
			_english.LoadLanguage();
			// A missing English font always throws, whatever validate says.
			foreach (var font in _english.Fonts) {
				if (!GameContext.AssetBundleManager.ContainsResource(font)) {
					throw new Exception("Language " + _english.Code + " using is missing font: " + font);
				}
				if (!_fonts.Contains(font)) {
					_fonts.Add(font);
				}
			}
			var fontCount = 0;
			bool gotFont;
			// Collects fonts round-robin: pass k takes the k-th font of every language and adds it
			// if the resource exists and is not yet listed, so first choices come before second
			// choices. The loop stops after a pass in which no language had a k-th font.
			do {
				gotFont = false;
				foreach (var lang in _languages) {
					if (fontCount < lang.Value.Fonts.Count) {
						gotFont = true;
						var font = lang.Value.Fonts[fontCount];
						if (!_fonts.Contains(font) && GameContext.AssetBundleManager.ContainsResource(font)) {
							_fonts.Add(font);
						}
					}
				}
				fontCount++;
			} while (gotFont);
			foreach (var lang in _languages) {
				// Fonts not collected above are missing resources. They throw when validating or
				// debugging; otherwise they are removed, and i steps back to check the element
				// that shifted into place.
				for (var i = 0; i < lang.Value.Fonts.Count; i++) {
					if (!_fonts.Contains(lang.Value.Fonts[i])) {
						if (validate || Debugger.IsAttached) {
							throw new Exception("Language " + lang.Key + " using is missing font: " + lang.Value.Fonts[i]);
						}
						Logger.WriteLine("Language " + lang.Key + " using is missing font: " + lang.Value.Fonts[i] + " removing font reference.");
						lang.Value.Fonts.RemoveAt(i);
						i--;
					}
				}
			}

			// default to language-resolve on first app run
			if (!Constants.LanguageAutodetected) {
				var buffer = new StringBuilder();
				uint languageCount = 0;
				uint bufferSize = 0;
				var userPreferredLanguages = new List<string>(); // languages as defined by user in Windows 10; Control Panel -> Clock, Language and Region -> Language
				// The first call passes a null buffer to get the needed size. The second call
				// fills the buffer.
				// Kernel32 has the preferred list only on Windows; elsewhere the installed UI culture stands for it.
				if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
					if (!String.IsNullOrEmpty(System.Globalization.CultureInfo.InstalledUICulture.Name)) userPreferredLanguages.Add(System.Globalization.CultureInfo.InstalledUICulture.Name);
				} else if (GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out languageCount, null, ref bufferSize)) {
					buffer.EnsureCapacity((int)bufferSize);
					if (GetUserPreferredUILanguages(MUI_LANGUAGE_NAME, out languageCount, buffer, ref bufferSize)) {
						// The buffer holds null-separated names, which can leave empty entries. They
						// are dropped, since an empty entry would match any code (IndexOf("") returns 0).
						var userLanguagesFromWindows = buffer.ToString().Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (var lang in userLanguagesFromWindows) {
							userPreferredLanguages.Add(lang);
						}
					} else {
						Console.WriteLine("Error reading preferred UI languages, defaulting to English.");
					}
				} else {
					Console.WriteLine("Error reading preferred UI languages, defaulting to English.");
				}

				// Candidates are official codes that contain a preferred name or are contained in
				// one. "de" matches "de-DE", but "en-US" does not match "en-GB".
				var availablePreferredLanguages = _languages
					.Where(x => x.Value.Official)
					.Select(x => x.Key)
					.Where(langOption => userPreferredLanguages.Any(prefLang =>
						langOption.IndexOf(prefLang, StringComparison.Ordinal) > -1 || prefLang.IndexOf(langOption, StringComparison.Ordinal) > -1))
					.ToList();
				
				if (availablePreferredLanguages.Count > 0) {
					// The longest matching code wins. On equal length, the later candidate
					// replaces the earlier one.
					var selectedLanguage = availablePreferredLanguages
						.Aggregate("", (max, current) => max.Length > current.Length ? max : current);
					Constants.Language = selectedLanguage;
					Console.WriteLine("Language " + selectedLanguage + " selected as best match. Setting as initial language.");
				} else {
					Console.WriteLine("No matching languages from user preferred languages, defaulting to English.");
				}
			}

			// Refresh the language data so correct default text is displayed on loading first screen.
			if (!_languages.TryGetValue(Constants.Language, out _activeLanguage)) {
				// An unknown saved code falls back to English and is overwritten.
				Console.WriteLine("Invalid language set in language file, defaulting to English.");
				Constants.Language = "en-GB";
			}
			// Looked up again because the failed TryGetValue leaves _activeLanguage null.
			_activeLanguage = _languages[Constants.Language];
			if (_activeLanguage != _english) {
				_activeLanguage.LoadLanguage();
			}
			
			// Set even when nothing matched, so detection does not repeat while the flag stays
			// true.
			Constants.LanguageAutodetected = true;
		}

		private static readonly char[] commaSeperator = { ',' };
    }
}
