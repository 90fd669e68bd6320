/*
 * Implements releasePlayerFromConversation, the counterpart of lockPlayerInConversation. It
 * releases the player from the speaker, cancels the dialogue pause for the player in the village's
 * universe facade, and turns persistence prevention back off.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class ReleasePlayerInConversationCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "releasePlayerFromConversation"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            ReleasePlayer(api.PlayerEntity, api.Speaker);
            api.Speaker.GetVillage().VillageDirector.UniverseFacade.CancelDialoguePause(api.PlayerEntity.PlayerEntityLogic.Uid());
            api.PlayerEntity.PlayerEntityLogic.SetPreventPersistence(false);
            yield break;
        }

        /// <summary>
        /// Public and static so it can be called with just the entity and speaker. It clears the
        /// lock with null position and heading, flushes the player's storage, and ends the
        /// speaker's conversation and push resistance.
        /// </summary>
        public static void ReleasePlayer(Entity player, ISpeaker speaker) {
            player.PlayerEntityLogic.SetLockedInConversation(
                null, null, EntityId.NullEntityId, Timestep.Null, false);
            player.PlayerEntityLogic.Storage.Flush();
            Logger.WriteLine("Flushed Player variables as they left conversation.");
            speaker.ConcludePlayerConversation();
            speaker.StopResisting();
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
