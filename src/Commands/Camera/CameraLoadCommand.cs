/*
 * Runs the non-public cameraLoad command, which loads a named camera file into the calling user's
 * player logic. It checks the player first and the arguments second, so a wrong argument count
 * from a user without a player entity still reports the player error.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands.Camera
{
    internal sealed class CameraLoadCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "cameraLoad"; }
        }

        public string Usage
        {
            get { return "commands.cameraLoad.description"; }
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

            // Exactly one argument is required, the file name in bits[1]; any other count returns
            // the usage key.
            if (bits.Length != 2)
            {
                responseParams = new object[] {};
                return "commands.cameraLoad.description";
            }

            string target = bits[1];

            // The suffix check ignores case. For example, "intro" becomes "intro.camera", while
            // "Intro.CAMERA" is left unchanged.
            if (!target.EndsWith(".camera", StringComparison.InvariantCultureIgnoreCase))
            {
                target += ".camera";
            }

            // A false result from CameraLoad is reported with the loadDesign key, and the resolved
            // file name is passed back.
            if (!player.CameraLoad(target))
            {
                responseParams = new object[] {target};
                return "commands.loadDesign.noSuchFile";
            }

            responseParams = new object[] {target};
            return "commands.cameraLoad.success";
        }
    }
}
