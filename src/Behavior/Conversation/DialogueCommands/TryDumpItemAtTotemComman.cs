/*
 * Builds an item from the arguments, finds a totem of the given type in the speaker's village and
 * picks a point on tiles of a given code inside it. One of the item is then dropped there.
 * Arguments are the item type and code read by SpawnItem, totem type bits[3], tile code bits[4]
 * and failure node bits[5]. If no totem is found or no point can be picked, the dialogue restarts
 * at the failure node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class TryDumpItemAtTotemComman : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "tryDumpItemAtTotemCommand";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var totems = new Lyst<Totem>();
            // Called with false here, while Verify calls it with true on the same arguments.
            var item = DialogueCommandsManager.SpawnItem(bits, false);
            api.Speaker.GetVillage().TryGetValidTotemsOfType(bits[3], totems);
            // Only the first totem found is used from here on.
            if (!(totems.Count > 0))
            {
                api.RestartDialog(bits[5]);
                yield break;
            }
            Waypoint w;
            PathWalkTarget p;
            if (totems[0].TryPickObjectPointWithinTotem(api.GetFacade(), bits[4], out p, out w))
            {
                // A clone of the item, in a stack of one, is dropped at the center of the picked
                // tile.
                api.GetFacade().SpawnDroppedItem(api.Speaker.Entity(), new ItemStack(item.Clone(null), 1), p.Position.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.Zero, false, false);
                Logger.WriteLine("Dumping item at: " + p.Position.ToTileCenterVector3D());
                yield break;
            }
            api.RestartDialog(bits[5]);
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 6)
            {
                throw new Exception("Incorrect number of arguments for tryDumpItemAtTotemCommand. Needs: item type, item code, totem, tilecode for dropping, failureNode");
            }
            DialogueCommandsManager.SpawnItem(bits, true);
            // Any exception from the totem lookup is replaced by a message naming the unknown
            // totem value.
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
