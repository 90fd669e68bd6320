/*
 * Keeps the state of a sign tile: its tile configuration and variant, its SignData, and whether it
 * should go away. Construct or Restore set up the configuration, component and data. Update checks
 * the tile each tick and sets _done, and PostUpdate then removes the entity. Store and
 * StorePersistenceData write the state out; the latter uses the argument shape Construct reads, so
 * a persisted sign can be rebuilt through it.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Client;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Sign {
	public  class SignTileStateEntityLogic : TileStateEntityLogic {
		private TileConfiguration _configuration;
		private SignComponent _component;
		private bool _done;
		/// <summary>
		/// _lookedAt is what IsBeingLookedAt reports; _lookedAtLinger records a look since the last
		/// PreUpdate.
		/// </summary>
		private bool _lookedAt;
		private bool _lookedAtLinger;
		private Vector3D _tileCenter;
		private uint _variant;
		public SignData Data;

		public SignTileStateEntityLogic(Entity entity) : base(entity) {
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public override void BeingLookedAt(Entity entity) {
			_lookedAt = true;
			_lookedAtLinger = true;
		}

		public override bool IsBeingLookedAt() {
			return _lookedAt;
		}

		public override void Bind() { }

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override bool Interactable() {
			return true;
		}

		/// <summary>
		/// While _done is set the entity reports lingering; KeepAlive clears _done, cancelling the
		/// removal PostUpdate would otherwise make.
		/// </summary>
		public override bool IsLingering() {
			return _done;
		}

		public override bool IsPersistent() {
			return true;
		}

		public override void KeepAlive() {
			if (_done) {
				_done = false;
			}
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			if (_done) {
				entityUniverseFacade.RemoveEntity(Entity.Id);
			}
		}

		/// <summary>
		/// A look keeps _lookedAt true through the next PreUpdate, and the one after clears it
		/// unless BeingLookedAt is called again. For example, a look in tick 1 survives tick 2's
		/// PreUpdate and drops in tick 3's.
		/// </summary>
		public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			if (!_lookedAtLinger) {
				_lookedAt = false;
			}

			_lookedAtLinger = false;
		}

		/// <summary>
		/// A changed configuration object, a changed variant, or a missing SignComponent marks the
		/// entity for removal; only when the configuration object is unchanged does it also remove
		/// the tile. Otherwise the tile centre is recomputed and raised by the tile's vertical
		/// offset when one is reported. If the tile cannot be read, nothing changes.
		/// </summary>
		public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			Tile tile;
			if (entityUniverseFacade.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
				var component = tile.Configuration.Components.GetOrDefault<SignComponent>();
				var changed = !ReferenceEquals(tile.Configuration, _configuration) || _variant != tile.Variant();
				if (changed || component == null) {
					_done = true;
					if (ReferenceEquals(tile.Configuration, _configuration)) {
						entityUniverseFacade.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
					}
				} else {
					_tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());
					Vector3F tileOffset;
					if (entityUniverseFacade.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tileOffset)) {
						_tileCenter += new Vector3D(0, tileOffset.Y, 0);
					}
				}
			}
		}

	    /// <summary>
	    /// An alt press queues the sign settings action on the interacting player's action facade.
	    /// </summary>
	    public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
	        if (alt.Down) {
	            entity.PlayerEntityLogic.ActionFacade.NextAction(SetSignSettingsEntityAction.KindCode());
	        }
	    }

	    /// <summary>
	    /// _configuration must already be set by Construct or Restore, since its code is written
	    /// here.
	    /// </summary>
	    public override void Store() {
			base.Store();
			
			_blob.SetString("tile", _configuration.Code);
			_blob.SetBool("done", _done);
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.FetchBlob("tileCenter").SetVector3D(_tileCenter);
			_blob.SetLong("variant", _variant);
			
			if (Data != null)
			    Data.Store(_blob.FetchBlob("data"));
		}

		/// <summary>
		/// The component is looked up again from the tile database rather than stored; a missing
		/// data blob yields a default SignData.
		/// </summary>
		public override void Restore() {
			base.Restore();
			
			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
			_component = _configuration.Components.GetOrDefault<SignComponent>();
			_done = _blob.GetBool("done");
			_variant = (uint) _blob.GetLong("variant");
			Location = _blob.FetchBlob("location").GetVector3I();
			_tileCenter = _blob.GetBlob("tileCenter").GetVector3D();

		    Data = SignData.FromBlob(_blob.FetchBlob("data"));
        }

		/// <summary>
		/// Data found in the arguments is used as it is; without it, a new SignData is placed from
		/// the component by SetSignLocation, which also stores it.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			_component = _configuration.Components.GetOrDefault<SignComponent>();
			_variant = (uint)arguments.GetLong("variant");
			Location = arguments.FetchBlob("location").GetVector3I();
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();

		    if (arguments.Contains("data"))
		        Data = SignData.FromBlob(arguments.GetBlob("data"));
		    else {
		        Data = new SignData();
		        SetSignLocation();
		    }
        }

		/// <summary>
		/// constructData holds the arguments Construct reads, so RestoreFromPersistedData can
		/// rebuild the entity by passing it back; tileCenter sits outside it and is restored
		/// separately.
		/// </summary>
		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);

			var constructData = data.FetchBlob("constructData");
			constructData.SetString("tile", _configuration.Code);
			constructData.SetBool("done", _done);
			constructData.SetLong("variant", _variant);

			data.FetchBlob("tileCenter").SetVector3D(_tileCenter);
			constructData.FetchBlob("location").SetVector3I(Location);
			constructData.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			constructData.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			if(Data != null) Data.Store(constructData.FetchBlob("data"));
			
		}

		/// <summary>
		/// Construct runs first from the saved arguments, then the base restore, then the saved
		/// tile centre is applied.
		/// </summary>
		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_tileCenter = data.GetBlob("tileCenter").GetVector3D();
		}

	    /// <summary>
	    /// Needs _component. It rotates the component's text offset by the variant's rotation, adds
	    /// the fixed angle offset to the tile rotation, copies the size limits, then calls Store.
	    /// </summary>
	    public void SetSignLocation() {
	        var bs = GetTileConfig().Rotation(_variant);
	        Data.TextPosition = GetTileConfig().RotatePosition(bs, _component.TextOffset);
	        Data.Angle = GetRotationInRadians() + Constants.SignTextAngleOffset;
	        Data.MaxLineLength = _component.MaxLineLength;
	        Data.MaxLines = _component.MaxLines;
	        Data.Width = _component.Width;
	        Data.Height = _component.Height;
	        Store();
	    }

		public float GetRotationInRadians() {
			return _configuration.GetRotationInRadians(_variant);
		}

		public TileConfiguration GetTileConfig() {
			return _configuration;
		}

	    /// <summary>
	    /// World position of the sign text: tile centre plus the rotated text offset.
	    /// </summary>
	    public Vector3D SignTextLocation() {
	        return _tileCenter + Data.TextPosition;
	    }
    }
}
