/*
 * Debug command that sets a Yarn dialogue variable kept per villager inside the calling player's
 * persistent storage. It takes the villager name, the variable name and the value from bits[1..3].
 * The storage key comes from a villager present in the village, or else from the villager
 * definition. The value is tried in order as a double, a Truthiness bool and the literal null
 * (which deletes the variable), and anything else is stored as a string. A value beginning with
 * "{" is read as item JSON and spawned as an item stack instead.
 */
using System;
using System.Text;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class SetDialogueVariableCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "setVillagerDialogueVar";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.returnhome.description";
            }
        }

        public bool Public
        {
            get
            {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            // Four elements are needed: villager name at bits[1], variable at bits[2] and value at
            // bits[3].
            if (bits.Length < 4)
            {
                responseParams = new object[0];
                return "commands.NotEnoughArgs";
            }

            EntityId connectionEntityId = connection.ConnectionEntityId;
            Entity player;
            // The connection's entity id is not checked for null here; a failed TryGetEntity
            // covers that case.
            if (!api.TryGetEntity(connectionEntityId, out player))
            {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }
            if (player.PlayerEntityLogic == null)
            {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            string dialogueStoreString;

            Dornenor.Behavior.Villager villager;
            // A villager present in the village supplies its own storage string; otherwise the
            // definition database is tried, so villagers absent from the village can still be
            // targeted.
            if (!ServerContext.VillageDirector.Village.TryGetVillagerByName(bits[1], out villager))
            {
                Dornenor.Behavior.VillagerDefinition villagerDef;
                if (!ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out villagerDef))
                {
                    responseParams = new object[0];
                    return "commands.novillagerbyname";
                }

                dialogueStoreString = villagerDef.DialogueStoreLocation;
                // An empty DialogueStoreLocation falls back to the definition's Name as the
                // storage key.
                if (dialogueStoreString.IsNullOrEmpty())
                {
                    dialogueStoreString = villagerDef.Name;
                }
            }
            else
            {
                dialogueStoreString = villager.GetDialogueStorageString();
            }

            var storage = player.PlayerEntityLogic.Storage;
            // Variables live under persistent, then the villager's storage key, then yarnVariables
            // in the player's storage blob.
            var dialogueVars = storage.Get().FetchBlob("persistent").FetchBlob(dialogueStoreString).FetchBlob("yarnVariables");
            // The world is marked cheated before the value is parsed, so even a value that fails
            // as item JSON counts.
            api.Facade().SetCheated();
            var variable = bits[2].Trim();
            var setValue = bits[3].Trim();
            double setDoubleValue;

            // The order of checks matters: text such as "3.5" is stored as a double and never
            // reaches the bool or null checks.
            if (double.TryParse(setValue, out setDoubleValue))
            {
                dialogueVars.SetDouble(variable, setDoubleValue);
                responseParams = new object[0];
                return "commands.success";
            }

            bool setBoolValue;
            if (Truthiness.TryParse(setValue, out setBoolValue))
            {
                dialogueVars.SetBool(variable, setBoolValue);
                responseParams = new object[0];
                return "commands.success";
            }

            // The literal null, in any letter case, deletes the variable instead of storing it.
            if (setValue.ToLowerInvariant() == "null")
            {
                dialogueVars.Delete(variable);
                responseParams = new object[0];
                return "commands.success";
            }
            string setString;
            // The checks above use only the trimmed bits[3]; this rejoin of everything from
            // bits[3] on with single spaces matters only for the string and JSON paths, so bits
            // [cmd, Ann, mood, very, happy] give "very happy".
            if (bits.Length > 4)
            {
                var builder = new StringBuilder();
                for (var i = 3; i < bits.Length; i++)
                {
                    if (i != 3) builder.Append(" ");
                    builder.Append(bits[i]);
                }
                setString = builder.ToString();
            }
            else setString = bits[3];

            // The JSON text is read into a pooled blob, which is deallocated on both the throw
            // path and the normal path; this branch returns without writing to dialogueVars.
            if (setValue.StartsWith("{"))
            {
                responseParams = new object[0];
                var itemBlob = BlobAllocator.Blob(true);
                itemBlob.ReadJson(setString);
                ItemStack itemStack;
                try
                {
                    itemStack = GameContext.ItemDatabase.SpawnItemStackOrThrow(itemBlob, null);
                }
                catch (Exception ex)
                {
                    Blob.Deallocate(ref itemBlob);
                    Logger.LogUnimportantException("Failed to spawn an item from command. Blob: " + itemBlob, ex);
                    return "commands.spawnItem.notFound";
                }
                Blob.Deallocate(ref itemBlob);
                if (itemStack.IsNull() || itemStack.Equals(ItemStack.Null))
                {
                    Logger.WriteLine("Failed to spawn an item from command. Blob: " + itemBlob);
                    return "commands.spawnItem.notFound";
                }

                return "commands.success";
            }

            // A value that reaches here is stored using the rejoined text rather than the trimmed
            // setValue.
            dialogueVars.SetString(variable, setString);
            responseParams = new object[0];
            return "commands.success";
        }
    }
}
