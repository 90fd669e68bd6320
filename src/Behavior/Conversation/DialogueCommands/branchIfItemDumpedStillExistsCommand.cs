/*
 * Checks whether the item described by the arguments is near a point on tiles of code bits[4]
 * inside the first totem of type bits[3], and restarts at bits[5] when it is not found. Up to five
 * points are picked, and the first hit ends the search. With no totem of that type the command
 * ends without branching.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Tiles;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class branchIfItemDumpedStillExistsCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchIfItemDumpedDoesntExists";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var totems = new Lyst<Totem>();
            var item = DialogueCommandsManager.SpawnItem(bits, false);
            api.Speaker.GetVillage().TryGetValidTotemsOfType(bits[3], totems);
            // No totem means no branch at all, unlike a failed search, which branches.
            if (!(totems.Count > 0))
            {
                yield break;
            }

            var found = false;
            for (int i = 0; i < 5; i++)
            {
                Waypoint w;
                PathWalkTarget p;
                if (totems[0].TryPickObjectPointWithinTotem(api.GetFacade(), bits[4], out p, out w))
                {
                    // The tile-center point and 20 are passed to IsItemInArea together with the
                    // item built from the arguments.
                    if (api.GetFacade().IsItemInArea(p.Position.ToTileCenterVector3D(), 20, item))
                    {
                        found = true;
                        break;
                    }
                }
            }
            // Also reached when all five picks fail, so a point that cannot be picked counts the
            // same as the item not being found.
            if(!found)
            {
                api.RestartDialog(bits[5]);
                yield break;
            }
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 6)
            {
                throw new Exception("Incorrect number of arguments for changeVillagerDefinition. Needs: item type, item code, totem, tilecode for dropping, successNode");
            }
            // SpawnItem with true checks the item arguments; any exception it raises aborts
            // Verify.
            DialogueCommandsManager.SpawnItem(bits, true);
            try
            {
                GameContext.TotemDatabase.GetTotemConfiguration(bits[3]);
            }
            catch
            {
                throw new Exception("Unable to find the totem for the value: " + bits[3]);
            }
            if (!dialogue.NodeExists(bits[5]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[5]);
            }
        }
    }
}
