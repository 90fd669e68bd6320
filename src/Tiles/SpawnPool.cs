/*
 * Resolves an "entries" list of item configs in three ways: dropping the items into the world,
 * listing every possible item, or giving them to an entity's inventory and dropping any overflow.
 * An entry with "chance" is a wrapper whose "spawn" blob holds the item config. An entry without
 * "chance" is the item config itself.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Tiles
{
	public sealed class SpawnPool
	{
		public static void SpawnItems(Blob config, Entity entity, EntityUniverseFacade facade, Vector3D position, bool attemptPickup)
		{
			foreach (BlobEntry current in config.FetchList("entries"))
			{
				Blob blob = current.Blob();
				if (blob.Contains("chance"))
				{
					// An entry is kept when its chance is at least the roll, e.g. chance 0.25 is
					// skipped on a roll of 0.4. Entries without chance always spawn.
					if (blob.GetDouble("chance") < GameContext.RandomSource.NextDouble())
					{
						continue;
					}
					blob = blob.GetBlob("spawn");
				}
				Item item = GameContext.ItemDatabase.SpawnItem(blob, null);
				ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1), position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.EntityAttributesApplied | SpawnDroppedFlags.PreventStable | SpawnDroppedFlags.AllowBots | (attemptPickup ? SpawnDroppedFlags.AttemptPickup : SpawnDroppedFlags.None), -1, 0.0);
			}
		}

		/// <summary>
		/// Ignores chance so every possible item is listed, and leaves out entries that resolve to
		/// the null item.
		/// </summary>
		public static List<Item> GetAllItems(Blob config)
		{
			List<Item> list = new List<Item>();
			foreach (BlobEntry current in config.FetchList("entries"))
			{
				Blob blob = current.Blob();
				if (blob.Contains("chance"))
				{
					blob = blob.GetBlob("spawn");
				}
				Item item = GameContext.ItemDatabase.SpawnItem(blob, null);
				if (!item.Equals(Item.NullItem))
				{
					list.Add(item);
				}
			}
			return list;
		}

		public static void AttemptGiveItems(Blob config, Entity entity, EntityUniverseFacade facade, Vector3D position, bool attemptPickup)
		{
			foreach (BlobEntry current in config.FetchList("entries"))
			{
				Blob blob = current.Blob();
				if (blob.Contains("chance"))
				{
					if (blob.GetDouble("chance") < GameContext.RandomSource.NextDouble())
					{
						continue;
					}
					blob = blob.GetBlob("spawn");
				}
				Item item = GameContext.ItemDatabase.SpawnItem(blob, null);
				ItemStack itemStack = entity.Inventory.GiveItem(new ItemStack(item, 1), false);
				// Whatever the inventory could not take is dropped at position, with the same
				// flags as SpawnItems.
				if (!itemStack.IsNull())
				{
					ItemEntityBuilder.SpawnDroppedItem(entity, facade, itemStack, position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.EntityAttributesApplied | SpawnDroppedFlags.PreventStable | SpawnDroppedFlags.AllowBots | (attemptPickup ? SpawnDroppedFlags.AttemptPickup : SpawnDroppedFlags.None), -1, 0.0);
				}
			}
		}
	}
}
