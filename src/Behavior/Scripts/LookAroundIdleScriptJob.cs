/*
 * Looks around like the plain idle script, but besides the 45000000-unit timeout it keeps a budget
 * of counted steps. The budget is spent only while the villager is not next to its main tool and a
 * player is within 7 units. The loop checks every 1000 units and keeps a handle to the nearest
 * visible player between passes.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class LookAroundIdleScriptJob : IScript {
        public static LookAroundIdleScriptJob Instance = new LookAroundIdleScriptJob();

        public string Code() {
            return "dornenor.script.LookAroundIdleJob";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep timeout = villager.Step + 45000000L;
            var pickDirectionDelay = default(Timestep);
            var nextEmote = default(Timestep);
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;
            
            // Next(75) gives 0 to 74, so the budget is 50 to 124, and it drops by one for each
            // 1000-unit check that sees a nearby player.
            int stepsBeforeQuitting = 50 + GameContext.RandomSource.Next(75);

            while (timeout > villager.Step && stepsBeforeQuitting > 0) {
                if (villager.PollConversationRequest()) {
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (nextEmote < villager.Step) {
                    if (pickDirectionDelay < villager.Step) {
                        Vector2D dir = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        Heading heading = Heading.FromVector(new Vector3D(dir.X, 0.0, dir.Y));
                        villager.SmoothSetHeading(heading);
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2000000, 10000000);
                    }

                    nextEmote = villager.Step + villager.Emote("dornenor.emote.LookAround");
                }

                if (!villager.IsNextToMainTool()) {
                    // A remembered player that can no longer be fetched by id is dropped, so the
                    // nearest visible player is looked up again below.
                    if (player != null && !ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                        player = null;
                    }
            
                    if (player == null) {
                        player = ServerContext.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                    }
            
                    if (player != null) {
                        playerId = player.Id;
                        double distance = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                
                        // Only a distance under 7 counts. With no player in view, or with the
                        // villager next to its main tool, the budget is untouched and only the
                        // timeout ends the script.
                        if (distance < 7) stepsBeforeQuitting--;
                    }
                }
                
                yield return villager.Step + 1000L;
            }
        }
    }
}
