/*
 * Debug command that sets a dialogue variable shared by the calling player rather than tied to one
 * villager. It takes the variable name from bits[1] and the value from bits[2]. The value is tried
 * in order as a double, a Truthiness bool and the literal null (which deletes the variable), and
 * otherwise stored as a string. A value beginning with "{" is read as item JSON and spawned as an
 * item stack. Unlike the per-villager command, this one never calls SetCheated.
 */
using System;
using System.Text;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class SetPlayerDialogueVariableCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "setPlayerDialogueVar";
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
            // At least a variable name and a value are required, at bits[1] and bits[2].
            if (bits.Length < 3)
            {
                responseParams = new object[0];
                return "commands.NotEnoughArgs";
            }

            var connectionEntityId = connection.ConnectionEntityId;
            Entity player;
            // A null connection entity id is handled by TryGetEntity failing, not by its own
            // check.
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

            var storage = player.PlayerEntityLogic.Storage;
            // Player-wide variables are stored under persistent, then dialoguePlayerVars, in the
            // player's storage blob.
            var dialogueVars = storage.Get().FetchBlob("persistent").FetchBlob("dialoguePlayerVars");
            var variable = bits[1].Trim();
            var setValue = bits[2].Trim();
            double setDoubleValue;

            // Numbers are tried first, so "2" or "0.5" become doubles before any bool or null
            // check sees them.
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

            // The literal null, in any letter case, removes the variable.
            if (setValue.ToLowerInvariant() == "null")
            {
                dialogueVars.Delete(variable);
                responseParams = new object[0];
                return "commands.success";
            }
            string value;
            // Only the trimmed bits[2] went through the checks above; for the string and JSON
            // paths, everything from bits[2] on is rejoined with single spaces, so bits [cmd,
            // greeting, hello, there] give "hello there".
            if (bits.Length > 3)
            {
                var builder = new StringBuilder();
                for (var i = 2; i < bits.Length; i++)
                {
                    if (i != 2) builder.Append(" ");
                    builder.Append(bits[i]);
                }
                value = builder.ToString();
            }
            else value = bits[2];

            // The pooled JSON blob is deallocated on both the throw path and the normal path; this
            // branch returns without touching dialogueVars.
            if (setValue.StartsWith("{"))
            {
                responseParams = new object[0];
                var itemBlob = BlobAllocator.Blob(true);
                itemBlob.ReadJson(value);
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

            // Anything left is stored as the rejoined string.
            dialogueVars.SetString(variable, value);
            responseParams = new object[0];
            return "commands.success";
        }
    }
}
