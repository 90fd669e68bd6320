/*
 * Builds an item definition from a configuration blob. It reads a required code, an optional kind,
 * a set of categories and a searchable flag. Then each registered component builder whose key
 * appears in the blob attaches a component. Item-level builders receive this configuration along
 * with their sub-blob, while general builders receive only the sub-blob.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Translation;

namespace Dornenor.Items
{
	public class BaseItemConfiguration
	{
		public string Code { get; protected set; }
		public string Kind { get; protected set; }
		public HashSet<string> Categories { get; protected set; }
		public Components Components { get; protected set; }

		public bool Searchable;

		public BaseItemConfiguration(Blob config, bool revalidate)
		{
			Components = new Components();
			Code = config.GetString("code");
			// A missing or empty code throws, because the code is the base of the translation keys
			// built below.
			if (Code.IsNullOrEmpty()) {
				throw new Exception();
			}

			Kind = config.GetString("kind");

			// Every definition built here starts in "all" and "item"; listed categories are added,
			// and duplicates collapse in the set.
			Categories = new HashSet<string> { "all" , "item"};
			foreach (var category in config.FetchList("categories")) {
				Categories.Add(category.GetString());
			}

			// Searchable defaults to true unless the blob sets it.
			Searchable = config.GetBool("searchable", true);

			foreach (var builder in GameContext.ItemComponentBuilders) {
				Blob sub;
				if (config.TryGetBlob(builder.Key, out sub)) {
					Components.SetTypeless(builder.Value.Instance(this, sub));
				}
			}

			foreach (var builder in GameContext.GeneralComponentBuilders) {
				Blob sub;
				if (config.TryGetBlob(builder.Key, out sub)) {
					Components.SetTypeless(builder.Value.Instance(sub));
				}
			}
		}

		public virtual void Dispose()
		{
			if (Components != null) {
				Components.Dispose();
				Components = null;
			}
		}

		/// <summary>
		/// Leaves Code, Kind and Components unset, which is why Dispose checks Components for null.
		/// </summary>
		public BaseItemConfiguration()
		{
			Categories = new HashSet<string> { "all", "item" };
		}

		public string GetTranslatedName(LanguageDatabase lang)
		{
			// A code "foo" looks up "foo.name"; the description uses "foo.description".
			return lang.GetTranslationString(Code + ".name");
		}

		public string GetTranslatedDescription(LanguageDatabase lang)
		{
			return lang.GetTranslationString(Code + ".description");
		}
	}
}
