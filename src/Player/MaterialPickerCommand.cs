/*
 * Lets a player pick the tile they are looking at into their hand. It searches the inventory for a
 * placer matching that tile's material and selects it. In creative mode, when there is no match,
 * it spawns a seed or placer into a free or reused slot. A matching or new item that sits outside
 * the hotbar is swapped into the active hotbar slot, which is then selected.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Player
{
    public sealed class MaterialPickerCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "colorpic";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            Vector3I selected;
            Vector3I unSelected;

            // Nothing happens unless the player is looking at a tile. The second out value is not
            // used here.
            if (logic.LookingAtTile(out selected, out unSelected))
            {
                Tile tile;
                Vector3I inTileSpace;
                if (facade.FindReadCompoundTileCore(selected, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out inTileSpace, out tile))
                {
                    // If the entity's logic refuses a change of active item, the inventory is left
                    // untouched.
                    if (!entity.Logic.CanChangeActiveItem())
                    {
                        return;
                    }

                    // Tiles whose configuration is Open are never picked.
                    if (tile.Configuration.Open)
                    {
                        return;
                    }

                    // A placer matches by the representative tile code when the configuration has
                    // one, and by the whole configuration otherwise. An index of -1 means no item
                    // matched.
                    var itemIndex = entity.Inventory.FindItemIndexWhere(x =>
                    {
                        var placer = x as TilePlacerItem;
                        if (placer == null)
                        {
                            return false;
                        }
                        if (tile.Configuration.RepresentativeTile.IsNullOrEmpty())
                        {
                            return placer.MatchMaterialConfiguration(tile.Configuration);
                        }

                        return placer.MatchMaterialConfigurationCode(tile.Configuration.RepresentativeTile);
                    });
                    // Despite its name, this is true only when no matching placer was found.
                    var alreadyExisted = itemIndex == -1;

                    // A match that is already in the hotbar only needs selecting.
                    if (!alreadyExisted && itemIndex < Constants.InventoryHotbarSize)
                    {
                        entity.Inventory.SetActiveIndex(itemIndex);
                        return;
                    }

                    if (alreadyExisted)
                    {
                        // Only creative mode creates a new item. Outside it, a missing match ends
                        // the command.
                        if (!logic.CreativeModeEnabled())
                        {
                            return;
                        }

                        itemIndex = entity.Inventory.FindFirstFreeSlot();

                        // With no free slot, the active slot is overwritten. If that slot holds a
                        // ChargeableTool, the first non-tool slot anywhere is used instead,
                        // falling back to the active slot if every slot holds one.
                        if (itemIndex == -1)
                        {
                            itemIndex = entity.Inventory.ActiveItemIndex();
                            if (entity.Inventory.GetItemStack(itemIndex).Item is ChargeableTool)
                            {
                                itemIndex = entity.Inventory.FindItemIndexWhere(x => !(x is ChargeableTool));
                                if (itemIndex == -1)
                                {
                                    itemIndex = entity.Inventory.ActiveItemIndex();
                                }
                            }
                        }

                        Blob itemConfig;
                        PlantConfiguration plant;
                        // Tiles known to the plant database become a seed for that plant. Other
                        // tiles become a placer for the representative tile, or for the tile's own
                        // code when the representative tile is empty.
                        if (GameContext.PlantDatabase.TryGetByTile(tile, out plant))
                        {
                            itemConfig = BlobAllocator.Blob(true);
                            itemConfig.SetString("kind", "dornenor.item.Seed");
                            itemConfig.SetString("plant", plant.Code);
                        }
                        else
                        {
                            itemConfig = BlobAllocator.Blob(true);
                            itemConfig.SetString("kind", "dornenor.item.Placer");
                            itemConfig.SetString("tile", tile.Configuration.RepresentativeTile.IsNullOrEmpty() ? tile.Configuration.Code : tile.Configuration.RepresentativeTile);
                        }

                        var item = GameContext.ItemDatabase.SpawnItem(itemConfig, null);
                        // The config blob is no longer needed once the item is spawned, so it is
                        // released here.
                        Blob.Deallocate(ref itemConfig);
                        if (item != Item.NullItem)
                        {
                            // Whatever was in the slot is replaced by a stack of one.
                            entity.Inventory.ReplaceItem(itemIndex, new ItemStack(item, 1));
                            if (itemIndex < Constants.InventoryHotbarSize)
                            {
                                entity.Inventory.SetActiveIndex(itemIndex);
                            }
                        }
                    }

                    // This is reached both for a match found outside the hotbar and for a new item
                    // that landed there. The target is the active slot, or the first hotbar slot
                    // not holding a ChargeableTool. If every hotbar slot holds one, the active
                    // slot stays the target.
                    if (itemIndex >= Constants.InventoryHotbarSize)
                    {
                        var sourceIndex = entity.Inventory.ActiveItemIndex();
                        if (entity.Inventory.GetItemStack(sourceIndex).Item is ChargeableTool)
                        {
                            for (var i = 0; i < Constants.InventoryHotbarSize; i++)
                            {
                                if (!(entity.Inventory.GetItemStack(i).Item is ChargeableTool))
                                {
                                    sourceIndex = i;
                                    break;
                                }
                            }
                        }

                        entity.Inventory.SwapOrCombineItems(itemIndex, sourceIndex, 1.0, 0, -1);
                        // The picked item now sits in the target slot, so that slot becomes
                        // active.
                        entity.Inventory.SetActiveIndex(sourceIndex);
                    }
                }
            }
        }
    }
}
