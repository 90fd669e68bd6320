namespace Dornenor.Input {
	/// <summary>
	/// The mouse buttons a binding can use, named as in bindings files ("dornenor.mouseAxis.&lt;Name&gt;").
	/// </summary>
	public enum MouseAxis {
		Left,
		Middle,
		Right,
		XButton1,
		XButton2
	}
}
