/*
 * Dialogue command with no arguments that clears the player's transformation through the player
 * entity logic. Verify accepts any argument list.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class RemoveTransformationCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "removeTransformation";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.PlayerEntity.PlayerEntityLogic.RemoveTransformation();
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
        }
    }
}
