/*
 * Brings the speaking villager back from a magic teleport to the position stored in the player's
 * action cookies, branching to the node in bits[2] when the return fails. It then sets whether the
 * speaker stays still from bits[1].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.TileStates;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class BranchMagicTryVillagerReturnCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchMagicTryVillagerReturn";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // Each coordinate defaults to 0 when its cookie is absent, so with no cookies set the
            // position passed is the origin.
            var x = api.PlayerEntity.Logic.ActionFacade.GetActionCookie("lastMagicX", 0d);
            var y = api.PlayerEntity.Logic.ActionFacade.GetActionCookie("lastMagicY", 0d);
            var z = api.PlayerEntity.Logic.ActionFacade.GetActionCookie("lastMagicZ", 0d);
            // The staying-still flag below is applied whether or not the return succeeds, because
            // nothing returns after RestartDialog.
            if(!MagicTeleportComponent.TryReturn(api.Speaker.Entity(), true, null, null, null, new Vector3D(x, y, z)))
            {
                api.RestartDialog(bits[2]);
            }
            api.Speaker.SetStayingStill(bool.Parse(bits[1]));
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for branchMagicTeleportFailed. Needs: setStayingStill, branchNode.");
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
            bool _;
            if (!bool.TryParse(bits[1], out _))
            {
                throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[1]);
            }
        }
    }
}
