/*
 * Runs the non-public teleport command, which moves the caller or a named player to a position
 * parsed from the arguments. Any exception during argument handling or parsing, including a name
 * lookup, is reported as teleport.fail with the position text. On success a loading screen is
 * requested; a false result from UndockAndTeleport is reported with the distance key.
 */
using System;
using System.Text;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class TeleportCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "teleport"; }
        }

        public string Usage
        {
            get { return "commands.teleport.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            responseParams = new object[] { };
            String player;
            Vector3D target;
            String positionString = "";
            // Starts as the caller's own entity and is replaced only in the branches that name a
            // player.
            EntityId userEntity = connection.ConnectionEntityId;

            try
            {
                // Two tokens mean the position only, three mean a name plus a position, and any
                // other count falls to the default branch.
                switch (bits.Length)
                {
                    // Here the position must be a single token, such as "teleport bob {1,2,3}".
                    case 3:
                        player = bits[1];
                        userEntity = api.FindPlayerEntityId(player);
                        positionString = bits[2];
                        break;

                    case 2:
                        player = connection.Credentials.Username;
                        positionString = bits[1];
                        break;

                    default:
                        // If the first argument parses as a number, coordinates start at index 1;
                        // otherwise it is taken as a name and coordinates start at index 2.
                        int startIndex = 1;
                        double a;
                        if (Double.TryParse(bits[1], out a))
                            player = connection.Credentials.Username;
                        else
                        {
                            player = bits[1];
                            userEntity = api.FindPlayerEntityId(player);
                            startIndex = 2;
                        }

                        StringBuilder sb = new StringBuilder();

                        // At most three tokens are appended with nothing between them, so "{1,"
                        // "2," "3}" becomes "{1,2,3}".
                        for (int i = startIndex; i < startIndex + 3 && i < bits.Length; i++)
                        {
                            sb.Append(bits[i]);
                        }
                        positionString = sb.ToString();

                        break;
                }


                target = Vector3D.Parse(positionString);
            }
            catch
            {
                responseParams = new object[] {positionString};
                return "commands.teleport.fail";
            }

            if (userEntity.IsNull())
            {
                responseParams = new object[] {player};
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(userEntity, out entity))
            {
                return "commands.playerEntityNotFound";
            }


            // A successful move also requests a loading screen for the moved player.
            if (entity.PlayerEntityLogic.UndockAndTeleport(target))
            {
                entity.PlayerEntityLogic.RequestLoadingScreen();
                return "commands.teleport.success";
            }

            responseParams = new object[] {positionString};
            return "commands.teleport.distance";
        }
    }
}
