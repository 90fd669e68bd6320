using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
    /// <summary>
    /// One console command. CommandsManager finds every builder through Loader, keys it by Kind
    /// (the word after the console token, matched ignoring case) and sends it the split command.
    /// </summary>
    public interface ICommandBuilder
    {
        /// <summary>
        /// The command word, without the console token.
        /// </summary>
        string Kind { get; }

        /// <summary>
        /// Translation key of the help text that HelpCommand lists.
        /// </summary>
        string Usage { get; }

        /// <summary>
        /// True when a player without the "console" right may run the command.
        /// </summary>
        bool Public { get; }

        /// <summary>
        /// Runs the command. bits[0] is the command word itself. Returns the translation key of
        /// the reply, and its format parameters in responseParams.
        /// </summary>
        string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams);
    }
}
