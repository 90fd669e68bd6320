/*
 * Tries to send the player back from a magic teleport and, if that return fails, restarts the
 * dialogue at a chosen node. Verify checks the argument count, the bool and the node name ahead of
 * time, so Execute parses them without guarding. Execute is an iterator that yields no timesteps,
 * so its work runs on the first enumeration step.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.TileStates;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class BranchEndMagicTeleportFailedCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchEndMagicTeleportFailed";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // bits[1] is the returnFromQuest flag, passed straight through to TryReturn.
            var returnFromQuest = bool.Parse(bits[1]);
            // Zero stays the fallback position when the player has no player logic to ask for a
            // home.
            var backupReturnPosition = Vector3D.Zero;

            if(api.PlayerEntity.PlayerEntityLogic != null) backupReturnPosition = api.PlayerEntity.PlayerEntityLogic.GetHomeOrDefault();
            // A false result sends the dialogue to bits[2]; on success the dialogue carries on
            // unchanged.
            if (!MagicTeleportComponent.TryReturn(api.PlayerEntity, backupReturnPosition, returnFromQuest))
            {
                api.RestartDialog(bits[2]);
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for branchEndMagicTeleportFailed. Needs: returnFromQuest, branchNode.");
            }
            bool _;
            if (!bool.TryParse(bits[1], out _))
            {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[1]);
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }
}
