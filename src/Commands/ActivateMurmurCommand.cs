/*
 * Debug command that adds a murmur dialogue, named by the first argument, to the calling player's
 * MurmurDialogueCollection, passing false as the second argument. Execute checks the argument
 * count, then resolves the connection's entity and its player logic, and returns a localization
 * key as soon as a step fails. On success the murmur name is echoed back as the only response
 * parameter.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class ActivateMurmurCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "activateMurmur";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.activateMurmur.description";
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
            // responseParams is an out parameter, so it gets an empty array up front and every
            // early return is covered.
            responseParams = new object[0];
            // The murmur name is read from bits[1], so at least two elements are required.
            if (bits.Length < 2)
                return "commands.invalidArgs";
            EntityId connectionEntityId = connection.ConnectionEntityId;
            // A null entity id means the connection has no player entity; the username is sent
            // back so the message can name it.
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
            // An entity that exists but has no player logic is reported with the same key as an
            // entity that was not found.
            if (entity.PlayerEntityLogic == null)
                return "commands.playerEntityNotFound";
            entity.PlayerEntityLogic.MurmurDialogueCollection.AddMurmurDialogue(bits[1], false);
            responseParams = new object[1] { bits[1] };
            return "commands.activateMurmur.success";
        }
    }
}
