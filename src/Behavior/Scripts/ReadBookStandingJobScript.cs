/*
 * Variant of the standing book-reading script for villagers on a job. It spawns a random item from
 * the book categories, turns the villager, equips the item and loops the reading emote for up to
 * 60,000,000 steps. It also quits early once a nearby player has been counted often enough while
 * the villager is away from its main tool. A conversation request or an interaction stops the
 * reading at once. Every exit plays the end emote and unequips the book, and an interaction then
 * starts PlayerDialogueScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ReadBookStandingJobScript : IScript {
        public static ReadBookStandingJobScript Instance = new ReadBookStandingJobScript();
        private static readonly HashSet<string> BookCategories = new HashSet<string>() { "book", "open" };

        public string Code() {
            return "dornenor.script.ReadBookStandingJobScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Pair<Item, ItemConfiguration> spawnResult = GameContext.ItemDatabase.SpawnRandomItemWithCategories(
                GameContext.RandomSource, BookCategories);

            Item item = spawnResult.A;

            // A failed spawn only logs the attempted configuration and ends the script, so no
            // emote plays and nothing is equipped.
            if (item == null || item.Same(Item.NullItem)) {
                Logger.WriteLine("Failed to spawn a book for the npc to read. Attempted: " + spawnResult.B);
                yield break;
            }

            villager.SmoothSetHeading(villager.Heading().X_());
            villager.EquipItem(item);

            yield return villager.Step + villager.Emote("dornenor.emote.Read.begin");

            Timestep timeout = villager.Step + 60*1000000L;
            // A default Timestep starts the emote due, so the first pass through the loop plays
            // the loop emote straight away.
            Timestep nextEmote = new Timestep();
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;

            // Counts down only on 1000-step polls in which a player within 7.0 units is found
            // while the villager is not next to its main tool. With 60 and a player standing close
            // the whole time, the script quits after about 60 polls.
            int stepsBeforeQuitting = 50 + GameContext.RandomSource.Next(75);

            while (timeout > villager.Step && stepsBeforeQuitting > 0) {
                if (villager.PollConversationRequest()) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
                    villager.EquipItem(Item.NullItem);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
                    villager.EquipItem(Item.NullItem);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (villager.Step > nextEmote) {
                    // Equips the book again if anything replaced it as the active item, checked
                    // each time the loop emote is due.
                    if (!villager.EntityLogic._entity.Inventory.ActiveItem().Item.Same(item)) {
                        villager.EquipItem(item);
                    }
                    nextEmote = villager.Step + villager.Emote("dornenor.emote.Read.loop");
                }

                // Player tracking runs only away from the main tool, so near the tool the
                // countdown is frozen and only the timeout ends the loop.
                if (!villager.IsNextToMainTool()) {
                    // Re-resolves the cached player by id each poll. If the lookup fails, the
                    // cache is cleared and a fresh nearest-player search runs.
                    if (player != null && !ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                        player = null;
                    }

                    if (player == null) {
                        player = ServerContext.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                    }

                    if (player != null) {
                        playerId = player.Id;
                        double distance = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                        if (distance < 7.0) {
                            stepsBeforeQuitting--;
                        }
                    }
                }
                // Polls every 1000 steps, twice the interval of the plain reading script.
                yield return villager.Step + 1000L;
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Read.end");
            villager.EquipItem(Item.NullItem);
        }
    }
}
