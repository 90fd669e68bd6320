/*
 * Runs a scripted dialogue between this villager and a chosen partner, walking over first when
 * they are more than 5 units apart. It reserves the partner, retrying once a second. It then
 * approaches until within 3 units, or until the path ends, the budget runs out or the reservation
 * is lost. Both villagers face each other while the dialogue's yielded waits are passed through.
 * Afterwards their look settings are restored, the partner is released and this villager goes
 * idle.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Conversation;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts
{
    public class ConverseWithOtherSpecificVillagerScript : IScript
    {

        public static ConverseWithOtherSpecificVillagerScript Instance = new ConverseWithOtherSpecificVillagerScript();

        public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

        public string Code()
        {
            return "dornenor.script.ConverseWithOtherSpecificVillagerScript";
        }
        /// <summary>
        /// The plain entry point is not supported; callers must use the overload that takes a
        /// partner, a conversation code and a player.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager)
        {
            throw new NotImplementedException("Use Start(village, conversationPartner, conversationCode)");
        }

        public IEnumerable<Timestep> Start(Villager villager, Villager conversationPartner, string conversationCode, Entity player)
        {
            // Rejects a missing partner, an empty code or a conversation with itself, and ends
            // without starting any other script.
            if (conversationPartner == null || conversationCode.IsNullOrEmpty() || conversationPartner.Id == villager.Id)
            {
                yield break;
            }
            // If the partner has no nearby wander waypoint, the script ends before any reservation
            // is made.
            if (villager.Village.WaypointManager.FindNearbyWanderWaypoint(conversationPartner) is Waypoint waypoint)
            {
                // Waits here, retrying each second, until the partner accepts the reservation.
                while (!conversationPartner.ReserveForConversation(villager, true))
                {
                    yield return villager.Step + Constants.TimestepsPerSecond;
                }
                Vector3D offset = villager.Physics().Position - conversationPartner.Physics().Position;
                Console.WriteLine("Checking for distance between npcs:  " + offset.Length());
                if (offset.Length() > 5)
                {
                    Console.WriteLine("Too far away. Attempting to walk to villager now.");
                    Vector3D pos = conversationPartner.Physics().Position;
                    // The casts truncate toward zero: for example, 3.8 becomes 3 and -2.7 becomes
                    // -2.
                    Vector3I walkPos = new Vector3I((int)pos.X, (int)pos.Y, (int)pos.Z);
                    Console.WriteLine("End position is: " + walkPos);
                    villager.WalkPath(new PathWalkTarget(walkPos), waypoint, WalkParameters, double.MaxValue);
                    var timeout = villager.Step + 45000000L;

                    while (timeout > villager.Step)
                    {
                        // A null ConversationMaster is treated as the reservation being gone, so
                        // the walker stops and goes idle.
                        if (conversationPartner.ConversationMaster == null)
                        {
                            Console.WriteLine("Conservation Partner taken");
                            villager.StopFollowingPath();
                            villager.GoIdle();
                            yield break;
                        }
                        if (!villager.IsFollowingPath())
                        {
                            break;
                        }
                        offset = villager.Physics().Position - conversationPartner.Physics().Position;
                        // Stops inside the 5-unit threshold, so the talk starts less than 3 units
                        // apart unless the path or the budget ends first.
                        if (offset.Length() < 3)
                        {
                            break;
                        }
                        yield return villager.Step + 1;
                    }
                    Console.WriteLine("Stopping path.");
                    villager.StopFollowingPath();
                }
                Console.WriteLine("Making NPC's look at each other.");
                // Each look-suppression setting is captured before it is changed, so both can be
                // restored after the dialogue.
                bool villagerSuppress = villager.SuppressLook;
                villager.LookAt(conversationPartner.EntityId);
                villager.SetSuppressLook(true);
                bool conversationPartnerSuppress = conversationPartner.SuppressLook;
                conversationPartner.StopEverythingForConversation();
                conversationPartner.LookAt(villager.EntityId);
                Console.WriteLine("Starting conversation.");
                NPCConversationSpecification conversation = GameContext.DialogueDatabase.GetConversation(conversationCode);
                var state = new NPCConversationState(villager, conversationPartner, conversation, player);
                // The dialogue's own waits are forwarded unchanged, so the dialogue sets the pace
                // of this script until it finishes.
                foreach (Timestep waitStep in state.RunDialog())
                    yield return waitStep;

                Console.WriteLine("Ending conversation.");

                // Teardown order: clear look targets and restore settings, clear interactions,
                // release the partner, then stop this villager and send it idle.
                conversationPartner.LookAt(EntityId.NullEntityId);
                conversationPartner.SetSuppressLook(conversationPartnerSuppress);
                villager.LookAt(EntityId.NullEntityId);
                villager.SetSuppressLook(villagerSuppress);
                conversationPartner.ClearInteractions();
                conversationPartner.ReleaseFromNPCConversation();
                villager.ClearInteractions();
                villager.Stop();
                villager.GoIdle();
            }
        }
    }
}
