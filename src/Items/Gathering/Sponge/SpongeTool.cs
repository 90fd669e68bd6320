/*
 * The sponge moves a tile from place to place, carrying it in the item's state. A dry sponge has
 * an empty _waterBlockCode, or one equal to its own code. Apply on a dry sponge removes a
 * spongeable tile, leaves sky behind and swaps the sponge for its soaked variant, which records
 * the tile code. Apply on a soaked sponge places that tile next to the target and swaps back to
 * dry. The stored code is written to every blob and is part of item identity, names, Same and
 * MatchesSpecification.
 */
using System;
using System.Linq;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.EntityActions;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Translation;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;

namespace Dornenor.Items.Gathering.Sponge
{
    internal sealed class SpongeTool : Item
    {
        private readonly SpongeToolBuilder _builder;
        private string _waterBlockCode;

        /// <summary>
        /// The kind is fixed here, and Restore runs at once, so a new sponge is usable straight
        /// away.
        /// </summary>
        public SpongeTool(SpongeToolBuilder builder, ItemConfiguration config, Blob blob) : base("dornenor.item.Sponge")
        {
            _builder = builder;
            Restore(config, blob);
        }

        public override string GetItemCode()
        {
            // If the configuration has no code, the stored tile code is used as the item code.
            return Configuration.Code ?? _waterBlockCode;
        }

        public string GetWaterCode()
        {
            return _waterBlockCode;
        }

        public override string GetItemTranslation(LanguageDatabase lang)
        {
            // A soaked sponge shows the name of the tile it holds. For example, a stored code X is
            // looked up as "X.name".
            if (_waterBlockCode.IsNullOrEmpty())
                return lang.GetTranslationString(Configuration.Code + ".name");
            return lang.GetTranslationString(_waterBlockCode + ".name");
        }

        public override string GetItemDescription(LanguageDatabase lang)
        {
            if (_waterBlockCode.IsNullOrEmpty())
                return lang.GetTranslationString(Configuration.Code + ".description");
            return lang.GetTranslationString(_waterBlockCode + ".description");
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            // Writing the code back lets Restore rebuild soaked state from this blob.
            blob.SetString("waterBlockCode", _waterBlockCode);
        }

        public override void StorePersistenceData(Blob blob)
        {
            base.StorePersistenceData(blob);
            blob.SetString("waterBlockCode", _waterBlockCode);
        }

        /// <summary>
        /// When configuration is null, it is chosen from the blob. An explicit "code" wins.
        /// Otherwise an empty waterBlockCode picks the dry sponge and a non-empty one picks the
        /// soaked sponge.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            var waterCode = blob.GetString("waterBlockCode", "");

