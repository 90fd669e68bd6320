/*
 * Runs the non-public spawnitem command, which builds an item description and gives the resulting
 * stack to the caller or to a named player. The description can be a plain item code or a JSON
 * object spread across the remaining tokens. The blob is handed to the item database's throwing
 * spawn call, and SetCheated is called only after a stack has been produced.
 */
using System;
using System.Text;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class SpawnItemCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "spawnitem"; }
        }

        public string Usage
        {
            get { return "commands.spawnItem.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            // Set to empty up front, so every return except noSuchPlayer sends no parameters.
            responseParams = new object[] {};
            if (bits.Length < 2)
            {
                return "commands.invalidArgs";
            }

            String userName;
            int codeIndex = 2;

            // For example, "spawnitem sword" and "spawnitem {...}" use the caller with the item at
            // index 1, while "spawnitem bob sword" uses bob with the item at index 2.
            if (bits.Length == 2 || bits[1].StartsWith("{"))
            {
                userName = connection.Credentials.Username;
                codeIndex = 1;
            }
            else
            {
                userName = bits[1];
            }

            var userEntity = api.FindPlayerEntityId(userName);
            if (userEntity.IsNull())
            {
                responseParams = new object[] {userName};
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(userEntity, out entity))
            {
                return "commands.playerEntityNotFound";
            }

            string itemArgument = bits[codeIndex];
            var itemBlob = BlobAllocator.Blob(true);
            ItemStack stack;

            if (itemArgument.StartsWith("{"))
            {
                try
                {
                    StringBuilder jsonString = new StringBuilder();
                    // The JSON tokens are joined back together with single spaces, and the
                    // trailing space is trimmed before parsing.
                    for (int i = codeIndex; i < bits.Length; i++)
                    {
                        jsonString.Append(bits[i]);
                        jsonString.Append(" ");
                    }
                    itemBlob.ReadJson(jsonString.ToString().Trim());
                }
                catch (Exception e)
                {
                    Logger.WriteLine(e.Message);
                    return "commands.invalidArgs";
                }
            }
            else
            {
                // A plain argument becomes a blob that holds only the "code" field.
                itemBlob.SetString("code", itemArgument);
            }

            try
            {
                stack = GameContext.ItemDatabase.SpawnItemStackOrThrow(itemBlob, null);
            }
            catch (Exception e)
            {
                Blob.Deallocate(ref itemBlob);
                Logger.LogUnimportantException("Failed to spawn an item from command. Blob: " + itemBlob, e);
                return "commands.spawnItem.notFound";
            }
            Blob.Deallocate(ref itemBlob);

            // A stack that comes back null or equal to ItemStack.Null is also reported as not
            // found.
            if (stack.IsNull() || stack.Equals(ItemStack.Null))
            {
                Logger.WriteLine("Failed to spawn an item from command. Blob: " + itemBlob);
                return "commands.spawnItem.notFound";
            }

            api.Facade().SetCheated();

            // The stack is given only after a successful spawn and after SetCheated.
            entity.Inventory.GiveItem(stack, false);
            return "commands.spawnItem.success";
        }
    }
}
