/*
 * Bit flags that tune tile access, such as previewing, ignoring entities or waiting synchronously,
 * combined with bitwise OR.
 */
using System;

namespace Dornenor.Items {
	[Flags]
	public enum TileAccessFlags {
		/// <summary>
		/// None is the bit 1, not zero, so a zero value matches no named member.
		/// </summary>
		None = 1,
		Preview = 2,
		IgnoreEntities = 4,
		IgnorePlacementConstraints = 8,
		OverrideUnbreakable = 16,
		SynchronousWait = 32,
		SuppressChangedChunkSubscription = 64,
		CheckTotemProtection = 128,
		NotifyPlayerOnTotemProtection = 256,
		SynchronousWaitDontThrow = 512,
		CheckEntities = 1024,
		TileBehaviorCall = 8192,
		IgnoreUnloaded = 16384
	}
}
