/*
 * Gives the calling player a starter farming kit (shovel, scythe, hoe, watering can and lettuce
 * seeds) and can set fly mode. Execute resolves the caller's entity by username and spawns each
 * item from one reused spec blob. It then marks the world as cheated and reports whether flying is
 * on.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal class QuickStartCommand : ICommandBuilder
	{
		public virtual string Kind
		{
			get
			{
				return "quickStart";
			}
		}

		public virtual string Usage
		{
			get
			{
				return "commands.quickStart.description";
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
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}
			PlayerEntityLogic playerEntity = entity.PlayerEntityLogic;
			if (playerEntity == null)
			{
				responseParams = new object[0];
				return "commands.notAPlayer";
			}
			// One blob is reused for every item: kind and code are overwritten before each spawn,
			// so the order of the Set calls matters.
			Blob item = BlobAllocator.Blob(true);
			item.SetString("kind", "dornenor.item.Shovel");
			item.SetString("code", "dornenor.item.tool.Shovel");
			Blob itemStackBlob = item;
			entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(itemStackBlob, null), false);
			item.SetString("kind", "dornenor.item.Scythe");
			item.SetString("code", "dornenor.item.tool.Scythe");
			itemStackBlob = item;
			entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(itemStackBlob, null), false);
			item.SetString("kind", "dornenor.item.Hoe");
			item.SetString("code", "dornenor.item.tool.Hoe");
			itemStackBlob = item;
			entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(itemStackBlob, null), false);
			item.SetString("kind", "dornenor.item.WateringCan");
			item.SetString("code", "dornenor.item.tool.WateringCan");
			itemStackBlob = item;
			entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(itemStackBlob, null), false);
			// The seed spec names a plant instead of a code; deleting the code left over from the
			// watering can keeps it out of the seed spec.
			item.SetString("kind", "dornenor.item.Seed");
			item.SetString("plant", "dornenor.crop.Lettuce");
			item.Delete("code");
			itemStackBlob = item;
			entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(itemStackBlob, null), false);
			// Freed only after the last spawn, since every SpawnItemStack call above reads this
			// same blob.
			Blob.Deallocate(ref item);
			// Without an argument the reply reports the current fly setting unchanged. An argument
			// that Truthiness cannot parse is ignored and also leaves it unchanged.
			bool shouldFly = playerEntity.FlyingEnabled();
			if (bits.Length > 1)
			{
				bool setting;
				if(Truthiness.TryParse(bits[1], out setting))
				{
					shouldFly = setting;
					playerEntity.SetFlyMode(shouldFly);
				}
			}
			api.Facade().SetCheated();
			responseParams = new object[]{ shouldFly ? "on" : "off" };
			return "commands.quickStart.success";
		}
	}
}
