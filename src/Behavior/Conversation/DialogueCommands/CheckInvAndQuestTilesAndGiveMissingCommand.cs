/*
 * Tops up a player's placer items for a quest tile so that quest entities already placed in the
 * speaker's village, plus placers in the player's inventory and mail, reach a required count.
 * Execute reads the tile code from bits[1] and the count from bits[2] and returns early once
 * enough are placed. Otherwise it builds a placer stack for the shortfall, then either mails it or
 * drops it from the speaker between two emote timesteps. Verify checks the same arguments before
 * the dialogue runs.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class CheckInvAndQuestTilesAndGiveMissingCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "checkInvAndQuestTilesAndGiveMissing"; } }
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var playerEntity = api.PlayerEntity;
            var speaker = api.Speaker;

            var count = int.Parse(bits[2]);
            var tileCode = bits[1];

            // Only entities already placed in the village count here; the player's unplaced
            // placers are added further down.
            var placed = api.Speaker.GetVillage().GetNumberQuestEntitiesWithCode(tileCode);

            // With count 3 and 3 placed, nothing is given, even if the player holds none.
            if (placed >= count)
            {
                yield break;
            }

            var mailItemIfFull = true;

            if (bits.Length > 3)
            {
                mailItemIfFull = bool.Parse(bits[3]);
            }

            // Placers waiting in the player's mail count as owned, so a full-inventory mailing on
            // an earlier run is not given again.
            var inventory = playerEntity.Inventory.CountItemsWithCode(tileCode);
            inventory += api.Speaker.GetFacade().CountItemsWithCodeInMail(playerEntity.PlayerEntityLogic.Uid(), tileCode);

            bool dontGiveStack = false;

            // Example: count 5, placed 1, inventory plus mail 2, so 3 < 5 and a stack of 5 - 3 = 2
            // placers is built.
            if (placed + inventory < count)
            {
                // The blob describes a placer for this tile and is released as soon as the stack
                // has been spawned from it.
                var itemBlob = BlobAllocator.Blob(true);
                itemBlob.SetString("kind", "dornenor.item.Placer");
                itemBlob.SetString("tile", tileCode);
                itemBlob.SetLong("quantity", count - (placed + inventory));

                var itemStack = GameContext.ItemDatabase.SpawnItemStack(itemBlob, null);
                Blob.Deallocate(ref itemBlob);

                // Only a stack that cannot fit even partly takes this path; a partial fit is
                // dropped as usual.
                if (!playerEntity.PlayerEntityLogic.CanFitSomeOfStackInInventory(itemStack))
                {
                    var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams, false);
                    playerEntity.PlayerEntityLogic.ShowNotification(note);
                    if (mailItemIfFull)
                    {
                        // A quest item that the inventory can force in is still dropped rather
                        // than mailed, even when mailing is allowed.
                        if (!(itemStack.Item.GetComponents().Contains<QuestItemComponent>() && playerEntity.Inventory.CanForceQuestItem()))
                        {
                            dontGiveStack = true;
                            api.AddToItemMail(itemStack);
                        }
                    }
                }

                // Each yield hands back the speaker's current step plus the emote's value, so the
                // drop happens between the begin and end emotes.
                yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
                if (!dontGiveStack) ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, itemStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
                yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
            }
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new System.Exception("Incorrect number of arguments for checkInvAndQuestTilesAndGiveMissing. Needs: tileCode, quantity, [opt]mailItemIfFull.");
            }

            var tileDatabase = GameContext.TileDatabase;
            var tileConfig = tileDatabase.GetTileConfiguration(bits[1]);

            int quant;
            if (!int.TryParse(bits[2], out quant))
            {
                throw new System.Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
            }
            bool mailItemIfFull;
            // The fourth argument is optional; when present it must parse as a bool, as Execute
            // parses it with bool.Parse.
            if (bits.Length > 3 && !bool.TryParse(bits[3], out mailItemIfFull))
            {
                throw new System.Exception("Unable to parse the fourth argument as an bool. Was: " + bits[3]);
            }

        }
    }
}
