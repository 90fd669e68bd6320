namespace Dornenor.Gfx {
	/// <summary>
	/// How a BVH file's axes map onto the game's: each letter pair names the source axis and its
	/// sign (P positive, N negative) that lands on X, Y and Z. Parsed by name from the "axismode"
	/// config value.
	/// </summary>
	public enum AxisMode {
		XPYPZP,
		XPZPYN
	}
}
