/*
 * Public command that maps a player nickname from bits[1] to the usernames of every player entity
 * that carries it. A single match returns the singular success key with the nickname and username.
 * Several matches are joined into one comma-separated string under the plural key. If no ids
 * match, or any id fails to resolve to an entity, an error key is returned instead.
 */
using System.Text;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class GetUsernameCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "getUsername";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.getUsername.description";
            }
        }

        public bool Public
        {
            get
            {
                // Returns true, unlike the other commands alongside it, which all return false.
                return true;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];
            if (bits.Length < 2)
            {
                return "commands.invalidArgs";
            }

            var ids = api.FindPlayerEntitiesIdByNickname(bits[1]);
            // With no matches, the searched nickname is echoed for the noSuchPlayerNickname
            // message.
            if (ids.Count <= 0)
            {
                responseParams = new object[1] { bits[1] };
                return "commands.noSuchPlayerNickname";
            }

            // Exactly one match gives responseParams {nickname, username}.
            if (ids.Count == 1)
            {
                Entity entity;
                if(!api.TryGetEntity(ids[0], out entity))
                {
                    responseParams = new object[0];
                    return "commands.playerEntityNotFound";
                }
                responseParams = new object[2] { bits[1], entity.PlayerEntityLogic.GetUsername() };
                return "commands.getUsername.success";
            }

            var builder = new StringBuilder();
            // Several players can share a nickname, so their usernames are joined with ", " and
            // the separator is left off after the last one: three matches give "a, b, c".
            for (var i = 0; i < ids.Count; i++)
            {
                Entity entity;
                // One id that fails to resolve ends the whole command with playerEntityNotFound
                // and drops the names already collected.
                if(!api.TryGetEntity(ids[i], out entity))
                {
                    responseParams = new object[0];
                    return "commands.playerEntityNotFound";
                }
                builder.Append(entity.PlayerEntityLogic.GetUsername());
                if (i<ids.Count-1) builder.Append(", ");
            }

            responseParams = new object[2] { bits[1], builder.ToString() };
            return "commands.getUsername.successes";
        }
    }
}
