/*
 * Holds a dialogue until the player is within 5 units of the speaker and the speaker can see them,
 * checking every 1000 steps. After 10000000 steps it sets api.Timeout and restarts the last dialog
 * instead.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class WaitForPlayerCommand : IDialogueCommandBuilder {

        public string Kind {
            get { return "waitForPlayer"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var delta = api.Speaker.Physics().Position - api.PlayerPosition();
            var timeout = api.Speaker.GetStep() + 10000000L;
            // If the player is already close and visible, the loop never runs and the command
            // finishes without yielding.
            while (delta.Length() >= 5 || !api.CanSeePlayer()) {
                yield return api.Speaker.GetStep() + 1000L;
                delta = api.Speaker.Physics().Position - api.PlayerPosition();
                if (api.Speaker.GetStep() > timeout) {
                    api.Timeout = true;
                    api.RestartLastDialog();
                    yield break;
                }
            }
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {}
    }
}
