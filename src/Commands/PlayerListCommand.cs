/*
 * Runs the public players command, which replies with every name from FetchPlayerNames joined into
 * one string.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class PlayerListCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "players"; }
        }

        public string Usage
        {
            get { return "commands.players.description"; }
        }

        public bool Public
        {
            get { return true; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            // The names are joined with ", "; for example, three players give "ann, bob, cy".
            responseParams = new object[] {api.FetchPlayerNames().JoinStrings(", ")};
            return "commands.players.success";
        }
    }
}
