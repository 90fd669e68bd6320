/*
 * Runs the non-public tp command, which moves one player to another player's current physics
 * position. With one argument the caller is moved to that player; with two or more, bits[1] is
 * moved to bits[2]. Both names are resolved to entities before anything moves, and each failed
 * lookup returns its own key.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class TeleportPlayerCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "tp"; }
        }

        public string Usage
        {
            get { return "commands.teleportPlayer.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            responseParams = new object[] { };
            string userNameToTeleport = connection.Credentials.Username;
            string userNameOrPositionToTargetTo;
            // Only the first two arguments are read; any further tokens are ignored.
            if (bits.Length > 2)
            {
                userNameToTeleport = bits[1];
                userNameOrPositionToTargetTo = bits[2];
            }
            else if (bits.Length > 1)
            {
                userNameOrPositionToTargetTo = bits[1];
            }
            else
            {
                // A bare command is reported as noSuchPlayer with no parameters.
                return "commands.noSuchPlayer";
            }

            var userEntityToTeleport = api.FindPlayerEntityId(userNameToTeleport);
            if (userEntityToTeleport.IsNull())
            {
                responseParams = new object[] {userNameToTeleport};
                return "commands.noSuchPlayer";
            }

            // The target token is looked up only as a player name, so a coordinate given here is
            // reported as noSuchPlayer.
            var userEntityToTargetTo = api.FindPlayerEntityId(userNameOrPositionToTargetTo);
            if (userEntityToTargetTo.IsNull())
            {
                responseParams = new object[] {userNameOrPositionToTargetTo};
                return "commands.noSuchPlayer";
            }


            Entity teleportedEntity;
            if (!api.TryGetEntity(userEntityToTeleport, out teleportedEntity))
            {
                return "commands.playerEntityNotFound";
            }

            Entity targetEntity;
            if (!api.TryGetEntity(userEntityToTargetTo, out targetEntity))
            {
                return "commands.playerEntityNotFound";
            }

            // The target's position is read at this moment, so the move goes to where that player
            // stands now.
            if (teleportedEntity.PlayerEntityLogic.UndockAndTeleport(targetEntity.Physics.Position))
            {
                teleportedEntity.PlayerEntityLogic.RequestLoadingScreen();
                return "commands.teleport.success";
            }

            // No parameters are sent with the distance key here, unlike in the teleport command.
            return "commands.teleport.distance";
        }
    }
}
