/*
 * Runs the non-public cameraSave command, which tells the calling user's player logic to save its
 * camera data under the name given as the only argument. The player lookup comes before the
 * argument check, as it does in the other camera commands.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands.Camera
{
    internal sealed class CameraSaveCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "cameraSave"; }
        }

        public string Usage
        {
            get { return "commands.cameraSave.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            var name = connection.Credentials.Username;

            var id = api.FindPlayerEntityId(name);
            if (id.IsNull())
            {
                responseParams = new object[] {name};
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(id, out entity))
            {
                responseParams = new object[] {};
                return "commands.playerEntityNotFound";
            }

            var player = entity.PlayerEntityLogic;

            if (player == null)
            {
                responseParams = new object[] {};
                return "commands.notAPlayer";
            }

            // Exactly one argument is required, the save name in bits[1].
            if (bits.Length != 2)
            {
                responseParams = new object[] {};
                return "commands.cameraSave.description";
            }

            var target = bits[1];

            // The name is passed to CameraSave as typed, with no suffix check here.
            player.CameraSave(target);

            // The reply always adds ".camera", so "shot" is reported as "shot.camera" and
            // "shot.camera" as "shot.camera.camera".
            responseParams = new object[] {target + ".camera"};
            return "commands.cameraSave.success";
        }
    }
}
