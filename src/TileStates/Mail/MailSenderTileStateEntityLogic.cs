/*
 * Lets a player send a physical mail item by using the mail sender tile with the main control.
 * Interact checks that the active item is a PhysicalMailItem, sends its mail to the stored
 * receiver and consumes one item; TryResolveMainInteractVerb applies the same item test to offer
 * the send verb. Update, PostUpdate and the storage methods follow the help block pattern: the
 * entity is marked done and removed once the tile's configuration changes, and location, variant,
 * done and tile code persist under the keys Construct reads.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail
{
    internal class MailSenderTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback {
		private bool _done;
		private uint _variant;
		private TileConfiguration _configuration;

		public MailSenderTileStateEntityLogic(Entity entity) : base(entity) {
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
			// Only a fresh main click counts, and only from a user who has an inventory.
			if (!main.DownClick || user.Inventory == null) return;
			var stack = user.Inventory.ActiveItem();
			if (stack.IsNull()) return;
			var mailItem = stack.Item as PhysicalMailItem;
			if (mailItem == null) return;
			try
			{
				// With more than one item in the stack, a clone is sent so the items left behind
				// keep their own mail object; a single item sends its mail as is.
				facade.SendMail(mailItem.Reciever, stack.Count > 1 ? mailItem.Mail.Clone(null) : mailItem.Mail, false);
				// Consumption comes after SendMail, so if sending throws, the item stays in the
				// inventory.
				user.Inventory.ConsumeItem(new ItemStack(mailItem, 1), "");
			}
			catch (System.Exception exp)
			{
				// Failures are logged and swallowed, so an interaction error never propagates to
				// the caller.
				Logger.LogException(exp);
			}
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
			Tile tile;

			if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
				return;
			}

			Vector3F offset;

			if (!universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) {
				return;
			}

			// Any configuration change ends the entity; a matching tile only refreshes the
			// variant.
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

		/// <summary>
		/// Written with the same constructData keys Construct expects, so RestoreFromPersistedData
		/// can rebuild the entity from them.
		/// </summary>
		public override void StorePersistenceData(Blob data) {
			base.StorePersistenceData(data);
			var construct = data.FetchBlob("constructData");
            construct.SetString("tile", _configuration.Code);
            construct.FetchBlob("location").SetVector3I(Location);
            construct.SetLong("variant", _variant);
			construct.FetchBlob("position").SetVector3D(Entity.Physics.Position);
			construct.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
			data.SetBool("done", _done);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			Entity.Construct(data.GetBlob("constructData"), facade);
			base.RestoreFromPersistedData(data, facade);
			_done = data.GetBool("done");
		}

		public override bool Interactable() {
			return true;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb) {
			// The verb is offered only when the active item is mail, so the hint matches the item
			// test in Interact.
			verb = null;
			if (entity.Inventory == null) return false;
			var stack = entity.Inventory.ActiveItem();
			var mailItem = stack.Item as PhysicalMailItem;
			if (mailItem == null) return false;
			verb = "dornenor.verb.sendmail";
			return true;
		}

		/// <summary>
		/// Left empty: sending happens in Interact, not through the use-item action.
		/// </summary>
		public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
		{
		}
	}
}
