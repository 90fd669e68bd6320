/*
 * Lets a villager start a conversation with another villager checked in at a populated waypoint.
 * The partner is reserved first, and the initiator then walks to the waypoint while checking each
 * step. Once the walk ends, both face each other while an NPCConversationState runs a random
 * conversation from the dialogue database. Afterwards both looks are cleared, the partner is
 * released and the initiator goes idle.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Conversation;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ConverseWithOtherVillagersScript : IScript {
        public static ConverseWithOtherVillagersScript Instance = new ConverseWithOtherVillagersScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ConverseWithOtherVillagersScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var waypoint = villager.Village.WaypointManager.FindPopulatedWaypoint(villager);

            if (waypoint != null) {

                // Picks a uniformly random entry of CheckedIn; the initiator may pick itself, in
                // which case the script ends having done nothing.
                var partnerId = waypoint.CheckedIn.ElementAt(GameContext.RandomSource.Next(waypoint.CheckedIn.Count));
                if (partnerId == villager.Id) yield break;

                var partner = villager.Village.GetVillager(partnerId);
                // If the reservation fails the script ends before walking, so there is nothing to
                // release.
                if (!partner.ReserveForConversation(villager, false)) yield break;

                villager.WalkPath(new PathWalkTarget(waypoint.Position), waypoint, WalkParameters, double.MaxValue);

                var timeout = villager.Step + 45000000L;

                while (timeout > villager.Step) {
                    EntityId id;
                    if (villager.PeekWasInteracted(out id)) {
                        villager.StopFollowingPath();
                        partner.ReleaseFromNPCConversation();
                        villager.StartScript(PlayerDialogueScript.Instance);
                        yield break;
                    }

                    // If the partner no longer has a ConversationMaster, the initiator abandons
                    // the walk and idles without running any dialogue.
                    if (partner.ConversationMaster == null) {
                        villager.StopFollowingPath();
                        villager.GoIdle();
                        yield break;
                    }

                    if (!villager.IsFollowingPath()) {
                        break;
                    }

                    yield return villager.Step + 1L;
                }

                villager.StopFollowingPath();
                villager.LookAt(partner.EntityId);
                partner.LookAt(villager.EntityId);

                var conversation = GameContext.DialogueDatabase.GetRandomNPCConversation();
                var state = new NPCConversationState(villager, partner, conversation, null);
                // The dialogue's own timesteps are passed straight through, so the conversation
                // runs inside this script's schedule.
                foreach (var timestep in state.RunDialog()) yield return timestep;

                partner.LookAt(EntityId.NullEntityId);
                villager.LookAt(EntityId.NullEntityId);
                partner.ReleaseFromNPCConversation();
                villager.Stop();
                villager.GoIdle();
            }
        }
    }
}
