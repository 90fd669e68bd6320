/*
 * Returns the translated label for each input mapping category by asking the client's language
 * database for a fixed key. Any other value throws ArgumentOutOfRangeException naming the
 * parameter.
 */
using System;

namespace Dornenor.Input {
	public static class InputMappingTypeHelper {
		public static string GetTranslationString(InputMappingType value) {
			switch (value) {
				case InputMappingType.Gameplay:
					return ClientContext.LanguageDatabase.GetTranslationString("options.keyBindings.gameplay");
				case InputMappingType.Interface:
					return ClientContext.LanguageDatabase.GetTranslationString("options.keyBindings.interface");
				default:
					throw new ArgumentOutOfRangeException("value", value, null);
			}
		}
	}
}
