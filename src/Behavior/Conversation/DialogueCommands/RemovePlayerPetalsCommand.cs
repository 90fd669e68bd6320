/*
 * Dialogue command that takes an amount of petals from the player's money between the dock emotes.
 * Verify requires an int amount.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class RemovePlayerPetalsCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "removePlayerPetals";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var amount = int.Parse(bits[1]);
			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.begin");
			// The sign is forced negative, so 20 and -20 both remove 20. The deduction runs after
			// the begin emote's timestep, partway through the animation.
			api.PlayerEntity.PlayerEntityLogic.Inventory().AdjustMoney(-Math.Abs(amount), false);
			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.end");
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new Exception("Incorrect number of arguments for removePlayerPetals. Needs: amount.");
			}

			int val;
			if (!int.TryParse(bits[1], out val))
			{
				throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
			}
		}
	}
}
