/*
 * Sets or clears the recipe that the player's recipe book treats as active. The presence of a
 * "remove" key alone clears it, whatever its value. Otherwise the recipe named by "code" is looked
 * up and set, and the "recipeOverlay" achievement is registered.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class SetActiveRecipeCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "setActiveRecipe";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var remove = config.Contains("remove");
            if (remove)
            {
                entity.RecipeBook.SetActiveRecipe(null);
                return;
            }

            var code = config.GetString("code");
            var recipe = GameContext.RecipeDatabase.GetRecipeDefinition(code);
            entity.RecipeBook.SetActiveRecipe(recipe);
            entity.Achievements.RegisterMiscAchievement("recipeOverlay");
        }
    }
}
