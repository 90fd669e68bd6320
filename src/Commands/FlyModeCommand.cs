/*
 * Runs the non-public fly command, which sets fly mode for the caller or for a named player.
 * Without an explicit value it toggles the current state. The reply parameter is "on" or "off",
 * showing the state that was applied.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class FlyModeCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "fly"; }
        }

        public string Usage
        {
            get { return "commands.flyMode.description"; }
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

            // The default is the opposite of the current state, so a bare "fly" toggles it.
            var onOrOffBool = !player.FlyingEnabled();
            if (bits.Length >= 3)
            {
                // A third token replaces the toggle with an explicit value read by the Parse
                // extension.
                onOrOffBool = bits[2].Parse();
            }

            player.SetFlyMode(onOrOffBool);

            // For example, "fly bob true" enables fly mode for bob and replies with "on".
            responseParams = new object[] {onOrOffBool ? "on" : "off"};
            return "commands.flyMode.success";
        }
    }
}
