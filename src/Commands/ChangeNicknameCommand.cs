/*
 * Debug command that renames the calling player's nickname to bits[1] through
 * PlayerEntityLogic.ChangeNickname, which also receives api.Facade(). It checks the argument count
 * before it resolves the player, and returns a localization key at each failing step. On success
 * the new nickname is echoed as the single response parameter.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class ChangeNicknameCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "nickname";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.changeNickname.description";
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
            // The out parameter is assigned before any return, so every failure path hands back an
            // empty array unless it replaces it.
            responseParams = new object[0];
            if (bits.Length < 2)
                return "commands.invalidArgs";
            EntityId connectionEntityId = connection.ConnectionEntityId;
            // With no entity id on the connection, the account username becomes the response
            // parameter for noSuchPlayer.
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
            // An entity without player logic is treated as not found, which keeps ChangeNickname
            // from being called on null.
            if (entity.PlayerEntityLogic == null)
                return "commands.playerEntityNotFound";
            entity.PlayerEntityLogic.ChangeNickname(bits[1], api.Facade());
            responseParams = new object[1] { bits[1] };
            return "commands.changeNickname.success";
        }
    }
}
