/*
 * Player status effects as bit flags, so several can be active at once; there is no zero member.
 */
using System;

namespace Dornenor.Player {
	[Flags]
	public enum PlayerStatusEffects {
		Swift = 1,
		Sleepy = 2,
		Exhausted = 4,
		Jumpy = 8,
		Lucky = 16,
		Unlucky = 32,
		Transformed = 64,
	}
}
