/*
 * Runs a scripted dialogue between this villager and a partner wherever they stand, then decides
 * who, if anyone, goes on talking to the player. After reserving the partner, retrying once a
 * second, both face each other. The dialogue's waits are then passed through while interactions on
 * both villagers are cleared at each step. Afterwards either both are released, or one is released
 * without going idle and started on PlayerDialogueScript with an interaction from the player.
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
    public class ConverseWithOtherSpecificVillagerWithoutMovingScript : IScript
    {

        public static ConverseWithOtherSpecificVillagerWithoutMovingScript Instance = new ConverseWithOtherSpecificVillagerWithoutMovingScript();

        public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

        public string Code()
        {
            return "dornenor.script.ConverseWithOtherSpecificVillagerWithoutMovingScript";
        }
        /// <summary>
        /// Entry point not supported; callers need the overload that takes a partner, a
        /// conversation code and a player.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager)
        {
            throw new NotImplementedException("Use Start(village, conversationPartner, conversationCode)");
        }

        public IEnumerable<Timestep> Start(Villager villager, Villager conversationPartner, string conversationCode, Entity player)
        {
            // A missing partner, an empty code or a conversation with itself ends the script at
            // once.
            if (conversationPartner == null || conversationCode.IsNullOrEmpty() || conversationPartner.Id == villager.Id)
            {
                yield break;
            }
            // There is no distance check or walk: the dialogue starts wherever both stand once the
            // partner is reserved.
            while (!conversationPartner.ReserveForConversation(villager, true))
            {
                yield return villager.Step + Constants.TimestepsPerSecond;
            }
            Console.WriteLine("Making NPC's look at each other.");
            bool villagerSuppress = villager.SuppressLook;
            villager.LookAt(conversationPartner.EntityId);
            villager.SetSuppressLook(true);
            bool conversationPartnerSuppress = conversationPartner.SuppressLook;
            conversationPartner.StopEverythingForConversation();
            conversationPartner.LookAt(villager.EntityId);

            Console.WriteLine("Starting conversation.");
            NPCConversationSpecification conversation = GameContext.DialogueDatabase.GetConversation(conversationCode);
            var state = new NPCConversationState(villager, conversationPartner, conversation, player);
            IEnumerable<Timestep> talkThroughTimeout = state.RunDialog();
            // Interactions on both villagers are cleared before each wait, so clicks during the
            // dialogue are dropped instead of piling up.
            foreach (Timestep waitStep in talkThroughTimeout)
            {
                villager.ClearInteractions();
                conversationPartner.ClearInteractions();
                yield return waitStep;
            }
            Console.WriteLine("Ending conversation.");

            conversationPartner.LookAt(EntityId.NullEntityId);
            conversationPartner.SetSuppressLook(conversationPartnerSuppress);
            villager.LookAt(EntityId.NullEntityId);
            villager.SetSuppressLook(villagerSuppress);
            // Cleared again after the last wait, so nothing from the dialogue carries into the
            // branches below.
            villager.ClearInteractions();
            conversationPartner.ClearInteractions();
            // A player who is gone or has no logic gets no follow-up talk, and both villagers are
            // released fully.
            if (player.IsDisposed || player.PlayerEntityLogic == null)
            {
                villager.ReleaseFromNPCConversation();
                conversationPartner.ReleaseFromNPCConversation();
            }
            else if (state.MasterWantsToTalkAfterwards)
            {
                // The partner is released normally while this villager is released without going
                // idle, given an interaction from the player and started on PlayerDialogueScript;
                // this branch is checked first, so it wins when both flags are set.
                conversationPartner.ReleaseFromNPCConversation();
                conversationPartner.ClearInteractions();
                villager.ReleaseFromNPCConversationWithoutGoingIdle();
                villager.ClearInteractions();
                villager.Interact(player, villager.EntityLogic);
                villager.StartScript(PlayerDialogueScript.Instance);
            }
            else if (state.PartnerWantsToTalkAfterwards)
            {
                // Mirror of the branch above: this villager goes idle and the partner goes on
                // talking with the player.
                villager.ReleaseFromNPCConversation();
                villager.ClearInteractions();
                conversationPartner.ReleaseFromNPCConversationWithoutGoingIdle();
                conversationPartner.ClearInteractions();
                conversationPartner.Interact(player, conversationPartner.EntityLogic);
                conversationPartner.StartScript(PlayerDialogueScript.Instance);
            }
            else
            {
                // Neither villager wants to go on talking, so both are released.
                villager.ReleaseFromNPCConversation();
                conversationPartner.ReleaseFromNPCConversation();
            }
        }
    }
}
