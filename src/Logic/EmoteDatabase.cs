/*
 * Keeps every loaded emote, indexed by code and, when one is set, by a case-insensitive short
 * code. Initialize clears the store, then starts building an EmoteConfiguration for each ".emote"
 * asset on the worker. On the calling thread it collects the results in asset order and rejects
 * duplicate codes and short codes. Only after all emotes are stored does it resolve sequence
 * references and register categories, because references can point to emotes loaded later.
 * GetEmotesByFilter turns each emote that passes the filters into an emote item for browsing
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Modding;
using Dornenor.Translation;
using Dornenor.Utilities;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Input;

namespace Dornenor.Logic
{
	public sealed class EmoteDatabase
	{
		public const string NoEmote = "dornenor.emote.None";
		public const string UseFailEmote = "dornenor.emote.UseFail";

		private readonly Dictionary<string, EmoteConfiguration> _definitions = new Dictionary<string, EmoteConfiguration>();
		/// <summary>
		/// Short codes match without regard to case, so "Wave" and "wave" clash as duplicates.
		/// </summary>
		private readonly Dictionary<string, EmoteConfiguration> _defsByShortCode = new Dictionary<string, EmoteConfiguration>(StringComparer.OrdinalIgnoreCase);
		private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();

		public EmoteConfiguration Get(string code)
		{
			EmoteConfiguration definition;
			if (!_definitions.TryGetValue(code, out definition))
			{
				Logger.WriteLine("Unknown emote: '" + code + "'");
				// Unknown codes are logged and fall back to "dornenor.emote.Wave"; this throws if
				// the wave emote itself is not loaded.
				return _definitions["dornenor.emote.Wave"];
			}

			return definition;
		}

		public bool TryGet(string code, out EmoteConfiguration emote) => _definitions.TryGetValue(code, out emote);

		public void GetEmotesByFilter(List<Item> outList, HashSet<string> categoryFilter, HashSet<string> colorFilter, HashSet<string> textFilter, Translation.TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool luckyBox)
		{
			var lang = ClientContext.LanguageDatabase;
			foreach (var kvp in _definitions)
			{
				var emote = kvp.Value;
				// Emotes that are not searchable are skipped unless ignoreSearchable is set.
				if (!emote.Searchable && !ignoreSearchable) continue;

				// An empty category filter lets everything through; otherwise a single shared
				// category is enough.
				if (categoryFilter.Count > 0)
				{
					bool hit = false;
					foreach (var cat in categoryFilter)
						if (emote.Categories.Contains(cat))
						{
							hit = true;
							break;
						}
					if (!hit)
						continue;
				}

				if (textFilter.Count > 0 && !_textMatcher.Match(textFilter, emote.Categories, catMap, emote.GetTranslatedName(lang)))
				{
					continue;
				}

				// An item of kind "dornenor.item.Emote" is built per emote, and the item's own
				// IncludeInFilter check then handles buyableOnly and luckyBox.
				var blob = BlobAllocator.Blob(true);
				blob.SetString("kind", "dornenor.item.Emote");
				blob.SetString("emote", emote.Code);
				var item = GameContext.ItemDatabase.SpawnItem(blob, null);
				Blob.Deallocate(ref blob);

				if (!item.IncludeInFilter(buyableOnly, luckyBox))
					continue;
				outList.Add(item);
			}
		}

		public bool TryGetByShortCode(string shortCode, out EmoteConfiguration config) => _defsByShortCode.TryGetValue(shortCode, out config);

		public void Dispose()
		{
			Clear();
		}

		private void Clear()
		{
			// Each configuration releases its components before the maps are emptied.
			foreach (var def in _definitions)
				def.Value.Dispose();
			_definitions.Clear();
			_defsByShortCode.Clear();
		}

		public void Initialize(bool revalidate)
		{
			// Clearing first makes Initialize safe to call again when emotes are reloaded.
			Clear();
			var coreBundleFileNames = GameContext.AssetBundleManager.FindByExtension(".emote");
			var tasks = new List<Future<EmoteConfiguration>>();
			foreach (var entry in coreBundleFileNames)
			{
				var entryCapture = entry;
				tasks.Add(GameContext.Worker.Execute(() =>
				{
					try
					{
						return new EmoteConfiguration(entryCapture, revalidate);
					}
					catch (Exception e)
					{
						// Failures are wrapped in ContentBuildException carrying the asset path.
						throw new ContentBuildException("Exception while processing emote: ", entryCapture, e);
					}
				}));
			}

			foreach (var task in tasks)
			{
				// Results are taken in task order while the worker is pumped, so duplicate
				// detection and the error message follow a fixed order.
				GameContext.Worker.PumpWhileWaiting(task);
				var emoteDefinition = task.Result();
				EmoteConfiguration existing;
				if (_definitions.TryGetValue(emoteDefinition.Code, out existing))
					throw new Exception(string.Format(CultureInfo.InvariantCulture, "Duplicate emote Code {0} found in {1} and {2}", emoteDefinition.Code, emoteDefinition.Source, existing.Source));
				_definitions.Add(emoteDefinition.Code, emoteDefinition);

				if (!emoteDefinition.ShortCode.IsNullOrEmpty())
				{
					if (_defsByShortCode.TryGetValue(emoteDefinition.ShortCode, out existing))
						throw new Exception(string.Format(CultureInfo.InvariantCulture, "Duplicate emote ShortCode {0} found in {1} and {2}", emoteDefinition.Code, emoteDefinition.Source, existing.Source));
					_defsByShortCode.Add(emoteDefinition.ShortCode, emoteDefinition);
				}
			}

			// Sequence references resolve only after every definition is in _definitions, so their
			// order in the asset list does not matter.
			foreach (var kvp in _definitions)
			{
				kvp.Value.Resolve();
			}

			foreach (var kvp in _definitions)
			{
				GameContext.CategoryDatabase.AddCategories(kvp.Value.Categories);
			}
		}

		public void Validate()
		{
			foreach (var kvp in _definitions)
				kvp.Value.Validate();
		}
	}
}
