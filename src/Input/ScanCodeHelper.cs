/*
 * Builds, once in the static constructor, tables that map each ScanCode value to its enum name and
 * to a translation key made of a fixed prefix plus that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dornenor.Input
{
	public static class ScanCodeHelper
	{
		public static readonly Dictionary<ScanCode, string> Mapping = new Dictionary<ScanCode, string>();
		public static readonly Dictionary<ScanCode, string> TranslationKeys = new Dictionary<ScanCode, string>();

		public static string[] Names = Enum.GetNames(typeof(ScanCode));
		public static ScanCode[] Values = (from object value in Enum.GetValues(typeof(ScanCode)) select (ScanCode)value).ToArray();

		static ScanCodeHelper()
		{
			for (var i = 0; i < Names.Length; i++)
			{
				Mapping.Add(Values[i], Names[i]);
				TranslationKeys[Values[i]] = "dornenor.scanCode." + Names[i];
			}
		}

		public static string GetTranslationKey(ScanCode scanCode)
		{
			// A ScanCode missing from the table throws KeyNotFoundException.
			return TranslationKeys[scanCode];
		}
	}
}
