/*
 * Seasons as bit flags, so one value can hold several; None is zero.
 */
using System;

namespace Dornenor.Logic {
	[Flags]
	public enum Season {
		None = 0,
		Spring = 1,
		Summer = 2,
		Autumn = 4,
		Winter = 8
	}
}
