/*
 * Looks up a villager of the speaker's village by code and magic-teleports it to a marker inside
 * an offmap template. Arguments sit at indexes 1 to 5: villager code, template code,
 * setReturnLocation flag, marker name and failure node. Every failure on the way restarts the
 * dialogue at the failure node in bits[5]: an unknown villager, a marker that does not parse or a
 * refused teleport. Verify checks these arguments in advance, but Execute still re-parses the
 * marker with TryParse.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.TileStates;
using Dornenor.WorldGen.Structures;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class BranchMagicTeleportVillagerToOffmapMarkerFails : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchMagicTeleportVillagerToOffmapMarkerFails";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            // A villager code that is not present in this village falls through to the failure
            // node.
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager))
            {
                var setReturnLocation = bool.Parse(bits[3]);
                // The starting value is replaced by Enum.TryParse, which ignores case here; a
                // failed parse skips the teleport rather than falling back to this value.
                var marker = StructureTemplate.Marker.DefaultSpawnOverride;
                if (Enum.TryParse(bits[4], true, out marker))
                {
                    // Success ends the command with no branch, and this is the only path that
                    // avoids the restart below.
                    if (MagicTeleportComponent.TryMagicTeleport(api.GetFacade().GetWorldGenInfo(), villager.Entity(),
                        bits[2], setReturnLocation, null, null, null, true, marker))
                    {
                        yield break;
                    }
                }
            }

            // Reached on every failure above.
            api.RestartDialog(bits[5]);
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 6)
            {
                throw new Exception("Incorrect number of arguments for branchTeleportVillagerToWaypointFails. Needs: villagerCode, offmapTemplate, setReturnLocation, markerCode, failureNode");
            }
            VillagerDefinition _;
            // The villager code is checked only when the definition database exists; with no
            // database this check passes.
            if(ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
            bool _setReturnLocation;
            if (!bool.TryParse(bits[3], out _setReturnLocation))
            {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[3]);
            }
            var marker = StructureTemplate.Marker.DefaultSpawnOverride;
            // Case-insensitive, as in Execute, so any marker accepted here also parses at run
            // time.
            if (!Enum.TryParse(bits[4], true, out marker))
            {
                throw new Exception("Could not parse third argument as Marker enum: " + bits[4]);
            }
            if (!dialogue.NodeExists(bits[5]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[5]);
            }
        }
    }
}
