/*
 * Keeps the state of one feeder tile as a persistent entity: the tile configuration it sits on,
 * its variant and centre, and how much of which feed it holds. Construct, or a persistence
 * restore, sets the configuration, and ApplyTileConfiguration derives the feed fields from its
 * feeder component. Players check the feeder with the alternate control and fill it with a feeder
 * helper item. Each Update watches the tile, swaps in the empty configuration when the feed runs
 * out and tells nearby hungry farm animals that matching food is there. HoldsFood, PickFeederSite
 * and ConsumeFood expose the food to callers; once the tile changes, _done is set and PostUpdate
 * removes the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.FarmAnimals;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
  internal class FeederTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
  {
    /// <summary>
    /// Set when the tile no longer matches or its configuration lacks a feeder component; it makes
    /// the entity lingering and makes PostUpdate remove it.
    /// </summary>
    private bool _done;
    private TileConfiguration _configuration;
    private uint _variant;
    private Vector3D _tileCenter;
    /// <summary>
    /// Units of feed held. It starts at the configuration's FeedCapacity and drops by one per
    /// ConsumeFood, and reaching 0 triggers the swap to the empty tile in Update.
    /// </summary>
    private int _feedAmount;
    private string _feedKind;
    /// <summary>
    /// Update broadcasts food again only after more than FoodBroadcastFrequency has passed since
    /// this timestep.
    /// </summary>
    private Timestep _broadcastFoodTimer;

    public FeederTileStateEntityLogic(Entity entity)
      : base(entity)
    {
      this.Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
    }

    public override bool IsLingering()
    {
      return this._done;
    }

    public override bool Interactable()
    {
      return true;
    }

    public override void KeepAlive()
    {
    }

    public override void BeingLookedAt(Entity entity)
    {
    }

    public override bool IsBeingLookedAt()
    {
      return false;
    }

    /// <summary>
    /// True when the configuration has no feeder component or a capacity of 0 or less, meaning the
    /// tile itself is an empty-feeder configuration; it does not look at _feedAmount.
    /// </summary>
    private bool IsEmptyFeeder()
    {
      FeederComponentBuilder.FeederComponent feederComponent = this._configuration.Components.GetOrDefault<FeederComponentBuilder.FeederComponent>();
      if (feederComponent != null)
        return feederComponent.FeedCapacity <= 0;
      return true;
    }

    public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
    {
      // The alternate click reports state: Empty for empty configurations, otherwise the current
      // amount over the capacity, for example 7 and 10.
      if (alt.DownClick)
      {
        Notification notification;
        if (this.IsEmptyFeeder())
        {
          notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.feeder.Empty", entity.Step, NotificationParams.EmptyParams, false);
        }
        else
        {
          FeederComponentBuilder.FeederComponent feederComponent = this._configuration.Components.GetOrDefault<FeederComponentBuilder.FeederComponent>();
          NotificationParams notificationParams = new NotificationParams(2);
          notificationParams.SetInt(0, this._feedAmount);
          notificationParams.SetInt(1, feederComponent.FeedCapacity);
          notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.feeder.FeedAmount", entity.Step, notificationParams, false);
        }
        entity.PlayerEntityLogic.ShowNotification(notification);
      }
      if (!main.DownClick)
        return;
      ItemStack itemStack = entity.Inventory.ActiveItem();
      // Tools tied to this tile's components are left to their own handling, so no fill message
      // appears.
      if (itemStack.Item.HasAssociatedToolComponent(this._configuration.Components))
        return;
      FeederHelperComponentBuilder.FeederHelperComponent helperComponent = itemStack.Item.GetComponents().GetOrDefault<FeederHelperComponentBuilder.FeederHelperComponent>();
      string failNotificationCode = null;
      // The helper's map goes from fillable configuration codes (keys) to their filled
      // replacements (values). A key match means this feeder can be filled, and a value match
      // means it is already a filled one.
      if (helperComponent != null)
      {
        if (helperComponent.CanReplaceFeederTileConfigurations.ContainsKey(this._configuration.Code))
        {
          if (!string.IsNullOrEmpty(helperComponent.ReplaceSound))
            BaseEffects.PlaySound(entity, helperComponent.ReplaceSound, -1.0);
          // Only queues the use-item action; the fill, item consumption and notification happen in
          // UseItem.
          entity.Logic.ActionFacade.NextAction(UseItemEntityAction.KindCode());
        }
        else if (this.IsEmptyFeeder() || !Enumerable.Contains<string>(helperComponent.CanReplaceFeederTileConfigurations.Values, this._configuration.Code))
        {
          // Reached when the feeder is empty-configured but not a key, or when the tile is not
          // among this helper's filled configurations.
          failNotificationCode = "dornenor.notifications.feeder.CantFill";
        }
        else if (Enumerable.Contains<string>(helperComponent.CanReplaceFeederTileConfigurations.Values, this._configuration.Code))
        {
          // Here the tile is one of this helper's filled configurations, so it shows how full it
          // is instead of failing.
          FeederComponentBuilder.FeederComponent feederComponent = this._configuration.Components.GetOrDefault<FeederComponentBuilder.FeederComponent>();
          NotificationParams notificationParams = new NotificationParams(2);
          notificationParams.SetInt(0, this._feedAmount);
          notificationParams.SetInt(1, feederComponent.FeedCapacity);
          Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.feeder.FeederAlreadyFilled", entity.Step, notificationParams, false);
          entity.PlayerEntityLogic.ShowNotification(notification);
        }
      }
      else
        failNotificationCode = "dornenor.notifications.feeder.CantFill";
      // Only the two CantFill cases reach the failure effect; success and already-filled return
      // here.
      if (failNotificationCode == null)
        return;
      BaseEffects.ItemUseFail(entity, failNotificationCode, NotificationParams.EmptyParams);
    }

    public override bool CanChangeActiveItem()
    {
      return true;
    }

    public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
    {
    }

    public override void Update(Timestep timestep, EntityUniverseFacade universe)
    {
      Tile tile;
      // Leaves everything unchanged when the tile or its offset can't be read this tick.
      if (!universe.ReadTile(this.Location, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tile))
        return;
      Vector3F tileOffset;
      if (!universe.TileOffset(this.Location, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tileOffset))
        return;
      // The tile was replaced or removed by something else, so this state entity retires and
      // PostUpdate removes it.
      if (this._configuration != tile.Configuration)
      {
        this._done = true;
      }
      else
      {
        this._variant = tile.Variant();
        this._tileCenter = tile.Configuration.TileCenter(this.Location, tile.Variant());
        // Only the vertical tile offset is added to the centre that broadcasts are measured from.
        this._tileCenter += new Vector3D(0.0, (double) tileOffset.Y, 0.0);
        FeederComponentBuilder.FeederComponent feederComponent = this._configuration.Components.GetOrDefault<FeederComponentBuilder.FeederComponent>();
        if (feederComponent == null)
        {
          this._done = true;
        }
        else
        {
          // Feed ran out on a feeder with capacity. It swaps in the empty feeder configuration
          // with the same variant and re-derives the feed fields from it. This keeps
          // _configuration matching the tile, so the next Update does not retire the entity.
          if (this._feedAmount == 0 && feederComponent.FeedCapacity != 0)
          {
            Tile emptyTile = GameContext.TileDatabase.GetTileConfiguration(feederComponent.EmptyFeederTileConfiguration).MakeTile(this._variant);
            universe.ReplaceTile(this.Entity, this.Location, emptyTile, null, TileAccessFlags.IgnoreEntities, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId);
            this.ApplyTileConfiguration(emptyTile.Configuration);
          }
          // Throttled broadcast: animals within FeederSearchDistance of the centre that are not
          // well fed and whose feed kind matches are told food is available.
          if (this._feedAmount > 0 && timestep > this._broadcastFoodTimer + Constants.FoodBroadcastFrequency)
          {
            universe.ForAllEntitiesInRange(this._tileCenter, Constants.FeederSearchDistance, p =>
            {
              FarmAnimalEntityLogic entityLogic = p.Logic as FarmAnimalEntityLogic;
              if (entityLogic == null || entityLogic.Status.IsWellFed() || !this.HoldsFood(entityLogic.FeedKind()))
                return;
              entityLogic.NotifyFoodAvailable();
            });
            this._broadcastFoodTimer = timestep;
          }
        }
      }
    }

    public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
    {
      // Removal waits for the post-update pass; _done may come from Update or
      // ApplyTileConfiguration.
      if (!this._done)
        return;
      universe.RemoveEntity(this.Entity.Id);
    }

    /// <summary>
    /// Throws on null. It resets _feedAmount to the new configuration's full capacity, so any
    /// partial amount is lost, and UseItem overwrites it afterwards with the amount actually added.
    /// Without a feeder component, the entity is marked done with no feed.
    /// </summary>
    private void ApplyTileConfiguration(TileConfiguration configuration)
    {
      if (configuration == null)
        throw new ArgumentNullException("configuration");
      this._configuration = configuration;
      FeederComponentBuilder.FeederComponent feederComponent = configuration.Components.GetOrDefault<FeederComponentBuilder.FeederComponent>();
      if (feederComponent == null)
      {
        this._done = true;
        this._feedAmount = 0;
        this._feedKind = "";
      }
      else
      {
        this._feedAmount = feederComponent.FeedCapacity;
        this._feedKind = feederComponent.FeedKind;
      }
    }

    /// <summary>
    /// Writes the runtime blob; a null configuration is stored as an empty code, which Restore maps
    /// back to null.
    /// </summary>
    public override void Store()
    {
      base.Store();
      Blob blob = this._blob.FetchBlob("location");
      blob.SetVector3I(this.Location);
      this._blob.SetLong("variant", (long) this._variant);
      this._blob.SetBool("done", this._done);
      this._blob.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
      if (this._configuration != null)
        this._blob.SetString("tile", this._configuration.Code);
      else
        this._blob.SetString("tile", "");
      this._blob.SetString("feedKind", this._feedKind);
      this._blob.SetLong("feedAmount", (long) this._feedAmount);
    }

    public override void Restore()
    {
      base.Restore();
      this.Location = this._blob.FetchBlob("location").GetVector3I();
      this._variant = (uint) this._blob.GetLong("variant");
      this._done = this._blob.GetBool("done");
      this._tileCenter = this._blob.GetBlob("tileCenter").GetVector3D();
      string code = this._blob.GetString("tile");
      if (!(code == ""))
        this._configuration = GameContext.TileDatabase.GetTileConfiguration(code);
      else
        this._configuration = null;
      this._feedKind = this._blob.GetString("feedKind");
      this._feedAmount = (int) this._blob.GetLong("feedAmount");
    }

    /// <summary>
    /// Reads the keys Spawn writes and places the physics body at the given position with zero
    /// velocity, physicsless. It then sets the feed fields from the configuration, so a new feeder
    /// starts at its configuration's capacity.
    /// </summary>
    public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
    {
      this._configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
      this.Location = arguments.FetchBlob("location").GetVector3I();
      this._variant = (uint) arguments.GetLong("variant");
      this.Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), Vector3D.Zero);
      this.Entity.Physics.MakePhysicsless();
      this.ApplyTileConfiguration(this._configuration);
    }

    public override void Bind()
    {
    }

    public float GetRotationInRadians()
    {
      return this._configuration.GetRotationInRadians(this._variant);
    }

    public TileConfiguration GetTileConfig()
    {
      return this._configuration;
    }

    public Vector3D GetTileCenter()
    {
      return this._tileCenter;
    }

    public override bool IsPersistent()
    {
      return true;
    }

    /// <summary>
    /// The constructData sub-blob mirrors Spawn's construction arguments, using the current physics
    /// position. The feed state sits beside it, and version 1 marks that feedKind and feedAmount
    /// are present.
    /// </summary>
    public override void StorePersistenceData(Blob data)
    {
      base.StorePersistenceData(data);
      Blob blob = data.FetchBlob("constructData");
      blob.SetString("tile", this._configuration.Code);
      blob.FetchBlob("location").SetVector3I(this.Location);
      blob.SetLong("variant", (long) this._variant);
      blob.FetchBlob("position").SetVector3D(this.Entity.Physics.Position);
      data.SetBool("done", this._done);
      data.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
      data.SetString("feedKind", this._feedKind);
      data.SetLong("feedAmount", (long) this._feedAmount);
      data.SetLong("version", 1L);
    }

    /// <summary>
    /// Version 0 data carries no feed fields, so the feed is re-derived from the configuration at
    /// full capacity, while version 1 reads the stored values. Any other version returns without
    /// reading the feed fields.
    /// </summary>
    public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
    {
      base.RestoreFromPersistedData(data, facade);
      long version = data.GetLong("version", 0L);
      this.Entity.Construct(data.GetBlob("constructData"), facade);
      this._done = data.GetBool("done");
      this._tileCenter = data.GetBlob("tileCenter").GetVector3D();
      if (version == 0L)
        this.ApplyTileConfiguration(this._configuration);
      if (version != 1L)
        return;
      this._feedKind = data.GetString("feedKind");
      this._feedAmount = (int) data.GetLong("feedAmount");
    }

    /// <summary>
    /// Fills only when the current tile code is a key in the helper's map. The tile is swapped for
    /// the mapped code with the same variant; if the universe refuses the replacement, nothing
    /// happens and no notification shows.
    /// </summary>
    public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
    {
      ItemStack itemStack = entity.Inventory.ActiveItem();
      FeederHelperComponentBuilder.FeederHelperComponent helperComponent = itemStack.Item.GetComponents().GetOrDefault<FeederHelperComponentBuilder.FeederHelperComponent>();
      if (helperComponent == null)
        return;
      int amount = helperComponent.FeedAmount;
      string notificationCode;
      string tileConfigCode;
      if (helperComponent.CanReplaceFeederTileConfigurations.TryGetValue(this._configuration.Code, out tileConfigCode))
      {
        Tile replacementTile = GameContext.TileDatabase.GetTileConfiguration(tileConfigCode).MakeTile(this._variant);
        if (!facade.CanReplaceTile(entity, this.Location, replacementTile, TileAccessFlags.IgnoreEntities, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
          return;
        facade.ReplaceTile(entity, this.Location, replacementTile, null, TileAccessFlags.IgnoreEntities, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
        notificationCode = "dornenor.notifications.feeder.Filled";
        this.ApplyTileConfiguration(replacementTile.Configuration);
        // Items needed to fill from full capacity, rounded up and clamped to the range 1 to the
        // stack size. Capacity 10 and FeedAmount 4 give ceil(2.5) = 3 items, which becomes 2 if
        // the stack holds only 2.
        int itemCount = (int) Math.Ceiling((double) ((float) this._feedAmount / (float) helperComponent.FeedAmount));
        itemCount = Extensions.Clamp(itemCount, 1, itemStack.Count);
        // Creative players keep their items; the use is only counted toward achievements.
        if (entity.PlayerEntityLogic == null || !entity.PlayerEntityLogic.CreativeModeEnabled())
          entity.Inventory.ConsumeItem(new ItemStack(itemStack.Item, Extensions.Clamp(itemCount, 1, itemStack.Count)), "feeder");
        else
          entity.Achievements.RegisterItemDiscardProgress(new ItemStack(itemStack.Item, Extensions.Clamp(itemCount, 1, itemStack.Count)), "feeder");
        // Feed actually added, capped at capacity: 2 items × 4 gives 8 of 10, while 3 items × 4 =
        // 12 becomes 10.
        amount = Extensions.Clamp(helperComponent.FeedAmount * itemCount, 0, this._feedAmount);
        this._feedAmount = amount;
      }
      else
        notificationCode = "dornenor.notifications.feeder.CantFill";
      PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
      if (playerEntityLogic == null)
        return;
      // Shows the filled amount, or, on CantFill, the helper's FeedAmount.
      Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode(notificationCode, playerEntityLogic.PlayerEntity.Step, NotificationParams.CreateFromInt(amount), false);
      playerEntityLogic.ShowNotification(notification);
    }

    public bool HoldsFood(string feedKind)
    {
      // False once retiring, when empty, or for a different feed kind.
      if (this._done || this._feedAmount <= 0 || this._feedKind != feedKind)
        return false;
      return true;
    }

    public void ConsumeFood()
    {
      // Throws when empty, so callers should check HoldsFood first.
      if (this._feedAmount <= 0)
        throw new Exception("Cannot consume from feeder, it is empty " + this._feedAmount);
      --this._feedAmount;
    }

    public Vector3D PickFeederSite(Vector3D other)
    {
      // Returns the point on this tile's bounding box, for its variant, that is nearest to other.
      return this._configuration.NearestPointToBoundingBox(this.Location, this._variant, other);
    }

    public override string AltInteractVerb()
    {
      return "controlHint.verb.Check";
    }

    public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb)
    {
      verb = null;
      // Offers the Fill verb under the same condition as Interact's replace branch: a helper item
      // whose map has this tile's code as a key.
      if (activeItem.Item.GetComponents().GetOrDefault<FeederHelperComponentBuilder.FeederHelperComponent>() == null || this._configuration == null || !Enumerable.Contains<string>(activeItem.Item.GetComponents().GetOrDefault<FeederHelperComponentBuilder.FeederHelperComponent>().CanReplaceFeederTileConfigurations.Keys, this._configuration.Code))
        return false;
      verb = "controlHint.verb.Fill";
      return true;
    }
  }
}
