/*
 * Dialogue command that calls PrepareToLeaveTown for the village villager with a given code, but
 * only when that villager exists and its personality allows leaving town. Otherwise it does
 * nothing. Verify checks that a code is given and, when the definition database is available,
 * looks the code up.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TryDespawnVillagerViaAirship : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "tryDespawnVillagerViaAirship";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v) && v.Definition.Personality.CanLeaveTown) {
                v.PrepareToLeaveTown();
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for tryDespawnVillagerViaAirship. Needs: villagerCode");
            }

            // Verify character exists
            if (ServerContext.VillagerDefinitionDatabase != null) {
                ServerContext.VillagerDefinitionDatabase.Get(bits[1]);
            }
        }
    }
}
