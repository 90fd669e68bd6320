/*
 * Pairs the English and active languages so a key can be looked up in each one separately. A miss
 * returns false with the key as the result.
 */
namespace Dornenor.Translation {
	public sealed class TranslationMapper {
		private readonly Language _english;
		private readonly Language _translation;

		public TranslationMapper(Language english, Language translation) {
			_english = english;
			_translation = translation;
		}

		public bool TryGetEnglishString(string key, out string result) {
			return _english.TryGetString(key, out result);
		}

		public bool TryGetTranslatedString(string key, out string result) {
			return _translation.TryGetString(key, out result);
		}
	}
}
