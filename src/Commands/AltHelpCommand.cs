/*
 * Registers the help behaviour under the shorter "?" command name. It reuses HelpCommand's Execute
 * and the help tables that HelpCommand shares across its instances, and swaps in its own usage
 * key.
 */
namespace Dornenor.Commands {
    internal sealed class AltHelpCommand : HelpCommand {

        public override string Kind {
            get {
                return "?";
            }
        }

        public override string Usage {
            get {
                return "commands.help.altDescription";
            }
        }
    }
}
