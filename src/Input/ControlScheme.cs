using System.Collections.Generic;

namespace Dornenor.Input {
	/// <summary>
	/// One set of bindings the player can pick: a preset loaded from a .scheme file, or the Custom
	/// and Default sets ControlBindings wraps on the fly. MappedLanguages holds the keyboard layout
	/// cultures (e.g. "fr-FR") for which the scheme is picked automatically.
	/// </summary>
	public class ControlScheme {
		public string Code;
		public HashSet<string> MappedLanguages;
		public Dictionary<GameLogicalButton, List<InputMapping>> GameLogicalMappings;
		public Dictionary<InterfaceLogicalButton, List<InputMapping>> InterfaceLogicalMappings;
	}
}
