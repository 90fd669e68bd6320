namespace Dornenor.Input {
	/// <summary>
	/// A ScanCode, MouseAxis or GamePadAxis value cast to one type, so the hint tables of all
	/// three sources can share one key type. It has no members of its own; the source of the
	/// mapping tells which enum the value belongs to.
	/// </summary>
	public enum InputAxisCode {
	}
}
