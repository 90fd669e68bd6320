namespace Dornenor.Input {
	/// <summary>
	/// Pad buttons and stick directions, named as in bindings files ("dornenor.gamePadAxis.&lt;Name&gt;").
	/// InputSampler keeps one state per sampled member, indexed by value, so those values run
	/// 0..n-1. Each stick axis is split into two one-directional members. The names at the end
	/// share the value of a sampled member, so they read the same state.
	/// </summary>
	public enum GamePadAxis {
		ButtonA,
		ButtonB,
		ButtonX,
		ButtonY,
		ButtonLeftTrigger,
		ButtonRightTrigger,
		ButtonLeftShoulder,
		ButtonRightShoulder,
		ButtonBack,
		ButtonStart,
		ButtonDPadUp,
		ButtonDPadDown,
		ButtonDPadLeft,
		ButtonDPadRight,
		ButtonLeftStick,
		ButtonRightStick,
		LeftStickUp,
		LeftStickDown,
		LeftStickLeft,
		LeftStickRight,
		RightStickUp,
		RightStickDown,
		RightStickLeft,
		RightStickRight,

		// Other names the input code reads for sampled members: the menu toggle, the default
		// of an empty pad query, the right stick press for absolute look, and the left stick
		// directions for double presses.
		A = ButtonA,
		Back = ButtonBack,
		RightStick = ButtonRightStick,
		LeftStickXLeft = LeftStickLeft,
		LeftStickXRight = LeftStickRight,
		LeftStickYUp = LeftStickUp,
		LeftStickYDown = LeftStickDown
	}
}
