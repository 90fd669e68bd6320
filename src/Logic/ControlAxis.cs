/*
 * Input axes and buttons for moving, looking, main and alt actions, jumping, sneaking and cycling.
 */
namespace Dornenor.Logic {
	public enum ControlAxis {
		MoveForward,
		MoveBackward,
		MoveLeft,
		MoveRight,
		LookVerticalOffset,
		LookHorizontalOffset,
		Main,
		Alt,
		Jump,
		Sneak,
		Next,
		Previous,
	}
}
