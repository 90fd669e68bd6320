/*
 * Three spawn commands that forward their arguments to the api or the speaker's facade.
 * spawnRosemaryRabbit and spawnPetForVillager each pass two string arguments straight through.
 * spawnPetForVillagerAtOffmap also passes an offmap template, a marker string, an amount and an
 * optional model number. Verify checks the argument counts, and for the offmap form it checks that
 * the amount is at least 1 and any model is at least 0.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class SpawnRosemaryRabbit : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "spawnRosemaryRabbit";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.SpawnRosemaryRabbit(bits[1], bits[2]);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments, needs name, type");
            }
        }
    }

    public class SpawnPetForVillager : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "spawnPetForVillager";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.Speaker.GetFacade().SpawnPetForVillager(bits[1], bits[2]);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments, needs petCode, villagerCode");
            }
        }
    }

    public class SpawnPetForVillagerAtOffmap : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "spawnPetForVillagerAtOffmap";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // The value -1 is passed when no model argument is given. If bits[6] is present but is
            // not a number, int.TryParse sets the value to 0, so the call receives 0 instead of
            // -1.
            var modelSpecification = -1;
            if (bits.Length > 6) {
                int.TryParse(bits[6], out modelSpecification);
            }
            // int.Parse on the amount throws if it is not a number. Verify rejects such values and
            // anything below 1.
            api.Speaker.GetFacade().SpawnPetForVillagerAtOffmap(bits[1], bits[2], bits[3], bits[4], int.Parse(bits[5]), modelSpecification);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 6) {
                throw new Exception("Incorrect number of arguments, needs petCode, villagerCode, offmapTemplate, markerString, amount, [opt]model");
            }

            int amount;
            if (!int.TryParse(bits[5], out amount) || amount < 1) {
                throw new Exception("6th arg must be a number above 0");
            }

            int model;
            if (bits.Length > 6 && (!int.TryParse(bits[6], out model) || model < 0)) {
                throw new Exception("optional 7th argument was parsed, it must be a number of at least 0");
            }
        }
    }
}
