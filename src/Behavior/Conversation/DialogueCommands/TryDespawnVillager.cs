/*
 * Dialogue command that disposes the village villager with a given code. When that villager is the
 * speaker, item mail for the player's undropped items is created first. An unknown code skips the
 * dispose.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TryDespawnVillager : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "tryDespawnVillager";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // This is an exact string match against the speaker's code, so mail is created only
            // when the speaker despawns itself.
            if (api.Speaker.GetCode() == bits[1]) {
                api.CreateItemMailForUndroppedItems(api.PlayerEntity.PlayerEntityLogic.Uid());
            }
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                v.Dispose();
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for tryDespawnVillager. Needs: villagerCode");
            }

            // Verify character exists
            if (ServerContext.VillagerDefinitionDatabase != null) {
                ServerContext.VillagerDefinitionDatabase.Get(bits[1]);
            }
        }
    }
}
