/*
 * Gives a player one placer item for a named tile. With two words the tile goes to the caller;
 * with three or more, the second word names the player and the third the tile.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SpawnMaterialCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "spawnmaterial";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.spawnMaterial.description";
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
			string name;
			string tile;
			if (bits.Length < 3)
			{
				name = connection.Credentials.Username;
				tile = bits[1];
			}
			else
			{
				name = bits[1];
				tile = bits[2];
			}
			Dornenor.Logic.EntityId entityForPlayer = api.FindPlayerEntityId(name);
			if (entityForPlayer.IsNull())
			{
				responseParams = new object[]{ name };
				return "commands.noSuchPlayer";
			}
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				return "commands.playerEntityNotFound";
			}
			Blob parameters = BlobAllocator.Blob(true);
			parameters.SetString("kind", "dornenor.item.Placer");
			parameters.SetString("tile", tile);
			// The parameter blob is freed right after spawning, before the result is checked,
			// since nothing below reads it.
			Item item = GameContext.ItemDatabase.SpawnItem(parameters, null);
			Blob.Deallocate(ref parameters);
			// An unknown tile yields NullItem. The world is marked cheated only once an item
			// exists, and the player then receives a single stack of one.
			if (item == Item.NullItem)
			{
				return "commands.spawnMaterial.notFound";
			}
			api.Facade().SetCheated();
			entity.Inventory.GiveItem(new ItemStack(item, 1), false);
			return "commands.spawnMaterial.success";
		}
	}
}
