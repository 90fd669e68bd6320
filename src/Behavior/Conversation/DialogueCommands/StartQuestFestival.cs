/*
 * Two festival commands that act on the speaker's facade. startQuestFestival starts a festival
 * only when it has not started yet and logs the outcome. endQuestFestival calls EndQuestFestival
 * with the given code. Both take the festival code as their first argument.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class StartQuestFestivalCommands : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "startQuestFestival";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            if (!api.Speaker.GetFacade().HasQuestFestivalStarted(bits[1])) {
                var started = api.Speaker.GetFacade().TryStartQuestFestival(bits[1]);
                // The log line reports whether TryStartQuestFestival succeeded. The command
                // otherwise behaves the same either way.
                Logger.WriteLine(started ? bits[1] + " has started." : "Could not start " + bits[1]);
            } else {
                Logger.WriteLine(bits[1] + " has already been started.");
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) throw new Exception("Incorrect number of arguments for startQuestFestival. Needs: festivalCode");
        }
    }

    public class EndQuestFestivalCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "endQuestFestival";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.Speaker.GetFacade().EndQuestFestival(bits[1]);
            yield break;
        }

        /// <summary>
        /// Verify checks nothing, so a missing festival code only fails when Execute indexes
        /// bits[1].
        /// </summary>
        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
        }
    }
}
