/*
 * Runs the non-public noclip command, which sets no-clip mode for the caller or for a named
 * player. Without an explicit value it toggles the current state. After applying the mode it calls
 * SetCheated on the facade, and it replies with "on" or "off".
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class NoClipModeCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "noclip"; }
        }

        public string Usage
        {
            get { return "commands.noClip.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            var name = connection.Credentials.Username;
            // The optional second token names the target player; otherwise the caller's own name
            // is used.
            if (bits.Length >= 2)
            {
                name = bits[1];
            }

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

            // The default is the opposite of the current state, so a bare "noclip" toggles it.
            var onOrOffBool = !player.NoClipEnabled();
            if (bits.Length >= 3)
            {
                // A third token replaces the toggle with an explicit value read by the Parse
                // extension.
                onOrOffBool = bits[2].Parse();
            }

            player.SetNoClipMode(onOrOffBool);

            // SetCheated is called whether the mode was switched on or off.
            api.Facade().SetCheated();

            responseParams = new object[] {onOrOffBool ? "on" : "off"};
            return "commands.noClip.success";
        }
    }
}
