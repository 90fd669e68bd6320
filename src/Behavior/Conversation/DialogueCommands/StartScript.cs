/*
 * Dialogue command that stops the speaker, treated as a Villager, and starts a script that is
 * looked up by code.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class StartScript : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "startScript";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // The speaker is cast with as, so this command depends on the speaker being a
            // Villager.
            var speakerAsVillager = api.Speaker as Villager;
            speakerAsVillager.Stop();
            // The script code comes from bits[1] and is resolved only at run time, through the
            // script database.
            speakerAsVillager.StartScript(ServerContext.ScriptDatabase.Get(bits[1]));
            yield break;

        }

        /// <summary>
        /// Verify checks only that a script code is present, not that the script exists.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: scriptCode");
            }
        }
    }
}
