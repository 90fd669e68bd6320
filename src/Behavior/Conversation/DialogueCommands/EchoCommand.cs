/*
 * Logs a line when a dialogue reaches the echo command. It joins the command's arguments and puts
 * the value of a dialogue variable in place of any argument that starts with $.
 */
using System.Collections.Generic;
using System.Text;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class EchoCommand : IDialogueCommandBuilder {

        public string Kind {
            get { return "echo"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            if (bits.Length <= 1) {
                Logger.WriteLine("Dialogue Echo Triggered.");
            } else {
                var sb = new StringBuilder();
                sb.Append("Dialogue Echo Triggered: ");
                // Index 0 is skipped because the arguments start at bits[1]. For bits "echo",
                // "hi", "$gold", where $gold's string form is 5, the log reads "Dialogue Echo
                // Triggered: hi 5 " with a trailing space.
                for (var i = 1; i < bits.Length; i++) {
                    var bit = bits[i];
                    if (bit.StartsWith("$")) {
                        var variable = api.GetDialogueVariable(bit);
                        sb.Append(variable.AsString);
                        sb.Append(" ");
                    } else {
                        sb.Append(bit);
                        sb.Append(" ");
                    }
                }
                Logger.WriteLine(sb.ToString());
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {}
    }
}
