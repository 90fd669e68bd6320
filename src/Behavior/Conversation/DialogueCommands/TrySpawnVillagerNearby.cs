/*
 * Dialogue command that spawns a villager near the speaker without a spawner. It packs the
 * villager code and an optional spawn script into one blob and tries random points around the
 * speaker until the village accepts one.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TrySpawnVillagerNearby : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "trySpawnVillagerNearby";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var v3 = api.Speaker.Physics().Position;
            var blob = BlobAllocator.Blob(true);
            blob.SetString("code", bits[1]);
            if (bits.Length > 2) {
                blob.SetString("spawnScript", bits[2]);
            }

            // Spawn somewhere nearby.
            for (var i = 0; i < 20; i++) {
                Console.WriteLine("Trying to spawn villager." + i);
                // Each attempt offsets the speaker's position on X and Z by a random 2D vector
                // scaled by 3 and keeps Y. The int casts truncate toward zero, so a speaker at
                // (10.7, 5.2, 4.0) with offset (1.5, -2.2) tries (12, 5, 1).
                var loc = GameContext.RandomSource.NextVector2DInSphere() * 3;
                // The same blob is reused for every attempt. The loop stops at the first accepted
                // point, and after 20 refusals nothing is spawned and only the console lines
                // remain.
                if (api.Speaker.GetVillage().TrySpawnVillagerAtPointWithoutSpawner(new Vector3I((int) (v3.X + loc.X), (int) v3.Y, (int) (v3.Z + loc.Y)), blob)) {
                    break;
                }
            }

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for trySpawnVillagerNearby. Needs: villagerCode, [opt]scriptCode");
            }

            // Verify character exists
            if (ServerContext.VillagerDefinitionDatabase != null) {
                ServerContext.VillagerDefinitionDatabase.Get(bits[1]);
            }

            if (bits.Length > 2 && ServerContext.ScriptDatabase != null) {
                ServerContext.ScriptDatabase.Get(bits[2]);
            }
        }
    }
}
