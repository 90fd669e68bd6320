/*
 * Swaps the definition of a villager in the speaker's village for another definition from the
 * database. It then resets the villager's outfit to that definition's initial outfit and records
 * whether a replacer tool may change it. Arguments are the villager code in bits[1] and the new
 * definition code in bits[2]. A villager absent from the village is skipped silently.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class ChangeVillagerDefinitionCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "changeVillagerDefinition";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            if (!api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager))
            {
                yield break;
            }
            // Get is used rather than TryGet because Verify has checked bits[2] whenever the
            // database exists.
            var definition = ServerContext.VillagerDefinitionDatabase.Get(bits[2]);
            villager.ChangeDefinition(definition);
            villager.OverrideOutfit(GameContext.CharacterDesignDatabase.GetCharacterOutfit(definition.InitialOutfit));
            // True only when the new definition names a non-empty replacer tool code.
            villager.SetDefinitionCanBeReplacedWithTool(!definition.ReplacerToolCode.IsNullOrEmpty());
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for changeVillagerDefinition. Needs: changingVillagerCode, villagerDefinition.");
            }
            // With no database loaded, Verify skips both code checks and passes once the count
            // check succeeds.
            if (ServerContext.VillagerDefinitionDatabase == null)
            {
                return;
            }
            VillagerDefinition _;
            if (!ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find villager for first argument. Was: " + bits[1]);
            }
            if (!ServerContext.VillagerDefinitionDatabase.TryGet(bits[2], out _))
            {
                throw new Exception("Unable to find villager definition for second argument. Was: " + bits[2]);
            }
        }
    }
}
