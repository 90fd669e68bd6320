using System;

namespace Dornenor.Input {
	/// <summary>
	/// The device family a binding reads. Flags, so a query can allow keyboard and mouse together;
	/// every member needs its own section in controlHintContexts.config.
	/// </summary>
	[Flags]
	public enum InputMappingSource {
		Keyboard = 1,
		Mouse = 2,
		Controller = 4
	}
}
