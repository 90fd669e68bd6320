/*
 * Builds a registry of every ICommandBuilder that Loader provides, keyed by Kind, and routes
 * command lines to them. The constructor also gives the help command two maps of command name to
 * usage key: one for all commands and one for public commands only. Handle takes the first token,
 * strips the console prefix, looks up the builder and returns whatever translation key the builder
 * returns. Any exception is turned into an error key, so callers always receive a key and a
 * parameter array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Commands;
using Dornenor.Core;
using Dornenor.Server;
using StringExtensions = Plukit.Base.StringExtensions;

namespace Dornenor.Commands
{
    public sealed class CommandsManager
    {
        /// <summary>
        /// Keys are compared ignoring case, so "Fly", "FLY" and "fly" all reach the same builder.
        /// </summary>
        private readonly Dictionary<string, ICommandBuilder> _commandBuilders =
            new Dictionary<string, ICommandBuilder>(StringComparer.OrdinalIgnoreCase);

        public CommandsManager()
        {
            foreach (var builder in Loader.Instance<ICommandBuilder>())
            {
                // Dictionary.Add throws on a duplicate key, so two builders whose Kind differs
                // only in case stop construction.
                _commandBuilders.Add(builder.Kind, builder);
            }

            // A throwaway instance is created only to read the help Kind; the instance that gets
            // configured is the one Loader registered.
            var helpKind = new HelpCommand().Kind;
            ICommandBuilder helpBuilder;
            // The help maps are set only when a help builder was registered.
            if (_commandBuilders.TryGetValue(helpKind, out helpBuilder))
            {
                ((HelpCommand) helpBuilder).SetCommands(_commandBuilders
                    .Select(builder => new KeyValuePair<string, string>(builder.Key, builder.Value.Usage))
                    .ToDictionary());
                ((HelpCommand) helpBuilder).SetPublicCommands(_commandBuilders
                    .Where(builder => builder.Value.Public)
                    .Select(builder => new KeyValuePair<string, string>(builder.Key, builder.Value.Usage))
                    .ToDictionary());
            }
        }

        public bool IsPublicCommand(string command)
        {
            // A name that is not registered counts as not public.
            if (!_commandBuilders.ContainsKey(command))
            {
                return false;
            }

            return _commandBuilders[command].Public;
        }

        public string Handle(string commandString, string[] bits, Blob blob, ClientServerConnection connection,
            ICommandsApi api, out object[] responseParams)
        {
            try
            {
                // An empty token list is reported as unrecognised, and the whole raw string is
                // echoed back.
                if (bits.Length < 1)
                {
                    responseParams = new object[] {commandString};
                    return "commands.unrecognised";
                }

                var commandToken = bits[0];
                if (commandToken.StartsWith(Constants.ConsoleCommandToken))
                {
                    // Substring(1) drops only the first character of the token.
                    commandToken = commandToken.Substring(1);
                }

                if (!_commandBuilders.ContainsKey(commandToken))
                {
                    responseParams = new object[] {commandToken};
                    return "commands.unknown";
                }

                return _commandBuilders[commandToken].Execute(bits, blob, connection, api, out responseParams);
            }
            catch (Exception e)
            {
                Logger.LogException(
                    e.Message + " while handing command '" + commandString + "' from user '" +
                    connection.Credentials.Username + "'", e);
                responseParams = new object[] {};
                return "commands.unknownError";
            }
        }
    }
}
