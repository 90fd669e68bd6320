/*
 * Holds three idle scripts that share one loop run every 1000 steps. Each pass first exits on a
 * conversation request or an interaction, then re-resolves or searches for the nearest visible
 * player. The villager looks at that player when within 7.0 units and otherwise turns to a random
 * heading from time to time. StandAroundIdleScript stops after 45,000,000 steps. The Job variant
 * also quits once a counter of close-player polls runs out, and the third variant has no timeout
 * at all. On every way out, the look target is cleared.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class StandAroundIdleScript : IScript {
        public static StandAroundIdleScript Instance = new StandAroundIdleScript();

        public string Code() {
            return "dornenor.script.StandAroundIdle";
        }

        /// <summary>
        /// The cached player and its id persist across polls, so a player only has to be searched
        /// for again after the cache is dropped.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep timeout = villager.Step + 45 * 1000000L;
            // A default Timestep lets a random heading be picked on the first pass in which no
            // player is being watched.
            Timestep pickDirectionDelay = new Timestep();
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;
            // Holds the step until which a player who has walked out of range stays cached.
            Timestep focusGrace = new Timestep();

            while (timeout > villager.Step) {
                if (villager.PollConversationRequest()) {
                    // The look target is cleared on every exit so the villager does not keep
                    // staring at a player after the script ends.
                    villager.LookAt(EntityId.NullEntityId);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.LookAt(EntityId.NullEntityId);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // TryGetEntity overwrites player through its out parameter. The explicit null
                // keeps a failed lookup from leaving a stale entity cached.
                if (player != null && !ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                    player = null;
                }

                if (player == null) {
                    player = ServerContext.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                }

                bool lookingAtPlayer = false;
                // Players flagged NPCsDontStare are neither looked at nor counted, and such a
                // player is not recorded as playerId.
                if (player != null && !player.PlayerEntityLogic.NPCsDontStare) {
                    playerId = player.Id;
                    double distance = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                    if (distance < 7.0) {
                        villager.LookAt(player.Id);
                        lookingAtPlayer = true;
                        // Each close pass pushes the grace forward. For example, a player seen
                        // within 7.0 units at step S stays cached until S + 1,000,000 after
                        // walking off.
                        focusGrace = villager.Step + 1000 * 1000L;
                    } else {
                        villager.LookAt(EntityId.NullEntityId);
                        // Dropping the player only after the grace expires makes the next pass
                        // search again, which can pick up a nearer player.
                        if (villager.Step > focusGrace) {
                            player = null; //reset the player.
                        }
                    }
                }

                if (!lookingAtPlayer) {
                    if (pickDirectionDelay < villager.Step) {
                        // A random unit vector in 2D is laid on the horizontal XZ plane with a Y
                        // of 0, so the villager only turns and does not tilt.
                        var h = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        var heading = Heading.FromVector(new Vector3D(h.X, 0.0, h.Y));
                        villager.SmoothSetHeading(heading);
                        // The next turn comes after a random delay between 2,000,000 and
                        // 15,000,000 steps.
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2 * 1000000, 15 * 1000000);
                    }
                }

                yield return villager.Step + 1000L;
            }
            // Reached only when the timeout ends the loop normally.
            villager.LookAt(EntityId.NullEntityId);
        }
    }

    /// <summary>
    /// Idle script for villagers on a job. It gives up early when a player keeps standing close
    /// while the villager is away from its main tool.
    /// </summary>
    public class StandAroundIdleScriptJob : IScript {
        public static StandAroundIdleScriptJob Instance = new StandAroundIdleScriptJob();

        public string Code() {
            return "dornenor.script.StandAroundIdleJob";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep timeout = villager.Step + 45 * 1000000L;
            Timestep pickDirectionDelay = new Timestep();
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;
            Timestep focusGrace = new Timestep();
            // Starts at 50 plus a random extra amount and counts one close-player poll each time.
            int stepsBeforeQuitting = 50 + GameContext.RandomSource.Next(75);

            while (timeout > villager.Step && stepsBeforeQuitting > 0) {
                if (villager.PollConversationRequest()) {
                    villager.LookAt(EntityId.NullEntityId);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.LookAt(EntityId.NullEntityId);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (player != null && !ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                    player = null;
                }

                if (player == null) {
                    player = ServerContext.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                }

                bool lookingAtPlayer = false;
                if (player != null && !player.PlayerEntityLogic.NPCsDontStare) {
                    playerId = player.Id;
                    double distance = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                    if (distance < 7.0) {
                        // Only polls that happen away from the main tool count. Near the tool, the
                        // villager can face a close player for as long as it likes.
                        if (!villager.IsNextToMainTool()) {
                            stepsBeforeQuitting--;
                        }
                        villager.LookAt(player.Id);
                        lookingAtPlayer = true;
                        // A grace of 300,000 steps, shorter than the 1,000,000 used by the other
                        // two scripts, so a departing player is dropped sooner.
                        focusGrace = villager.Step + 300 * 1000L;
                    } else {
                        villager.LookAt(EntityId.NullEntityId);
                        if (villager.Step > focusGrace) {
                            player = null; //reset the player.
                        }
                    }
                }

                if (!lookingAtPlayer) {
                    if (pickDirectionDelay < villager.Step) {
                        var h = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        var heading = Heading.FromVector(new Vector3D(h.X, 0.0, h.Y));
                        villager.SmoothSetHeading(heading);
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2 * 1000000, 15 * 1000000);
                    }
                }
                yield return villager.Step + 1000L;
            }
            villager.LookAt(EntityId.NullEntityId);
        }
    }

    /// <summary>
    /// Stand-around idle script with no timeout. It ends only through a conversation request or an
    /// interaction.
    /// </summary>
    public class StandAroundIdleScriptAndDontGoIdleScript : IScript {
        public static StandAroundIdleScriptAndDontGoIdleScript Instance = new StandAroundIdleScriptAndDontGoIdleScript();

        public string Code() {
            return "dornenor.script.StandAroundIdleScriptAndDontGoIdleScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep pickDirectionDelay = new Timestep();
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;
            Timestep focusGrace = new Timestep();

            // There is no exit other than the two checks below. On other passes the script never
            // finishes by itself.
            while (true) {
                if (villager.PollConversationRequest()) {
                    villager.LookAt(EntityId.NullEntityId);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.LookAt(EntityId.NullEntityId);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (player != null && !ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                    player = null;
                }

                if (player == null) {
                    player = ServerContext.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                }

                bool lookingAtPlayer = false;
                if (player != null && !player.PlayerEntityLogic.NPCsDontStare) {
                    playerId = player.Id;
                    double distance = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                    if (distance < 7.0) {
                        villager.LookAt(player.Id);
                        lookingAtPlayer = true;
                        focusGrace = villager.Step + 1000 * 1000L;
                    } else {
                        villager.LookAt(EntityId.NullEntityId);
                        if (villager.Step > focusGrace) {
                            player = null; //reset the player.
                        }
                    }
                }

                if (!lookingAtPlayer) {
                    if (pickDirectionDelay < villager.Step) {
                        var h = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        var heading = Heading.FromVector(new Vector3D(h.X, 0.0, h.Y));
                        villager.SmoothSetHeading(heading);
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2 * 1000000, 15 * 1000000);
                    }
                }

                yield return villager.Step + 1000L;
            }
        }
    }
}
