/*
 * Dialogue command, registered as givePlayerMoneyIfInsufficient, that gives petals only when the
 * player cannot already afford an amount. It uses the same coin conversion and drop sequence as
 * GivePlayerPetalsCommand, but first asks the inventory whether the amount is affordable.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items.Currency;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class GivePlayerPetalsIfInsufficientCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "givePlayerMoneyIfInsufficient";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			// Execute checks the argument count itself. When the amount is missing it logs a
			// message and yields nothing instead of throwing.
			if (bits.Length < 2)
			{
				Logger.WriteLine("Invalid number of arguments for givePlayerMoneyIfInsufficient. Needs: amount.");
				yield break;
			}

			var amount = int.Parse(bits[1]);
			if (api.PlayerEntity.Inventory.CanAfford(amount))
			{
				//player is able to afford so do nothing
				yield break;
			}

			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.begin");
			// The full amount is given, not the difference. A player holding 30 against an amount
			// of 100 receives 100 more.
			var coinStacks = Currency.ConvertAmount(amount);
			foreach (ItemStack coinStack in coinStacks)
			{
				ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(api.PlayerEntity, coinStack, api.Speaker.Physics().Position, api.Speaker.Heading().ToVector(), Vector3D.Zero, true, true);
			}

			yield return api.Speaker.GetStep() + api.Speaker.Emote("dornenor.emote.DockItem.end");
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new Exception("Invalid number of arguments for givePlayerMoneyIfInsufficient. Needs: amount.");
			}

			int val;
			if (!int.TryParse(bits[1], out val))
			{
				throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
			}
		}
	}
}
