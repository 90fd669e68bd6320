/*
 * Resolves an item from itemType and itemCode and equips it on the speaker, not the player. An
 * unregistered item leaves the speaker's equipment unchanged. Verify checks the two arguments and
 * resolves the item ahead of time.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class SpawnAndEquipItemCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "spawnAndEquipItem"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var item = DialogueCommandsManager.SpawnItem(bits, false);

            if (item == Item.NullItem) //Not registered in item database, do nothing.
            {
                yield break;
            }

            // Happens instantly; no emote or timestep is yielded.
            api.Speaker.EquipItem(item);
            
            yield break;
            
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for spawnAndEquipItem. Needs: itemType, itemCode.");
            }
            DialogueCommandsManager.SpawnItem(bits, true);
        }
    }
}
