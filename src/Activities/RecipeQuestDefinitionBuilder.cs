/*
 * Creates recipe quests that ask for one copy of a food the villager likes, and rebuilds saved
 * quests through Restore on a parameterless instance.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Regards;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Activities {
	public class RecipeQuestDefinitionBuilder : IQuestDefinitionBuilder {
		public QuestDefinition Generate(long id, IDirectorUniverseFacade facade, Villager v) {
			var items = new[] {new ItemStack()};
			var concept = v.PickRandomLike(FoodConcept.KindCode);
			if (!concept.HasValue) return null; //no regards or none that are food related
			var foodConcept = concept.Value.Concept as FoodConcept;
			// A like whose concept is not a FoodConcept also yields no quest.
			if (foodConcept == null) return null;
			// A clone of the liked food, in a stack of 1, becomes the requested item.
			items[0] = new ItemStack(foodConcept.Food.Clone(null), 1);
			// The current day is passed as the expiry argument, alongside the shared quest rewards
			// pool.
			return new RecipeQuestDefinition(id, this.Kind(), v.Id, facade.DayNightCycle().Day, "dornenor.treasure.quest.Rewards", items);
		}

		public void Dispose() {}
		
		public string Kind() {
			return "dornenor.activities.RecipeQuest";
		}

		public QuestDefinition Restore(Blob blob) {
			var quest = new RecipeQuestDefinition();
			quest.Restore(blob);
			return quest;
		}
	}
}
