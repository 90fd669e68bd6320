/*
 * Dialogue command that gives the player an amount of petals as coin items dropped on the ground.
 * Currency.ConvertAmount splits the amount into coin stacks, and each stack is dropped from the
 * speaker between the dock emotes. Verify requires an int amount.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items.Currency;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class GivePlayerPetalsCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "givePlayerPetals";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			// The amount is parsed before the first yield, so a value that cannot be parsed throws
			// before any emote starts.
			var amount = int.Parse(bits[1]);
			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.begin");

			var coinStacks = Currency.ConvertAmount(amount);
			foreach (var coinStack in coinStacks)
			{
				ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(api.PlayerEntity, coinStack, api.Speaker.Physics().Position, api.Speaker.Heading().ToVector(), Vector3D.Zero, true, true);
			}

			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.end");
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new Exception("Incorrect number of arguments for givePlayerPetals. Needs: amount.");
			}

			int val;
			if (!int.TryParse(bits[1], out val))
			{
				throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
			}
		}
	}
}
