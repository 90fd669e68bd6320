/*
 * Teleports villager bits[1] of the speaker's village to waypoint kind bits[2]. On success it
 * freezes the villager: coroutines reset, movement stopped, night teleport refused, quests expired
 * and staying still set. A missing villager or a failed teleport restarts the dialogue at bits[3].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class TryTeleportVillagerToWaypointAndKeepStillCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "tryTeleportVillagerToWaypointAndKeepStill";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            // The null check also covers a lookup that reports success but yields no villager.
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager) && villager != null)
            {
                if(api.Speaker.GetVillage().TryTeleportVillagerToWaypoint(villager, bits[2]))
                {
                    // These steps run only after a successful teleport, so a failed move leaves
                    // the villager's state untouched.
                    villager.ForceResetCoroutines();
                    villager.Stop();
                    villager.SetRefuseNightTeleport();
                    api.Speaker.GetVillage().ExpireQuestsInvolvingVillager(villager);
                    villager.SetStayingStill(true);
                    yield break;
                }
            }
            api.RestartDialog(bits[3]);
        }
        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 4)
            {
                throw new Exception("Incorrect number of arguments for teleportVillagerToMarkerAndKeepStill. Needs: villagerCode, waypointKind, failureNode");
            }
            VillagerDefinition _;
            // Checked only when the definition database exists; the waypoint kind in bits[2] is
            // not checked here.
            if (ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
            if (!dialogue.NodeExists(bits[3]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[3]);
            }
        }
    }
}
