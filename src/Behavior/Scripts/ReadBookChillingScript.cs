/*
 * Has the villager produce a random item from the given categories, hold it while looping a
 * reading emote until a timeout, then unequip it and play a sit-ending emote. Each yield returns
 * the current Step plus what Emote returns, so the script waits that long after every emote.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Behavior.Scripts {
    public class ReadBookChillingScript : IScript {
        public static ReadBookChillingScript Instance = new ReadBookChillingScript();

        /// <summary>
        /// Categories passed to the item database when spawning the book.
        /// </summary>
        private static readonly HashSet<string> BookCategories = new HashSet<string> { "book", "open" };

        public string Code() {
            return "dornenor.script.ReadBookChillingScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var spawnResult = GameContext.ItemDatabase.SpawnRandomItemWithCategories(GameContext.RandomSource, BookCategories);
            var item = spawnResult.A;
            // A null or NullItem spawn logs the attempted value (spawnResult.B) and ends before
            // any emote.
            if (item == null || item.Same(Item.NullItem)) {
                Logger.WriteLine("Failed to spawn a book for the npc to read. Attempted: " + spawnResult.B);
                yield break;
            }

            villager.SmoothSetHeading(villager.Heading().X_());
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.SpawnBook.begin");
            villager.EquipItem(item);
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.SpawnBook.end");
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.ReadBook.start");

            // Time to "read the book"
            var timeout = villager.Step + (60000000L);
            // The loop plays whole emotes, so reading can run past the timeout by up to one loop
            // emote.
            while (timeout > villager.Step) {
                yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.ReadBook.loop");
            }

            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.ReadBook.end");

            // Time to put the book "away"
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.SpawnBook.begin");
            // Equipping Item.NullItem replaces the book in the villager's hands.
            villager.EquipItem(Item.NullItem);
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.SpawnBook.end");

            yield return villager.Step + villager.Emote("dornenor.emote.SitOnGround.end");
        }
    }
}
