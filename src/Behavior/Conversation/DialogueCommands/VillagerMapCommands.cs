/*
 * Two commands that control whether a villager of the speaker's village is shown on the map. The
 * argument is tried first as a villager name and then as a villager code, and the command does
 * nothing if neither matches. Verify only checks that an argument is present.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class ShowVillagerOnMapCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "showVillagerOnMap"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            Villager villager;
            // The name lookup wins, so an argument that is one villager's name and another
            // villager's code affects only the named villager.
            if (api.Speaker.GetVillage().TryGetVillagerByName(bits[1], out villager)) {
                villager.SetShowEntityOnMap();
            } else if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager)) {
                villager.SetShowEntityOnMap();
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for showVillagerOnMap. Needs: villagerName/Code.");
            }
        }
    }

    public class HideVillagerOnMapCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "hideVillagerOnMap"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            Villager villager;
            // Uses the same name-then-code fallback as showVillagerOnMap, calling
            // SetHideEntityOnMap instead.
            if (api.Speaker.GetVillage().TryGetVillagerByName(bits[1], out villager)) {
                villager.SetHideEntityOnMap();
            } else if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager)) {
                villager.SetHideEntityOnMap();
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for hideVillagerOnMap. Needs: villagerName/Code.");
            }
        }
    }
}
