/*
 * Implements lockPlayerInConversation. It pins the player at their current position facing the
 * speaker, marks the speaker as engaged and resisting pushes, and turns on the player's
 * persistence prevention. Releasing goes through releasePlayerFromConversation.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LockPlayerInConversationCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "lockPlayerInConversation"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // An already locked player is left alone, so repeating the command does not reset the
            // lock or its step.
            if (!api.PlayerEntity.PlayerEntityLogic.LockedInConversation) {
                Heading targetHeading;
                // With a non-default collision box, the player faces the centre of the shape,
                // lowered by its vertical radius. Otherwise the player faces the speaker's
                // position directly.
                if(api.Speaker.Physics().ForceNonDefaultCollisionBox) {
                    targetHeading = Heading.FromVector(api.Speaker.Physics().Position + api.Speaker.Physics().CollisionShape.Center - api.PlayerEntity.Physics.Position - new Vector3D(0.0, api.Speaker.Physics().CollisionShape.Radius.Y, 0.0));
                } else {
                    targetHeading = Heading.FromVector(api.Speaker.Physics().Position - api.PlayerEntity.Physics.Position);
                }
                api.PlayerEntity.PlayerEntityLogic.SetLockedInConversation(
                    new Vector3D?(api.PlayerEntity.Physics.Position), new Heading?(targetHeading), api.Speaker.Entity().Id, api.Speaker.GetStep(), false);
                api.Speaker.EngageInPlayerConversation();
                api.Speaker.ResistPushing();
                api.PlayerEntity.PlayerEntityLogic.SetPreventPersistence(true);
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
        }
    }
}
