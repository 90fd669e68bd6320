namespace Dornenor.Input {
	/// <summary>
	/// The actions of play that a key, mouse button or pad button can be bound to. Bindings and
	/// notifications refer to them by name ("dornenor.gameLogicalButton.&lt;Name&gt;") or by value,
	/// so a new member goes at the end, and GameLogicalButtonHelper must list it.
	/// </summary>
	public enum GameLogicalButton {
		Forward,
		Backward,
		Left,
		Right,
		Previous,
		Next,
		DropItem,
		Sneak,
		Sprint,
		Jump,
		Esc,
		Main,
		Alt,
		Inventory,
		InventoryDirect,
		Journal,
		SwapCameraMode,
		Chat,
		ChatCommands,
		PickItem,
		SwitchItem,
		Map,
		PlayerList,
		Slot1,
		Slot2,
		Slot3,
		Slot4,
		Slot5,
		Slot6,
		Slot7,
		Slot8,
		Slot9,
		Slot10
	}
}
