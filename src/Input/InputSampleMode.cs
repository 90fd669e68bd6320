namespace Dornenor.Input {
	/// <summary>
	/// The device family the player used last; hints and translations follow it.
	/// </summary>
	public enum InputSampleMode {
		KeyboardMouse,
		Controller
	}
}
