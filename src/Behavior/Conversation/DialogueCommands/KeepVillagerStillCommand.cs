/*
 * Dialogue command that pins a named villager in place. It resets the villager's coroutines, stops
 * movement, refuses night teleport and sets staying still. If the villager cannot be found,
 * nothing happens.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Plukit.Base.Serialization;
using Dornenor.Core;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class KeepVillagerStillCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "keepVillagerStill";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            //If we are in the editor, we may have deleted the villager
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v) && v != null) {
                // Coroutines are reset before Stop and SetStayingStill, so ongoing behaviour is
                // cancelled before the villager is held in place.
                v.ForceResetCoroutines();
                v.Stop();
                v.SetRefuseNightTeleport();
                v.SetStayingStill(true);
                yield break;
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode");
            }

            VillagerDefinition definition;
            // When no villager definition database is available, the code check is skipped and
            // only the argument count is enforced.
            if (ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out definition)) {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
        }
    }
}
