namespace Dornenor.Input {
	/// <summary>
	/// Pad buttons and stick directions, named as in bindings files ("dornenor.gamePadAxis.&lt;Name&gt;").
	/// InputSampler keeps one state per member, indexed by value, so the values run 0..n-1 and
	/// no two names may share one (GamePadAxisHelper.Mapping.Add would throw). Each stick axis is
	/// split into two one-directional members.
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

		// Names the input code reads apart from the sampled ones above: the menu toggle, the
		// default of an empty pad query, the right stick press for absolute look, and the
		// left stick directions for double presses.
		A,
		Back,
		RightStick,
		LeftStickXLeft,
		LeftStickXRight,
		LeftStickYUp,
		LeftStickYDown
	}
}
