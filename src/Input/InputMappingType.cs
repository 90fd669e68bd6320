namespace Dornenor.Input {
	/// <summary>
	/// The two groups of bindings the options screen shows.
	/// </summary>
	public enum InputMappingType {
		Gameplay,
		Interface
	}
}
