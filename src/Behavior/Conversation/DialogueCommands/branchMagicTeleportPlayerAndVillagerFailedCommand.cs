/*
 * Magic-teleports first the player and then the speaker into offmap template bits[1], then sets
 * the speaker's staying-still flag from bits[3]. Only the player's teleport uses the
 * setReturnLocation flag from bits[2]; the speaker's teleport passes false. Both teleports are
 * attempted whatever the other's result, and a failure of either restarts the dialogue at bits[4].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.TileStates;
using Dornenor.WorldGen.Structures;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class branchMagicTeleportPlayerAndVillagerFailedCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchMagicTeleportPlayerAndVillagerFailed";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var templateCode = bits[1];
            var setReturnLocation = bool.Parse(bits[2]);
            if (!MagicTeleportComponent.TryMagicTeleport(api.GetFacade().GetWorldGenInfo(), api.PlayerEntity, templateCode, setReturnLocation, null, null, null, true))
            {
                api.RestartDialog(bits[4]);
            }
            // Runs even when the player's teleport failed, because nothing returns after the first
            // RestartDialog.
            if (!MagicTeleportComponent.TryMagicTeleport(api.GetFacade().GetWorldGenInfo(), api.Speaker.Entity(), templateCode, false, null, null, null, true))
            {
                api.RestartDialog(bits[4]);
            }
            // Applied whatever the results of the two teleports.
            api.Speaker.SetStayingStill(bool.Parse(bits[3]));
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for branchMagicTeleportFailed. Needs: offmapTemplateCode, setReturnLocation, setStayingStill, branchNode.");
            }
            bool _;
            if (!bool.TryParse(bits[2], out _))
            {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
            }
            if (!bool.TryParse(bits[3], out _))
            {
                throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
            }
            if (!dialogue.NodeExists(bits[4]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[4]);
            }
        }
    }
}
