/*
 * Debug command that starts the quest named by bits[1] by adding a journal line for it to the
 * calling player, then marks the world as cheated. The journal line uses fixed FarmFan villager
 * keys, and on success the command returns the same key that the complete-quest command uses.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Server;

namespace Dornenor.Commands
{
    public class StartMainQuestPlayerCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "startMainQuest";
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
            // The argument count is checked only after the player resolves, so a caller with no
            // entity gets noSuchPlayer even when no quest is given.
            if (bits.Length < 2)
            {
                responseParams = new object[0];
                return "commands.invalidArgs";
            }

            var quest = bits[1];

            // AddLine receives the FarmFan name key twice, the character key, an empty string and
            // empty notification params, with the quest code last.
            entity.PlayerEntityLogic.Journal.AddLine("dornenor.villager.FarmFan.name",
                "dornenor.villager.FarmFan.name",
                "dornenor.village.character.FarmFan",
                "",
                NotificationParams.EmptyParams,
                quest);

            // SetCheated runs only after the journal line was added.
            api.Facade().SetCheated();
            responseParams = new object[0];
            return "commands.completeQuest.success";
        }
    }
}
