/*
 * Server-side logic for an entity bound to a placed totem tile. Construct reads tile code,
 * location and variant from the spawn blob, derives the rotated scan centre and region from the
 * totem configuration, and registers with the village director's village. Each Update checks that
 * the tile at Location still has the same configuration and variant; otherwise it flags the entity
 * done, and PostUpdate then unregisters the totem and removes the entity. Persistence saves a
 * constructData blob that is replayed through Entity.Construct, and compares a stored version with
 * the configuration's version to recompute region and centre.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behaviour;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Totems
{
	public class TotemTileStateEntityLogic : TileStateEntityLogic
	{
		/// <summary>
		/// Set once the tile no longer matches; IsLingering reports it and PostUpdate acts on it.
		/// </summary>
		private bool _done;
		/// <summary>
		/// Cleared by NotifyPlacedBy or by the first PollServerPlaced call; restored persisted data
		/// without the key yields false.
		/// </summary>
		private bool _serverPlaced = true;
		/// <summary>
		/// Set by the version upgrade in RestoreFromPersistedData; Update keeps retrying until the
		/// village has a totem for this entity.
		/// </summary>
		private bool _forceUpdateTotem = false;
		/// <summary>
		/// Holds the timestep of the first Update that saw JustPlaced; Timestep.Null means that
		/// window has not started.
		/// </summary>
		private Timestep _justPlacedTimeout = Timestep.Null;
		private uint _variant;
		private Vector3D _tileCenter;
		/// <summary>
		/// Starts at 0 and changes only when RestoreFromPersistedData upgrades to
		/// TotemConfig.Version.
		/// </summary>
		private int _version = 0;

		public TileConfiguration Configuration { get; private set; }
		public Vector3I ScanCentre { get; private set; }
		public Vector3I Region { get; private set; }
		public bool JustPlaced { get; private set; }
		public TotemConfiguration TotemConfig { get; private set; }
		public bool Breakable { get; private set; }

		public TotemTileStateEntityLogic(Entity entity) : base(entity)
		{
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public override bool IsLingering()
		{
			return _done;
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
		/// Reacts only to the alt control's down-click; throws if the village has no totem
		/// registered for this entity id.
		/// </summary>
		public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			if (!alt.DownClick) return;
			
			Totem totem;

			if(!ServerContext.VillageDirector.Village.TryGetTotem(Entity.Id, out totem))
				throw new System.Exception("Missing totem for ID: " + Entity.Id + " type: " + TotemConfig.Code);

			// Sends tier, cat, tile and building requirements plus roof, readiness, overlap,
			// collision, distance-from-town and breakable flags; readiness is passed as the
			// negation of totem.Ready().
			user.PlayerEntityLogic.ShowTotemRequirements(
				TotemConfig.Code,
				totem.GetTier(true),
				Entity.Id, 
				totem.RequiredCats,
				totem.RequiredTiles,
				totem.GetBuildingRequirements(false),
				TotemConfig.RequiresRoof,
				totem.HasRoof, !totem.Ready(),
				TotemConfig.NoOverlap || TotemConfig.DontOverlapAny,
				totem.HasCollision,
				TotemConfig.AwayFromTown,
				totem.IsAwayFromTown,
				Breakable
			);

			user.Logic.ActionFacade.NextAction(ExamineTotemEntityAction.KindCode());
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
		{
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe)
		{
			Tile tile;
			// If the tile can't be read, the whole tick is skipped without changing any state.
			if(!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) return;
			// A different tile configuration or a changed variant, which also drives rotation,
			// means the original totem tile is no longer there.
			if (tile.Configuration != Configuration || _variant != tile.Variant())
			{
				_done = true;
				// The tile is removed only when the same tile type remains with another variant; a
				// different tile is left in place.
				if(tile.Configuration == Configuration) universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
				return;
			}
			// Recomputed each tick so the centre follows the variant, with any vertical tile
			// offset added to Y only.
			_tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());
			Vector3F offset;
			if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) _tileCenter.Y += offset.Y;
			// The upgraded region and centre are pushed once the totem lookup succeeds; until then
			// the flag stays set.
			if (_forceUpdateTotem)
			{
				Totem totem;
				if (ServerContext.VillageDirector.Village.TryGetTotem(Entity.Id, out totem))
				{
					totem.UpdateTotemDefinition(Region, ScanCentre);
					_forceUpdateTotem = false;
				}
			}
			if (JustPlaced)
			{
				if(_justPlacedTimeout == Timestep.Null){
					_justPlacedTimeout = timestep;
				}
				// JustPlaced clears on the first tick more than 3000000 past the first tick that
				// saw it, e.g. first seen at T, still set at T+3000000, cleared at any later tick.
				if(timestep > _justPlacedTimeout + 3000000)
				{
					JustPlaced = false;
				}
			}
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
		{
			// Unregisters the totem from the village before removing the entity from the universe.
			if(_done)
			{
				ServerContext.VillageDirector.Village.RemoveTotem(this);
				universe.RemoveEntity(Entity.Id);
			}
		}

		public override void Store()
		{
			// Writes runtime state into _blob under the keys Restore reads; the totem code is
			// written only when TotemConfig is set.
			base.Store();
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetLong("variant", _variant);
			_blob.SetBool("done", _done);
			_blob.FetchBlob("scanCentre").SetVector3I(ScanCentre);
			_blob.FetchBlob("region").SetVector3I(Region);
			_blob.SetString("tile", Configuration.Code);
			_blob.SetBool("justPlaced", JustPlaced);
			if(TotemConfig != null)
				_blob.SetString("totem", TotemConfig.Code);
			_blob.FetchBlob("tileCenter").SetVector3D(_tileCenter);
			_blob.SetBool("breakable", Breakable);
		}

		public override void Restore()
		{
			// A missing region falls back to the configuration's unrotated Region, a missing
			// tileCenter keeps the current value, and a missing breakable flag defaults to
			// TotemBreakable.
			base.Restore();
			Location = _blob.FetchBlob("location").GetVector3I();
			_variant = (uint) _blob.GetLong("variant");
			_done = _blob.GetBool("done");
			ScanCentre = _blob.GetBlob("scanCentre").GetVector3I();
			Configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
			if (_blob.Contains("region")) Region = _blob.GetBlob("region").GetVector3I(); else Region = TotemConfig.Region;
			JustPlaced = _blob.GetBool("justPlaced");
			if (_blob.Contains("totem")) TotemConfig = GameContext.TotemDatabase.GetTotemConfiguration(_blob.GetString("totem"));
			if (_blob.Contains("tileCenter")) _tileCenter = _blob.GetBlob("tileCenter").GetVector3D();
			Breakable = _blob.GetBool("breakable", TotemConfig.TotemBreakable);
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
		{
			// Reads the same tile, location, variant, position and velocity keys that Spawn and
			// StorePersistenceData write.
			Configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			_variant = (uint) arguments.GetLong("variant");
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(),
				arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
			// The TotemCode on the tile's TotemComponent selects which TotemConfiguration drives
			// centre, region and breakability.
			TotemComponent totemComponent = Configuration.Components.GetOrDefault<TotemComponent>();
			TotemConfig = GameContext.TotemDatabase.GetTotemConfiguration(totemComponent.TotemCode);
			// Both offsets are rotated by the variant's rotation; the region then goes through Abs
			// so its extents are non-negative, e.g. a rotated (-5,2,3) becomes (5,2,3).
			ScanCentre = Location + Configuration.RotatePosition(Configuration.Rotation(_variant), TotemConfig.CentreOffset);
			Region = Configuration.RotatePosition(Configuration.Rotation(_variant), TotemConfig.Region).Abs();
			Breakable = TotemConfig.TotemBreakable;
			// Registration with the village happens before the first Store, and the entity is then
			// marked as having changes to persist.
			ServerContext.VillageDirector.Village.RegisterTotem(this);
			Store();
			Entity.HasChangesToPersist = true;
		}
		
		public override void Bind()
		{
		}

		public override bool IsPersistent()
		{
			return true;
		}

		public override void StorePersistenceData(Blob data)
		{
			base.StorePersistenceData(data);
			// constructData carries exactly the arguments Construct reads, using the current
			// physics position and velocity, so restore can replay it through Entity.Construct.
			Blob blob = data.FetchBlob("constructData");
			blob.SetString("tile", Configuration.Code);
			blob.FetchBlob("location").SetVector3I(Location);
			blob.SetLong("variant", _variant);
			blob.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			blob.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			data.SetBool("done", _done);
			data.FetchBlob("scanCentre").SetVector3I(ScanCentre);
			data.FetchBlob("region").SetVector3I(Region);
			data.SetString("totem", TotemConfig.Code);
			data.SetBool("serverPlaced", _serverPlaced);
			data.SetBool("breakable", Breakable);
			data.SetLong("version", _version);
			data.FetchBlob("tileCenter").SetVector3D(_tileCenter);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
		{
			// The entity is rebuilt from constructData first; the saved done flag, scan centre,
			// totem and region then overwrite what that produced.
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
			ScanCentre = data.GetBlob("scanCentre").GetVector3I();
			TotemConfig = GameContext.TotemDatabase.GetTotemConfiguration(data.GetString("totem"));
			if (data.Contains("region")) Region = data.GetBlob("region").GetVector3I(); else Region = TotemConfig.Region;
			_serverPlaced = data.GetBool("serverPlaced", false);
			bool breakable;
			// Breakability registered on the village totem wins; only with no director or no totem
			// does the saved flag, or else the configuration default, apply.
			if (TryCheckTotemAreaBreakable(out breakable))
			{
				Breakable = breakable;
			} 
			else 
				Breakable = data.GetBool("breakable", TotemConfig.TotemBreakable);
			long version = data.GetLong("version", 0);
			// A missing version counts as 0; e.g. saved 1 and configuration 2 recomputes centre
			// and region as Construct does, sets _version to 2 and asks Update to push them to the
			// village totem.
			if (version < TotemConfig.Version)
			{
				ScanCentre = Location + Configuration.RotatePosition(Configuration.Rotation(_variant), TotemConfig.CentreOffset);
				Region = Configuration.RotatePosition(Configuration.Rotation(_variant), TotemConfig.Region).Abs();
				_forceUpdateTotem = true;
				_version = TotemConfig.Version;
				Logger.WriteLine("Totem " + TotemConfig.Code + " has changed since last load, requesting an update of region and centre");
			}
			if (data.Contains("tileCenter")) _tileCenter = data.GetBlob("tileCenter").GetVector3D();
		}

		/// <summary>
		/// Read-once: returns the current flag and clears it, so a second call returns false.
		/// </summary>
		public bool PollServerPlaced()
		{
			bool serverPlaced = _serverPlaced;
			_serverPlaced = false;
			return serverPlaced;
		}

		/// <summary>
		/// Any placer clears the server-placed flag and starts the JustPlaced window; only player
		/// placers get ownership, breakability and notifications.
		/// </summary>
		public override void NotifyPlacedBy(Entity entity)
		{
			_serverPlaced = false;
			JustPlaced = true;
			if (entity.PlayerEntityLogic != null)
			{
				Totem totem;
				if (ServerContext.VillageDirector.Village.TryGetTotem(Entity.Id, out totem))
				{
					// A player-placed totem becomes breakable both locally and on the village
					// totem, and a save is requested after the owner is set.
					Breakable = true;
					totem.SetAreaBreakable(true);
					totem.SetOwner(entity.PlayerEntityLogic.Uid());
					ServerContext.VillageDirector.Village.RequestTotemSave();
					// The festival-overlap warning is shown in addition to any configured warning,
					// not instead of it.
					if(ServerContext.VillageDirector.Village.TotemFestivalCollides(totem))
					{
						Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
							"dornenor.notifications.totem.FestivalOverlapped", 
							entity.Step, 
							NotificationParams.EmptyParams
						);
						entity.PlayerEntityLogic.ShowNotification(notification);
					}
				}
				// The configured warning is shown even when no village totem was found for this
				// entity.
				if (!TotemConfig.WarningNotification.IsNullOrEmpty())
				{
					Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
						TotemConfig.WarningNotification, 
						entity.Step, 
						NotificationParams.EmptyParams
					);
					entity.PlayerEntityLogic.ShowNotification(notification);
				}
			}
		}

		/// <summary>
		/// Returns false with areaBreakable false when there is no village director or no
		/// registered totem, so callers can fall back to their own value.
		/// </summary>
		public bool TryCheckTotemAreaBreakable(out bool areaBreakable)
		{
			Totem totem;
			if (ServerContext.VillageDirector == null || 
				!ServerContext.VillageDirector.Village.TryGetTotem(Entity.Id, out totem))
			{
				areaBreakable = false;
				return false;
			}
			areaBreakable = totem.AreaBreakable;
			return true;
		}

		public override bool CanChangeActiveItem()
		{
			return true;
		}

		public override bool Interactable()
		{
			return true;
		}

		/// <summary>
		/// The local flag changes before the lookup, so it is already updated if the missing-totem
		/// exception is thrown.
		/// </summary>
		public void SetManuallyBreakable(bool breakable)
		{
			Breakable = breakable;
			Totem totem;
			if(!ServerContext.VillageDirector.Village.TryGetTotem(Entity.Id, out totem))
				throw new System.Exception("Missing totem for ID: " + Entity.Id + " type: " + TotemConfig.Code);
			totem.SetAreaBreakable(breakable);
		}

		/// <summary>
		/// Gives the notification code to show when breaking is refused and an empty string when it
		/// is allowed.
		/// </summary>
		public bool IsBreakable(out string notificationCode)
		{
			if (!Breakable)
			{
				notificationCode = "dornenor.notifications.totem.BreakableTotem";
				return false;
			}
			notificationCode = "";
			return true;
		}

		public Vector3D GetTileCenter()
		{
			return _tileCenter;
		}
	}
}
