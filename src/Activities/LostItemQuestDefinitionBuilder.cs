/*
 * Creates lost-item quests. Generate draws one unique item from the lost-items treasure pool and
 * builds a quest for the villager using the current day and the rewards pool. Restore rebuilds a
 * saved quest through the parameterless constructor.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Activities {
	public class LostItemQuestDefinitionBuilder : IQuestDefinitionBuilder {
		public QuestDefinition Generate(long id, IDirectorUniverseFacade facade, Villager v) {
			var item = GameContext.TreasureDatabase.SpawnUnique("dornenor.treasure.quest.LostItems", 1, Season.None)[0];
			return new LostItemQuestDefinition(id, this.Kind(),
				v.Id, facade.DayNightCycle().Day, "dornenor.treasure.quest.Rewards", item.Item);
		}

		public string Kind() {
			return "dornenor.activities.LostItemQuest";
		}

		public QuestDefinition Restore(Blob blob) {
			var quest = new LostItemQuestDefinition();
			quest.Restore(blob);
			return quest;
		}

		public void Dispose() {

		}
	}
}
