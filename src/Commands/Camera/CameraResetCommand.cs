/*
 * Runs the non-public cameraReset command, which resolves the calling user's own player entity and
 * calls CameraReset on its player logic. Any arguments are ignored, and each failed lookup returns
 * its own translation key.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands.Camera
{
    internal sealed class CameraResetCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "cameraReset"; }
        }

        public string Usage
        {
            get { return "commands.cameraReset.description"; }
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

            // This step is reached only after the name, the entity and the player logic have all
            // been found.
            player.CameraReset();

            responseParams = new object[] {};
            return "commands.cameraReset.success";
        }
    }
}
