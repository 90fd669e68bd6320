/*
 * Runs the non-public cameraCapture command, which resolves the calling user's own player entity
 * and tells its player logic to capture a camera point. Each failed step returns a translation
 * key, with its parameters placed in responseParams, instead of throwing.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands.Camera
{
    internal sealed class CameraCaptureCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "cameraCapture"; }
        }

        public string Usage
        {
            get { return "commands.cameraCapture.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            // Only the caller's own name is used; the arguments in bits are never read.
            var userName = connection.Credentials.Username;
            var userEntity = api.FindPlayerEntityId(userName);
            // A null id means no player entity is registered under this name, and the name is
            // echoed back.
            if (userEntity.IsNull())
            {
                responseParams = new object[] {userName};
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(userEntity, out entity))
            {
                if (entity == null)
                {
                    responseParams = new object[] {};
                    return "commands.playerEntityNotFound";
                }
            }

            // A null PlayerEntityLogic means the entity is not a player, so there is no camera to
            // drive.
            var player = entity.PlayerEntityLogic;

            if (player == null)
            {
                responseParams = new object[] {};
                return "commands.notAPlayer";
            }

            player.CameraCapture();

            responseParams = new object[] {};
            return "commands.cameraCapture.success";
        }
    }
}
