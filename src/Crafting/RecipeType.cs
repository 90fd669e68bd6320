namespace Dornenor.Crafting {
	/// <summary>
	/// Which recipe book a recipe belongs to; content names it in the recipe's "type" field
	/// (any letter case).
	/// </summary>
	public enum RecipeType {
		Crafting,
		Cooking,
	}
}
