/*
 * Chooses the next script for an idle villager, starts it, and ends without yielding a step.
 * Checks run in order and the first match wins. Outside the waking hours window the villager
 * usually goes home. A villager with an active quest sometimes emotes about it. A villager marked
 * as staying still chills. Otherwise a weighted random choice picks among leisure scripts.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Scripts {
    public class IdleNpcScript : IScript {
        public static IdleNpcScript Instance = new IdleNpcScript();

        public string Code() {
            return "dornenor.script.IdleNpcScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var cycle = ServerContext.VillageDirector.UniverseFacade.DayNightCycle();
            // True when the day phase is before the wake-up phase or after the home phase.
            if (cycle.Phase < Constants.WakeUpTimePhase || cycle.Phase > Constants.VillagerHomePhase) {
                // Passes unless Next(10) returns 0. When it fails, the villager falls through to
                // the remaining checks.
                if (GameContext.RandomSource.Next(10) > 0) {
                    villager.StartScript(ChillAtHomeScript.Instance);
                    yield break;
                }
            }

            // Passes only when Next(5) returns 4 or more, and only for a villager that has an
            // active quest.
            if (villager.ActiveQuest != null && GameContext.RandomSource.Next(5) > 3) {
                villager.StartScript(QuestEmoteScript.Instance);
                yield break;
            }

            if (villager.StayingStill) {
                villager.StartScript(ChillingScript.Instance);
                yield break;
            }

            // Villagers that ignore the tavern get no tavern option. The weights total 67.5, of
            // which ChillScript carries 30.
            if (villager.Definition.IgnoreTavern) {
                villager.StartScript(GameContext.RandomSource.WeighedChoice(
                    new KeyValuePair<double, System.Func<IScript>>(
                        5.0,
                        () => ChillAtHomeScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        7.5,
                        () => CheckOutShopScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        10.0,
                        () => KickStoneScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        15.0,
                        () => WanderScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        30.0,
                        () => ChillScript.Instance)));
            } else {
                // Same table plus ChillAtTavernScript at 5.0, for a total weight of 72.5.
                villager.StartScript(GameContext.RandomSource.WeighedChoice(
                    new KeyValuePair<double, System.Func<IScript>>(
                        5.0,
                        () => ChillAtHomeScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        5.0,
                        () => ChillAtTavernScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        7.5,
                        () => CheckOutShopScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        10.0,
                        () => KickStoneScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        15.0,
                        () => WanderScript.Instance),
                    new KeyValuePair<double, System.Func<IScript>>(
                        30.0,
                        () => ChillScript.Instance)));
            }

            // Start itself yields no step. The script chosen above takes over.
            yield break;
        }
    }
}