            if (configuration == null)
            {
                var code = blob.GetString("code", "");
                if (string.IsNullOrEmpty(code))
                {
                    if (string.IsNullOrEmpty(waterCode))
                        code = "dornenor.item.DrySponge";
                    else
                        code = "dornenor.item.SoakedSponge";
                    // The chosen code is written into the caller's blob.
                    blob.SetString("code", code);
                }
                // First throws if no configuration of this kind has the chosen code.
                configuration = GameContext.ItemDatabase.GetConfigsByKind(Kind).First(x => x.Value.Code == code).Value;
            }
            _waterBlockCode = blob.GetString("waterBlockCode", "");
            Configuration = configuration;
            base.Restore(Configuration, blob);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {}

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.Down) entity.Logic.ActionFacade.NextAction(SpongeEntityAction.KindCode());
        }

        /// <summary>
        /// Returns true only when a tile was removed or placed and the sponge was swapped. An
        /// inventory too full for the replacement sponge shows a notification to players and
        /// returns false.
        /// </summary>
        public bool Apply(Entity entity, EntityUniverseFacade facade)
        {
            if (!entity.Logic.ItemFacade.LookingAtTile(out var current, out var next)) return false;
            if (!facade.ReadTile(current, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out var tile)) return false;

            var spongeConfig = Configuration.Components.GetOrDefault<SpongeComponent>();

            // Dry branch: a stored code equal to the sponge's own code counts as empty.
            if (_waterBlockCode == Configuration.Code || _waterBlockCode.IsNullOrEmpty())
            {
                // The target must be removable with unbreakable tiles overridden and totem
                // protection checked, and it must carry a SpongeableComponent.
                if (facade.CanRemoveTile(entity, current, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) && tile.Configuration.Components.Contains<SpongeableComponent>())
                {
                    // The fit check uses the soaked stack that would result, since the tile code
                    // differs from the sponge's own code.
                    if (!entity.Inventory.CanFitAllOfStack(GetItemStack(entity, spongeConfig, tile.Configuration.Code)))
                    {
                        if (entity.PlayerEntityLogic != null)
                        {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", entity.Step,
                                NotificationParams.EmptyParams, false);
                            entity.PlayerEntityLogic.ShowNotification(notification);
                        }
                        return false;
                    }
                    if (facade.CanRemoveTile(entity, current, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
                        var destructionEntityLogic = DestructionEntityBuilder.Spawn(entity, current, facade, Configuration.HitSound);
                        // The removed tile is replaced by sky, not left to default destruction,
                        // and unbreakable status is ignored.
                        destructionEntityLogic.SetReplaceMode(GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode));
                        destructionEntityLogic.SetIgnoreUnbreakable();
                        destructionEntityLogic.EnqueueDeferredDestructionQueue(entity.Step, current, tile);
                        UpdateData(entity, spongeConfig, tile.Configuration.Code);
                        return true;
                    }
                }
            }
            else
            {
                var config = GameContext.TileDatabase.GetTileConfiguration(_waterBlockCode);
                // The new tile goes at next, the neighbour position from LookingAtTile. Its colour
                // variant comes from next's X and Z and the target tile's rotation divided by 3.
                var waterTile = config.MakeTile(ColourationGenerator.GenerateColourVariant(config, next.X, next.Z, tile.Configuration.Rotation(tile.Variant()) / 3f));
                // Passing the sponge's own code makes GetItemStack build the dry variant for the
                // fit check.
                if (!entity.Inventory.CanFitAllOfStack(GetItemStack(entity, spongeConfig, Configuration.Code)))
                {
                    if (entity.PlayerEntityLogic != null)
                    {
                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", entity.Step,
                            NotificationParams.EmptyParams, false);
                        entity.PlayerEntityLogic.ShowNotification(notification);
                    }
                    return false;
                }
                if (facade.CanPlaceTile(entity, next, waterTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    facade.PlaceTile(entity, next, waterTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                    UpdateData(entity, spongeConfig, Configuration.Code);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// toCode equal to the sponge's own code means the sponge becomes dry, and any other code
        /// makes it soaked and holding that code. One of this sponge is removed from the player's
        /// inventory and the new stack is given in its place.
        /// </summary>
        private void UpdateData(Entity entity, SpongeComponent spongeConfig, string toCode)
        {
            var blob = BlobAllocator.Blob(true);
            if (toCode == Configuration.Code)
            {
                blob.SetString("kind", Configuration.Kind);
                blob.SetString("code", spongeConfig.DryVariant);
                blob.SetString("waterBlockCode", "");
            }
            else
            {
                blob.SetString("kind", Configuration.Kind);
                blob.SetString("code", spongeConfig.SoakedVariant);
                blob.SetString("waterBlockCode", toCode);
            }
            entity.PlayerEntityLogic.Inventory().RemoveItem(new ItemStack(this, 1));
            entity.PlayerEntityLogic.Inventory().GiveItem(GameContext.ItemDatabase.SpawnItemStack(blob, null), false);
            // The blob is only needed to spawn the stack, so it is released afterwards.
            Blob.Deallocate(ref blob);

        }
        /// <summary>
        /// Builds the same stack as UpdateData but leaves the inventory alone, so Apply can check
        /// space before changing anything.
        /// </summary>
        private ItemStack GetItemStack(Entity entity, SpongeComponent spongeConfig, string toCode)
        {
            var blob = BlobAllocator.Blob(true);
            if (toCode == Configuration.Code)
            {
                blob.SetString("kind", Configuration.Kind);
                blob.SetString("code", spongeConfig.DryVariant);
                blob.SetString("waterBlockCode", "");
            }
            else
            {
                blob.SetString("kind", Configuration.Kind);
                blob.SetString("code", spongeConfig.SoakedVariant);
                blob.SetString("waterBlockCode", toCode);
            }
            var result = GameContext.ItemDatabase.SpawnItemStack(blob, null);
            Blob.Deallocate(ref blob);
            return result;
        }

        protected override void AssignFrom(Item item)
        {
            var spongeTool = (SpongeTool) item;
            Configuration = spongeTool.Configuration;
            // Unlike the other gathering tools, the stored tile code is copied too, since it is
            // part of this item's state.
            _waterBlockCode = spongeTool._waterBlockCode;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe,
            Collections.Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer() { return _builder.Renderer; }

        public override bool Same(Item item)
        {
            // Any two dry sponges are the same. Soaked sponges match only when they hold the same
            // code, so sponges holding A and B are different.
            if (!(item is SpongeTool w)) return false;

            if (_waterBlockCode == Configuration.Code || _waterBlockCode.IsNullOrEmpty())
                return w._waterBlockCode.IsNullOrEmpty() || w._waterBlockCode == Configuration.Code;
            return _waterBlockCode == w._waterBlockCode;
        }

        public override Components GetComponents()
        {
            return Configuration.Components;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            // verb is filled in even when false is returned. False comes only for tiles whose
            // canonical configuration is unbreakable.
            verb = InteractVerb();
            if (lookedAtTile.CanonicalConfiguration.Unbreakable) return false;
            return true;
        }

        private static bool CreativeMode(PlayerEntityLogic logic, EntityUniverseFacade facade)
        {
            // True if either the player logic or the universe has creative mode enabled. The
            // player logic may be null.
            return (logic != null && logic.CreativeModeEnabled()) || facade.IsCreativeModeEnabled();
        }

        public override bool MatchesSpecification(Blob blob)
        {
            // Only a master blob may be matched. Any other blob throws.
            if (!blob.IsMaster())
            {
                throw new Exception();
            }
            if (blob.Contains("kind") && blob.GetString("kind") != Kind)
            {
                return false;
            }
            // A non-empty "code" must equal this sponge's code, and a sponge with no code never
            // matches one.
            if (!blob.GetString("code", "").IsNullOrEmpty())
            {
                if (Configuration.Code.IsNullOrEmpty() || Configuration.Code != blob.GetString("code")) return false;
            }
            var waterCode = blob.GetString("waterBlockCode", "");
            // A dry sponge matches a blob whose water code is empty or equals its own code. A
            // soaked sponge needs an exact match, so a sponge holding A fails a blob asking for B.
            if (_waterBlockCode == Configuration.Code || _waterBlockCode.IsNullOrEmpty())
            {
                if (!waterCode.IsNullOrEmpty() && waterCode != Configuration.Code) return false;
                return true;
            } 
            return waterCode == _waterBlockCode;
        }
    }
}
