/*
 * Lets the caller take petals through the theft logic, or reset their theft state. Execute finds
 * the caller's player entity and handles the optional reset flag first. Otherwise it parses a
 * positive amount, calls StealPetals and shows the caller a theft notification. The reply key
 * depends on whether the player now counts as a thief.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class StealPetalsCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "stealpetals";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.stealPetals.description";
			}
		}

		public bool Public
		{
			get
			{
				return false;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			responseParams = new object[0];
			if (bits.Length < 2)
			{
				return "commands.invalidArgs";
			}
			string username = connection.Credentials.Username;
			Dornenor.Logic.EntityId entityForPlayer = api.FindPlayerEntityId(username);
			if (entityForPlayer.IsNull())
			{
				responseParams = new object[]{ username };
				return "commands.noSuchPlayer";
			}
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				return "commands.playerEntityNotFound";
			}
			Dornenor.Player.PlayerEntityLogic player = entity.PlayerEntityLogic;
			if (player == null)
			{
				return "commands.playerEntityNotFound";
			}
			bool reset;
			try
			{
				// Truthiness.Parse throws on text it cannot read, and that becomes the
				// invalidReset reply. This check runs before the amount is parsed, so "stealpetals
				// x true" resets even though "x" is not a number.
				reset = bits.Length > 2 && Truthiness.Parse(bits[2]);
			}
			catch(Exception)
			{
				return "commands.stealPetals.invalidReset";
			}
			if (reset)
			{
				player.ResetTheft(true);
				responseParams = new object[]{ username };
				return "commands.stealPetals.success.reset";
			}
			int amount;
			if (!int.TryParse(bits[1], out amount))
			{
				return "commands.givePetals.invalidNumber";
			}
			// Zero and negative amounts share the invalid-number reply with non-integer text.
			if (amount < 1)
			{
				return "commands.givePetals.invalidNumber";
			}
			player.StealPetals(api.Facade(), amount);
			responseParams = new object[]{ username, amount };
			// Two notification slots: the amount, then a translation key picked from IsThief after
			// the theft has been applied.
			NotificationParams notificationParams = new NotificationParams(2);
			notificationParams.SetInt(0, amount);
			notificationParams.SetTranslation(1, player.IsThief() ? "hintText.thiefThief" : "hintText.thiefWarning");
			Notification thiefNotification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.thiefSteal", entity.Step, notificationParams, false);
			player.ShowNotification(thiefNotification);
			api.Facade().SetCheated();
			return player.IsThief() ? "commands.stealPetals.success.thief" : "commands.stealPetals.success";
		}
	}
}
