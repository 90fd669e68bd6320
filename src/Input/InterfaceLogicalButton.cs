namespace Dornenor.Input {
	/// <summary>
	/// The actions of the menus and screens. Bindings refer to them by name
	/// ("dornenor.interfaceLogicalButton.&lt;Name&gt;"); InterfaceLogicalButtonHelper must list
	/// every member.
	/// </summary>
	public enum InterfaceLogicalButton {
		Enter,
		Up,
		Down,
		Left,
		Right,
		Back,
		Accept,
		ScrollUp,
		ScrollDown,
		ScrollLeft,
		ScrollRight,
		Previous,
		Next,
		PreviousTab,
		NextTab,
		TabUp,
		TabDown,
		Reset,
		Tab1,
		Tab2,
		Tab3,
		Tab4,
		Tab5
	}
}
