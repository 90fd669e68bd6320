/*
 * Dialogue command that removes the speaking villager. It first creates item mail for the player
 * covering undropped items, then disposes the villager looked up by the speaker's ID.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class DespawnSelf : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "despawnSelf";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.CreateItemMailForUndroppedItems(api.PlayerEntity.PlayerEntityLogic.Uid());
            api.Speaker.GetVillage().GetVillager(api.Speaker.GetID()).Dispose();
            yield break;
        }

        public void Verify(String[] bits, Dialogue dialogue) {}
    }
}
