/*
 * Drops coin item stacks worth a given amount at a player's position. Execute accepts "spawncoins
 * amount" for the caller or "spawncoins user amount" for another player. It converts the amount
 * into stacks through Currency.ConvertAmount and spawns each one as a dropped item thrown upward.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Items.Currency;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal class SpawnCoinsCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "spawncoins";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.spawnCoins.description";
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
			// With three or more words, the second is the user and the third the amount. With
			// exactly two, the caller receives the amount given in the second. Any further words
			// are ignored.
			string userForSpawn = bits.Length > 2 ? bits[1] : connection.Credentials.Username;
			Dornenor.Logic.EntityId entityForPlayer = api.FindPlayerEntityId(userForSpawn);
			if (entityForPlayer.IsNull())
			{
				responseParams = new object[]{ userForSpawn };
				return "commands.noSuchPlayer";
			}
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				return "commands.playerEntityNotFound";
			}
			int amount;
			if (!int.TryParse(bits[bits.Length > 2 ? 2 : 1], out amount))
			{
				return "commands.givePetals.invalidNumber";
			}
			// Zero and negative amounts get the same invalid-number reply as text that isn't an
			// integer.
			if (amount < 1)
			{
				return "commands.givePetals.invalidNumber";
			}
			var coins = Currency.ConvertAmount(amount);
			foreach(ItemStack itemStack in coins)
			{
				// Each stack starts at the player's position with the player's velocity plus an
				// upward push of 12 and a small random sideways offset from RandomSource.
				ItemEntityBuilder.SpawnDroppedItem(entity, api.Facade(), itemStack, entity.Physics.Position, entity.Physics.Velocity + new Vector3D(GameContext.RandomSource.Next(-2, 2), 12.0, GameContext.RandomSource.Next(-2, 2)), Vector3D.Zero, SpawnDroppedFlags.None, -1, 0.0);
			}
			responseParams = new object[]{ amount, userForSpawn };
			api.Facade().SetCheated();
			return "commands.spawnCoins.success";
		}
	}
}
