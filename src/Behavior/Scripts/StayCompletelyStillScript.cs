/*
 * Holds a villager in place for a fixed step budget, checking every 1000 steps for a conversation
 * request or a player interaction. Every exit clears its look target; only an interaction also
 * stops it and starts dialogue.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts
{
    public class StayCompletelyStillScript : IScript
    {

        public static StayCompletelyStillScript Instance = new StayCompletelyStillScript();

        public string Code()
        {
            return "dornenor.script.StayCompletelyStill";
        }
        public IEnumerable<Timestep> Start(Villager villager)
        {
            var timeout = villager.Step + 45000000L;
            while (timeout > villager.Step)
            {
                // A pending conversation request ends this script without starting another one.
                if (villager.PollConversationRequest())
                {
                    villager.LookAt(EntityId.NullEntityId);
                    yield break;
                }
                if (villager.PeekWasInteracted(out var id))
                {
                    villager.LookAt(EntityId.NullEntityId);
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }
                yield return villager.Step + 1000;
            }
            villager.LookAt(EntityId.NullEntityId);
        }
    }
}
