/*
 * Implements a teleport item. It either sends the player to the offmap template named by its
 * MagicTeleportComponent or, when ForceReturn is set, brings the player back. Control runs the
 * whole flow on a main press. It reads the optional TeleporterComponent and the required
 * MagicTeleportComponent from Configuration, then applies the material-island restrictions with
 * player notifications. It then calls the teleport or return helper and consumes one item only
 * when that call succeeds. The same ForceReturn flag chooses the interaction hint, and two
 * teleporters match only when their item codes are equal.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.TileStates;
using Dornenor.Tiles;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Items
{
    public sealed class TeleporterItem : Item
    {
        private readonly TeleportItemBuilder _builder;
        
        
        public TeleporterItem(TeleportItemBuilder builder) : base(builder.Kind())
        {
            _builder = builder;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        protected override void AssignFrom(Item item)
        {
        }

        /// <summary>
        /// Configuration is set again after the base restore, so Control and InteractVerb read
        /// components from the configuration passed in.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            base.Restore(configuration, blob);
            Configuration = configuration;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Only a fresh main press acts; alt input is ignored.
            if (!main.DownClick) return;
            // TeleporterComponent is optional. Without it there are no island restrictions and the
            // item is consumed on success. MagicTeleportComponent is read with Get, which this
            // method treats as always configured.
            var teleportComponent = Configuration.Components.GetOrDefault<ItemComponents.TeleporterComponent>();
            var component = Configuration.Components.Get<MagicTeleportComponent>();
            if(component.ForceReturn)
            {
                // Zero is the home handed to TryReturn when the island checks do not run,
                // including when there is no player logic.
                var home = Vector3D.Zero;
                if (teleportComponent != null && teleportComponent.MaterialIslandUsageOnly)
                {
                    if (entity.PlayerEntityLogic != null)
                    {
                        home = entity.PlayerEntityLogic.GetHomeOrDefault();

                        // The player's bounded area name is looked up as an offmap template. If
                        // there is no bounded area or no matching template, the return is refused
                        // with a NoTeleportAvailable notification.
                        string boundedFructus;
                        OffmapTemplate template;

                        // and are we on an island?
                        if (!entity.PlayerEntityLogic.TryGetBoundedArea(out boundedFructus) ||
                            !ServerContext.StructureDatabase.TryGetOffmapTemplate(boundedFructus, out template))
                        {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                                "dornenor.notifications.teleport.NoTeleportAvailable", entity.Step,
                                NotificationParams.EmptyParams, false);
                            entity.PlayerEntityLogic.ShowNotification(notification);
                            return;
                        }
                        
                        // Quest-location islands cannot be left this way. The refusal notification
                        // carries the translated "from" parameter.
                        if (template.IsQuestLocation)
                        {
                            var teleportSourceParams = NotificationParams.CreateFromTranslation(
                                "dornenor.notifications.teleport.from");
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                                "dornenor.notifications.teleport.NoQuestTeleport", entity.Step,
                                teleportSourceParams, false);
                            entity.PlayerEntityLogic.ShowNotification(notification);
                            return;
                        }
                    }
                }

                // On failure only a log line is written and the item is kept. On success one item
                // is consumed unless the TeleporterComponent turns off Consume.
                if (!MagicTeleportComponent.TryReturn(entity, home, component))
                {
                    Logger.WriteLine("Magic teleport failed to return from " + component.OffmapTemplate);
                }
                else
                {
                    // We can consume the item now
                    if (teleportComponent == null || teleportComponent.Consume)
                        entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");
                }
            }
            else
            {
                // With the material-island restriction, the method returns silently if there is no
                // player logic or the destination names no known offmap template. A quest-location
                // destination is refused with a notification carrying the translated "to"
                // parameter.
                if (teleportComponent != null && teleportComponent.MaterialIslandUsageOnly)
                {
                    OffmapTemplate teleportDestination;

                    if (entity.PlayerEntityLogic == null || 
                        !ServerContext.StructureDatabase.TryGetOffmapTemplate(component.OffmapTemplate, 
                                                                                out teleportDestination)) return;
                    
                    // ensure that the destination island is not a quest location
                    if (teleportDestination.IsQuestLocation)
                    {
                        var teleportDestParams = NotificationParams.CreateFromTranslation(
                                                 "dornenor.notifications.teleport.to");

                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                                          "dornenor.notifications.teleport.NoQuestTeleport",
                                          entity.Step, teleportDestParams, false);

                        entity.PlayerEntityLogic.ShowNotification(notification);
                        return;
                    }
                }
                
                // The teleport starts with the facade's world generation info. Consumption follows
                // the same rule as in the return branch.
                if (!MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), entity, component))
                {
                    Logger.WriteLine("Magic teleport failed to start for " + component.OffmapTemplate);
                }
                else
                {
                    // We can consume the item now
                    if (teleportComponent == null || teleportComponent.Consume)
                        entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");
                }

            }
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override bool Same(Item item)
        {
            // Equal item codes are also required, so teleporters configured with different codes
            // never match.
            return item is TeleporterItem && item.GetItemCode() == GetItemCode();
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        /// <summary>
        /// ForceReturn selects the Return hint; otherwise the Teleport hint is used.
        /// </summary>
        public override string InteractVerb()
        {
            var component = Configuration.Components.Get<MagicTeleportComponent>();
            if(component.ForceReturn)
            {
                return "controlHint.verb.Return";
            }
            else
            {
                return "controlHint.verb.Teleport";
            }
        }

        public override bool AlwaysUseMainInteractVerb()
        {
            return true;
        }

        /// <summary>
        /// Always resolves to InteractVerb, and AlwaysUseMainInteractVerb reports true, so the hint
        /// never depends on the looked-at entity.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            verb = InteractVerb();
            return true;
        }
    }
}
