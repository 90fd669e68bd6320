/*
 * Answers help requests from two static tables that map command names to usage keys, one for all
 * commands and one for public commands only. SetCommands and SetPublicCommands replace those
 * tables. Because the fields are static, every HelpCommand instance, AltHelpCommand included, sees
 * the same data. Until the setters are called, both tables are empty.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal class HelpCommand : ICommandBuilder {
        private static Dictionary<string, string> _commands = new Dictionary<string, string>();
        private static Dictionary<string, string> _public = new Dictionary<string, string>();

        public virtual string Kind {
            get {
                return "help";
            }
        }

        public virtual string Usage {
            get {
                return "commands.help.description";
            }
        }

        public bool Public {
            get {
                return true;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            // With an argument, returns that command's usage key itself as the response key, or
            // commandNotFound with the name echoed back.
            if (bits.Length > 1) {
                if (!_commands.ContainsKey(bits[1])) {
                    responseParams = new object[] { bits[1] };
                    return "commands.help.commandNotFound";
                }

                responseParams = new object[0];
                return _commands[bits[1]];
            }

            // Callers with the console right get every command's usage key, sorted by command
            // name. Everyone else gets the public table in its enumeration order, unsorted.
            if (ServerContext.RightsManager.HasRight(connection.Credentials.Username,
                    connection.Credentials.Uid, "console")) {
                responseParams = new object[_commands.Count];
                var i = 0;
                var x = new List<KeyValuePair<string, string>>(_commands);
                x.SortBy(j=>j.Key);
                foreach (var val in x)
                    responseParams[i++] = val.Value;
            } else {
                responseParams = new object[_public.Count];
                var i = 0;
                foreach (var val in _public)
                    responseParams[i++] = val.Value;
            }


            return "commands.help.success";
        }

        /// <summary>
        /// Keeps the given dictionary by reference, so later changes made through the caller's
        /// reference show up here.
        /// </summary>
        public void SetCommands(Dictionary<string, string> commands) {
            _commands = commands;
        }

        public void SetPublicCommands(Dictionary<string, string> commands) {
            _public = commands;
        }
    }
}
