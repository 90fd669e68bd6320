/*
 * Debug command that marks the murmur dialogue named by bits[1] as complete in the calling
 * player's MurmurDialogueCollection. It mirrors the activate command: the argument count is
 * checked first, then the connection's entity and its player logic, each failure returning its own
 * key. On success the murmur name is echoed back.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class DeactivateMurmurCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "deactivateMurmur";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.deactivateMurmur.description";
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
            // Assigning the out parameter first gives every early return an empty array.
            responseParams = new object[0];
            if (bits.Length < 2)
                return "commands.invalidArgs";
            // A null entity id sends the username back so the noSuchPlayer message can name the
            // account.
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
            // A found entity without player logic is reported as not found, so
            // CompleteMurmurDialogue never runs on null.
            if (entity.PlayerEntityLogic == null)
                return "commands.playerEntityNotFound";
            entity.PlayerEntityLogic.MurmurDialogueCollection.CompleteMurmurDialogue(bits[1]);
            responseParams = new object[1] { bits[1] };
            return "commands.deactivateMurmur.success";
        }
    }
}
