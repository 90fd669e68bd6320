/*
 * Makes the villager read a randomly spawned book while standing. It turns the villager, equips
 * the book, plays the begin emote and then polls every 500 steps for up to 60,000,000 steps. While
 * reading it replays the loop emote whenever the last one has ended and re-equips the book if it
 * was replaced. A conversation request or an interaction ends reading early, and an interaction
 * also hands the villager to PlayerDialogueScript. Every way out plays the end emote and sets the
 * held item back to NullItem.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ReadBookStandingScript : IScript {
        public static ReadBookStandingScript Instance = new ReadBookStandingScript();
        private static readonly HashSet<string> BookCategories = new HashSet<string>() { "book", "open" };

        public string Code() {
            return "dornenor.script.ReadBookStandingScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Pair<Item, ItemConfiguration> spawnResult = GameContext.ItemDatabase.SpawnRandomItemWithCategories(GameContext.RandomSource, BookCategories);
            Item item = spawnResult.A;
            // When no book can be spawned, the attempt is logged and the script ends at once, with
            // no emote and no equipped item.
            if (item == null || item.Same(Item.NullItem)) {
                Logger.WriteLine("Failed to spawn a book for the npc to read. Attempted: " + spawnResult.B);
                yield break;
            }

            villager.SmoothSetHeading(villager.Heading().X_());
            villager.EquipItem(item);

            yield return villager.Step + villager.Emote("dornenor.emote.Read.begin");

            Timestep timeout = villager.Step + 60 * 1000000L;
            // Starting at a default Timestep makes the loop emote play on the first pass.
            Timestep nextEmote = new Timestep();
            while (timeout > villager.Step) {
                if (villager.PollConversationRequest()) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
                    villager.EquipItem(Item.NullItem);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
                    villager.EquipItem(Item.NullItem);
                    // The villager is stopped and the item dropped before the dialogue script
                    // takes over.
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (villager.Step > nextEmote) {
                    if (!villager.EntityLogic._entity.Inventory.ActiveItem().Item.Same(item)) {
                        villager.EquipItem(item);
                    }
                    nextEmote = villager.Step + villager.Emote("dornenor.emote.Read.loop");
                }

                yield return villager.Step + 500L;
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
            villager.EquipItem(Item.NullItem);
        }
    }
}
