/*
 * Helpers for the Season flags enum: a mask of all four seasons, a flag test, conversion from a
 * bit index, code strings for single seasons, and case-insensitive parsing.
 */
using System;

namespace Dornenor.Logic
{
	public static class SeasonHelper
	{
		public const Season AllSeasons = Season.Spring | Season.Summer | Season.Autumn | Season.Winter;

		public static bool HasFlag(Season value, Season flag)
		{
			// True only when every bit of flag is set in value, so a flag of Season.None is always
			// true.
			return (value & flag) == flag;
		}
		
		public static Season FromInt(this int value)
		{
			// The argument is a bit index: 0 gives 1, 2 gives 4, 3 gives 8.
			return (Season)(int)Math.Pow(2, value);
		}

		public static string GetCode(this Season season)
		{
			switch(season)
			{
				case Season.None: return "dornenor.season.None";
				case Season.Spring: return "dornenor.season.Spring";
				case Season.Summer: return "dornenor.season.Summer";
				case Season.Autumn: return "dornenor.season.Autumn";
				case Season.Winter: return "dornenor.season.Winter";
				// Only single values are matched, so combined masks such as AllSeasons throw.
				default: throw new ArgumentOutOfRangeException("season");
			}
		}

		public static Season FromString(string s)
		{
			// Enum.Parse here ignores case, accepts comma-separated names for combinations, and
			// throws on an unknown name.
			return (Season)Enum.Parse(typeof(Season), s, true);
		}
	}
}
