/*
 * Debug command that completes the quest named by bits[1] in the calling player's journal and then
 * marks the world as cheated. An optional third argument, read with Truthiness, chooses between a
 * forced completion and a plain CompleteQuest; with no third argument the completion is forced.
 * The forced path passes fixed FarmFan villager name and character keys along with the quest.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    public class CompleteMainQuestPlayerCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "completeMainQuest";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.completeQuest.description";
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
            // Here the player is resolved before the arguments are counted, so a caller with no
            // entity gets noSuchPlayer even when the arguments are missing.
            EntityId connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull())
            {
                responseParams = new object[1] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity))
            {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }
            if (bits.Length < 2)
            {
                responseParams = new object[0];
                return "commands.invalidArgs";
            }

            var quest = bits[1];
            // force starts as true, so "completeMainQuest q" force-completes; only a third
            // argument that Truthiness parses as false selects CompleteQuest, and one it cannot
            // parse returns invalidArgs.
            var force = true;
            if (bits.Length > 2)
            {
                if (!Truthiness.TryParse(bits[2], out force))
                {
                    responseParams = new object[0];
                    return "commands.invalidArgs";
                }
            }

            if (force)
                entity.PlayerEntityLogic.Journal.ForceCompleteQuest(quest, "dornenor.villager.FarmFan.name", "dornenor.village.character.FarmFan");
            else
                entity.PlayerEntityLogic.Journal.CompleteQuest(quest);

            // SetCheated runs after either completion path.
            api.Facade().SetCheated();
            responseParams = new object[0];
            return "commands.completeQuest.success";
        }
    }
}
