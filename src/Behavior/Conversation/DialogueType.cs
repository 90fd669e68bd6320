namespace Dornenor.Behavior.Conversation {
	/// <summary>
	/// The kind of a dialogue pool, as named by the "type" of a .dialoguepool file.
	/// </summary>
	public enum DialogueType {
		General,
		Leaving,
		Weather,
		Theft,
		Unique,
		Personality,
		Roomie,
		Job,
		WorkPlaceMissing,
		Unemployed,
		GiveItem,
		Quest,
		Festival
	}
}
