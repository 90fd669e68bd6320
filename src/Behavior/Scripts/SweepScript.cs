/*
 * Makes the villager sweep with a broom. The broom already held is reused when the active item
 * carries the "broom" category; otherwise a broom is spawned and equipped. Three-part sweep cycles
 * repeat until 3,000,000 steps have passed. An interaction hands the villager to
 * PlayerDialogueScript. After the timeout, the villager plays the end emote and moves on to
 * WanderScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class SweepScript : IScript {
        public static SweepScript Instance = new SweepScript();

        public string Code() {
            return "dornenor.script.SweepScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            // Records whether this script equipped the broom, so the normal exit only unequips a
            // broom it spawned.
            bool spawnedBroom = false;
            Item item = villager.EntityLogic._entity.Inventory.ActiveItem().Item;
            if (item == Item.NullItem || !item.GetCategories().Contains("broom")) {
                Pair<Item, ItemConfiguration> spawnResult = GameContext.ItemDatabase.SpawnRandomItemWithCategory(GameContext.RandomSource, "broom");
                item = spawnResult.A;
                if (item == null || item.Same(Item.NullItem)) {
                    Logger.WriteLine("Failed to spawn a broom for the npc. Attempted: " + spawnResult.B);
                    yield break;
                }
                spawnedBroom = true;
                villager.EquipItem(item);
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Broom.begin");

            // The timeout is checked only between full cycles, so the last cycle can run past it
            // by up to one cycle of emotes.
            Timestep timeout = villager.Step + 3 * 1000000L;

            while (timeout > villager.Step) {
                EntityId id;
                // Interaction is checked once per cycle, not during its three emotes. This path
                // unequips the held item whether or not it was spawned here.
                if (villager.PeekWasInteracted(out id)) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Broom.end");
                    villager.EquipItem(Item.NullItem);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // Equips the broom again at the start of each cycle if anything replaced it.
                if (!villager.EntityLogic._entity.Inventory.ActiveItem().Item.Same(item)) {
                    villager.EquipItem(item);
                }

                yield return villager.Step + villager.Emote("dornenor.emote.Broom.startSweep");
                yield return villager.Step + villager.Emote("dornenor.emote.Broom.loop");
                yield return villager.Step + villager.Emote("dornenor.emote.Broom.endSweep");
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Broom.end");
            if (spawnedBroom) {
                villager.EquipItem(Item.NullItem);
            }
            villager.Stop();
            villager.StartScript(WanderScript.Instance);
        }
    }
}
