/*
 * Builds delivery quests: Generate spawns one deliverable item from a treasure pool and picks
 * another villager with no quest as the target. It locks that target for quests before building
 * the definition. Restore rebuilds a saved definition from a blob.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;

namespace Dornenor.Activities
{
    public class DeliveryQuestDefinitionBuilder : IQuestDefinitionBuilder
    {
        public void Dispose() { }

        public QuestDefinition Generate(
            long id, 
            IDirectorUniverseFacade facade, 
            Villager v)
        {
            var item = GameContext.TreasureDatabase.SpawnUnique("dornenor.treasure.quest.Deliverables", 1, Season.None)[0];
            // If no other villager is free, Generate returns null before any lock is taken.
            var vil = v.Village.PickRandomOtherVillagerWithNoQuest(v);
            if (vil == null) return null;
            // The lock is taken before the definition exists; DeliveryQuestDefinition releases it
            // on completion, expiry or cleanup.
            vil.SetUnavailableForQuests(true);
            // Expiry is the current day number plus a random offset from RandomSource.Next(2).
            return new DeliveryQuestDefinition(
                id, 
                Kind(), 
                v.Id, 
                vil.Id, 
                vil.NameCode, 
                facade.DayNightCycle().Day + GameContext.RandomSource.Next(2),
                "dornenor.treasure.quest.Rewards",
                item.Item);
        }

        public string Kind()
        {
            return "dornenor.activities.DeliveryQuest";
        }

        public QuestDefinition Restore(Blob blob)
        {
            var def = new DeliveryQuestDefinition();
            def.Restore(blob);
            return def;
        }
    }
}
