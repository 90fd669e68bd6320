/*
 * Creates recipe items, restoring a spare RecipeItem in place when offered. The config argument
 * only reaches that reuse path, since new items take their configuration from the recipe.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Items
{
	internal sealed class RecipeItemBuilder : IItemBuilder
	{
		public void Load()
		{
			Renderer = new RecipeItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare)
		{
			if (spare is RecipeItem) {
				((RecipeItem)spare).Restore(config, blob);
				return spare;
			}
			return new RecipeItem(this, blob);
		}

		public string Kind()
		{
			return "dornenor.item.Recipe";
		}

		public void Dispose()
		{
		}

		public ItemRenderer Renderer { get; private set; }
	}
}
