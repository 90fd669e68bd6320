/*
 * Gives a help block tile its interactive entity, which opens an on-screen guide. Alt interaction
 * queues the use-item action, and UseItem then triggers a guide effect on the user, taking the
 * guide code from the tile configuration's help block component. Every Update reads the tile at
 * Location and marks the entity done once that tile no longer has the stored configuration;
 * PostUpdate then removes it. Store/Restore and StorePersistenceData/RestoreFromPersistedData keep
 * location, variant, done and tile code under the same keys that Construct reads.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;

namespace Dornenor.TileStates.Mail {
	internal class HelpBlockTileStateEntityLogic : TileStateEntityLogic, EntityActions.IUseItemEntityCallback {
		/// <summary>
		/// Set only by Update, when the tile's configuration has changed; nothing here clears it
		/// again, so once true the entity lingers and is removed in PostUpdate.
		/// </summary>
		private bool _done;
		private uint _variant;
		private TileConfiguration _configuration;

		public HelpBlockTileStateEntityLogic(Entity entity) : base(entity) {
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
		}

		public override bool IsLingering() {
			return _done;
		}

		public override void KeepAlive() {
		}

		public override void BeingLookedAt(Entity entity) {
		}

		public override bool IsBeingLookedAt() {
			return false;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade facade) {
		}

		public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Only the alt control does anything here; main input never queues an action.
			if (alt.Down) user.PlayerEntityLogic.ActionFacade.NextAction(EntityActions.UseItemEntityAction.KindCode());
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;

			// If the tile or its offset can't be read this step, nothing changes, so an unreadable
			// tile never marks the entity done.
			if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
				return;
			}

			Vector3F offset;

			if (!universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) {
				return;
			}

			// Any configuration other than the one the entity was built with ends the entity; a
			// matching tile only refreshes the variant.
			if (_configuration != tile.Configuration) {
				_done = true;
			} else {
				_variant = tile.Variant();
			}
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			if (_done) universe.RemoveEntity(Entity.Id);
		}

		public override void Store() {
			base.Store();
			// Store and Restore share these four keys in _blob; Restore looks the configuration up
			// again from its stored code.
			_blob.FetchBlob("location").SetVector3I(Location);
			_blob.SetLong("variant", _variant);
			_blob.SetBool("done", _done);
			_blob.SetString("tile", _configuration.Code);
		}

		public override void Restore() {
			base.Restore();
			Location = _blob.FetchBlob("location").GetVector3I();
			_variant = (uint) _blob.GetLong("variant");
			_done = _blob.GetBool("done");

			_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
		}

		/// <summary>
		/// Reads the same keys the builders' Spawn writes and StorePersistenceData puts under
		/// constructData.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			_variant = (uint) arguments.GetLong("variant");
			Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
		}

		public override void Bind() {
		}

		public TileConfiguration GetTileConfig() {
			return _configuration;
		}

		public override bool IsPersistent() {
			return true;
		}

		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);

			// constructData mirrors Construct's arguments, so RestoreFromPersistedData can replay
			// Entity.Construct; position and velocity come from the live physics, while done is
			// kept outside it.
			var construct = data.FetchBlob("constructData");
			construct.SetString("tile", _configuration.Code);
			construct.FetchBlob("location").SetVector3I(Location);
			construct.SetLong("variant", _variant);
			construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			data.SetBool("done", _done);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			// Construct has to run first to set the configuration, location and physics; done is
			// read last so it takes the persisted value.
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
		}

		public override bool Interactable() {
			return true;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb) {
			verb = null;
			return false;
		}

		public override string AltInteractVerb() {
			return Constants.ControlHintVerbInteract;
		}

		public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position) {
			// A configuration without the help block component only logs and shows nothing.
			var component = _configuration.Components.GetOrDefault<HelpBlockTileComponent>();
			if (component == null) {
				Logger.WriteLine("Help block is missing 'helpBlock' component");
				return;
			}

			// The guide effect is triggered on the entity that used the block, not on the block's
			// own entity.
			var blob = BlobAllocator.Blob(true);
			blob.SetString("guide", component.OnScreenGuideCode);
			var trigger = ShowOnScreenGuideEffectBuilder.BuildTrigger(blob);
			entity.Effects.Trigger(trigger);
		}
	}
}
