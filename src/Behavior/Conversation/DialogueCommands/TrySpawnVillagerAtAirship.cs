/*
 * Two commands that spawn a villager from a spawner code at a valid airship landing totem in the
 * speaker's village. trySpawnVillagerAtAirship tries once and ignores the outcome.
 * branchSpawnVillagerAtAirshipFail restarts the dialogue at a target node when no landing is found
 * or the spawn returns false. Both Verify methods look the spawner code up as a tile configuration
 * and build a tile from it.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TrySpawnVillagerAtAirship : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "trySpawnVillagerAtAirship";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            Totem totem;
            if (api.Speaker.GetVillage().TryGetValidAirshipLanding(out totem)) {
                // The spawn result is discarded, so a failed spawn or a missing landing leaves the
                // dialogue on its current path.
                api.Speaker.GetVillage().TrySpawnVillagerAtTotem(totem, bits[1]);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for trySpawnVillagerAtAirship. Needs: villagerSpawnerCode");
            }

            // Verify the tile is sort of right
            var tileConfig = GameContext.TileDatabase.GetTileConfiguration(bits[1]);
            tileConfig.MakeTile();
        }
    }

    public class BranchSpawnVillagerAtAirshipFail : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchSpawnVillagerAtAirshipFail";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var spawnerCode = bits[1];
            var target = bits[2];

            Totem totem;
            // The || short-circuits: with no landing, TrySpawnVillagerAtTotem is never called and
            // the branch is taken directly.
            if (!api.Speaker.GetVillage().TryGetValidAirshipLanding(out totem) || !api.Speaker.GetVillage().TrySpawnVillagerAtTotem(totem, spawnerCode)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchSpawnVillagerAtAirshipFail. Needs: villagerSpawnerCode, targetNode");
            }

            // Verify the tile is sort of right
            var tileConfig = GameContext.TileDatabase.GetTileConfiguration(bits[1]);
            tileConfig.MakeTile();

            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
