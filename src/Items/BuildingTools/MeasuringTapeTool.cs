/*
 * Measures the distance between two clicked tiles and reports it to the player as a notification.
 * Control steps _stage through two clicks. The first stores PointOne and shows a prompt; the
 * second stores PointTwo, shows the measured length and resets. Notifications are shown only when
 * the entity has player logic, and the inventory is flagged for storage on each of the two clicks.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class MeasuringTapeTool : Item
    {
        private readonly MeasuringTapeToolBuilder _builder;

        public Vector3I PointOne { get; private set; }
        public Vector3I PointTwo { get; private set; }

        /// <summary>
        /// -1 waits for the first point and 0 for the second; 1 lasts only until the result is
        /// shown.
        /// </summary>
        private int _stage = -1;

        public MeasuringTapeTool(MeasuringTapeToolBuilder builder, ItemConfiguration config, Blob blob) : base(MeasuringTapeToolBuilder.KindCode)
        {
            this._builder = builder;
            this.Restore(config, blob);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                Vector3I vector;
                Vector3I normal;
                // Stays null when no tile is looked at, so nothing is shown for that click.
                Notification notification = null;
                if (entity.Logic.ItemFacade.LookingAtTile(out vector, out normal))
                {
                    // Set Stage Variables.
                    switch (this._stage)
                    {
                        case -1:
                            this.PointOne = vector;
                            entity.Inventory.ItemStoreNeedsStorage();
                            this._stage = 0;
                            break;
                        case 0:
                            this.PointTwo = vector;
                            this._stage = 1;
                            break;
                    }

                    if (this._stage == 1)
                    {

                        // This is the straight-line distance between tile positions, not a count
                        // along the axes.
                        float distanceBetweenPoints = Vector3F.Distance(PointOne.ToVector3F(), PointTwo.ToVector3F());
                        
                        NotificationParams notificationParams = new NotificationParams(1);
                        // Truncated and increased by one so both end tiles count. (0,0,0) to
                        // (3,4,0) is 5 apart and reports 6, (0,0,0) to (1,1,0) is about 1.41 apart
                        // and reports 2, and the same tile twice reports 1.
                        notificationParams.SetInt(0, (int)distanceBetweenPoints + 1);

                        notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.BuildingTools.MeasuredDistance", entity.Step,
                            notificationParams, false);

       
                        this._stage = -1;
                        entity.Inventory.ItemStoreNeedsStorage();
                    }
                    else
                    {
                        // Reached only right after the first click, when the stage has just become
                        // 0.
                        notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.BuildingTools.MeasuringTapeOne", entity.Step,
                            new NotificationParams(), false);
                    }
                }
                
                if (notification != null)
                {
                    PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
                    // Entities without player logic get no notification.
                    if (playerEntityLogic != null)
                        playerEntityLogic.ShowNotification(notification);
                }
            }
        }

        protected override void AssignFrom(Item item)
        {
            // The cast throws for a different item type; only the configuration is copied, not the
            // points or stage.
            MeasuringTapeTool tool = (MeasuringTapeTool)item;
            this.Configuration = tool.Configuration;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer()
        {
            return this._builder.Renderer;
        }

        public override bool Same(Item item)
        {
            // Unlike the other building tools, the item code must also be equal.
            return item is MeasuringTapeTool && (item.GetItemCode() == this.GetItemCode());
        }

        public override Components GetComponents()
        {
            return this.Configuration.Components;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }
    }
}
