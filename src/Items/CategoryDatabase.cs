/*
 * Stores category codes with their translation keys and looks those keys up. Initialize must run
 * first; until then the dictionary is null, so AddCategories and lookups would fail.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Items{
	/// <summary>
	/// Maps category codes to translation keys of the form "dornenor.category.&lt;code&gt;"; for
	/// "ball", that is "dornenor.category.ball".
	/// </summary>
	public sealed class CategoryDatabase {
		private Dictionary<string, Category> _categories;

		public void Initialize() {
			_categories = new Dictionary<string, Category>();
		}

		public void AddCategories(HashSet<string> categoryCodes){
			foreach(var category in categoryCodes) {
				// Setting by index means adding a code again replaces its entry instead of
				// throwing.
				_categories[category] = new Category(
					category,
					$"dornenor.category.{category}"
				);
			}
		}

		public string GetCategoryTranslationCode(string category){
			if(_categories.TryGetValue(category, out var ret))
				return ret.TranslationCode;
			// An unregistered code throws ArgumentException rather than returning null or a
			// default key.
			throw new System.ArgumentException($"Unknown category code: {category}");
		}

		private class Category{
			public string TranslationCode {get;private set;}
			public string CategoryCode {get;private set;}

			public Category(string categoryCode, string translationCode){
				CategoryCode = categoryCode;
				TranslationCode = translationCode;
			}
		}
	}
}
