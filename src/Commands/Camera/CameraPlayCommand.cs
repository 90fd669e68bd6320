/*
 * Runs the non-public cameraPlay command, which starts camera playback for the calling user's
 * player with three optional positional arguments: a time, a repeat flag and a file to load first.
 * The arguments are read by position, so giving a file also requires giving the time and the
 * repeat flag. Any argument that fails to parse returns the usage key.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands.Camera
{
    internal sealed class CameraPlayCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "cameraPlay"; }
        }

        public string Usage
        {
            get { return "commands.cameraPlay.description"; }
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

            // This default equals what a time argument of 1 would produce, because the argument is
            // multiplied by 1,000,000 below.
            long target = 1000000L;

            if (bits.Length >= 2)
            {
                double time;
                // double.TryParse uses the current culture, so the decimal separator it accepts
                // depends on that setting.
                if (!double.TryParse(bits[1], out time))
                {
                    responseParams = new object[] {};
                    return "commands.cameraPlay.description";
                }
                // The cast truncates toward zero; for example, "2.5" gives 2,500,000 and
                // "0.0000015" gives 1.
                target = (long) (time*1000000.0);
            }

            bool repeat = false;

            if (bits.Length >= 3)
            {
                // A repeat flag that does not parse as a bool ends the command before anything is
                // loaded or played.
                if (!bits[2].TryParse(out repeat))
                {
                    responseParams = new object[] {};
                    return "commands.cameraPlay.description";
                }
            }

            if (bits.Length >= 4)
            {
                string filename = bits[3];
                if (!filename.EndsWith(".camera", StringComparison.InvariantCultureIgnoreCase))
                {
                    filename += ".camera";
                }
                // The file is loaded, using the same case-insensitive ".camera" suffix rule as
                // cameraLoad, before playback starts, so a missing file leaves playback untouched.
                if (!player.CameraLoad(filename))
                {
                    responseParams = new object[] {filename};
                    return "commands.loadDesign.noSuchFile";
                }
            }


            player.CameraPlay(target, repeat);

            responseParams = new object[] {};
            return "commands.cameraPlay.success";
        }
    }
}
