/*
 * Dialogue command that tries a magic teleport of the player to an offmap template and restarts
 * the dialogue at a fallback node only when that attempt returns false. The arguments are the
 * template code, a boolean forwarded as setReturnLocation, and the fallback node. Verify checks
 * the count, the boolean and the node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.TileStates;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchMagicTeleportFailedCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchMagicTeleportFailed";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var templateCode = bits[1];
            var setReturnLocation = bool.Parse(bits[2]);

            // On success nothing else happens here. The remaining arguments, including the marker
            // override and the effect code, are the same for every call.
            if (!MagicTeleportComponent.TryMagicTeleport(
                    api.GetFacade().GetWorldGenInfo(),
                    api.PlayerEntity,
                    templateCode,
                    setReturnLocation,
                    null,
                    null,
                    null,
                    true,
                    StructureTemplate.Marker.DefaultSpawnOverride,
                    "dornenor.effect.generic.Teleport"
                )) {
                api.RestartDialog(bits[3]);
            }

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) throw new Exception("Incorrect number of arguments for branchMagicTeleportFailed. Needs: offmapTemplateCode, setReturnLocation, branchNode.");

            bool b;
            if (!bool.TryParse(bits[2], out b)) throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
            if (!dialogue.NodeExists(bits[3])) throw new Exception("Unable to find the dialogue node: " + bits[3]);
        }
    }
}
