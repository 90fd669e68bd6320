/*
 * Keeps one game object's state in a blob tree, with child blobs "physics" and "effects". It also
 * holds a logic object built by the entity factory for the object's kind, plus optional
 * components: controller, inventory, collections, achievements and recipe book. Store writes every
 * component into the blob. HandleUpdate does the reverse in the same order: it applies an incoming
 * packet onto the blob and restores each component from it. Each step the caller runs PreUpdate,
 * Update and PostUpdate; while paused, only some kinds of logic keep running. Dispose frees the
 * blob and clears the references, and afterwards Store, Update, HandleUpdate and SetRemoved throw.
 */
using Dornenor.Effects;
using System;
using Dornenor.Client;
using Dornenor.Entities;
using Dornenor.FarmAnimals;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Logic;

namespace Dornenor.Logic
{
	public sealed class Entity
	{
		public EntityId Id { get; internal set; }
		public string Kind { get; private set; }
		public EntityPhysics Physics { get; private set; }
		public EntityLogic Logic { get; private set; }
		public Blob Blob { get; private set; }
		public EntityController Controller { get; internal set; }
		public EntityInventory Inventory { get; internal set; }
		public EntityCollections Collections { get; internal set; }
		public AchievementsList Achievements { get; internal set; }
		public RecipeBook RecipeBook { get; internal set; }
		public EffectRequestQueue Effects { get; internal set; }
		public PlayerEntityLogic PlayerEntityLogic { get; internal set; }
		public TileStateEntityLogic TileStateEntityLogic { get; internal set; }
		public ItemEntityLogic ItemEntityLogic { get; internal set; }
		public FarmAnimalEntityLogic FarmAnimalEntityLogic { get; internal set; }
		public DockTileStateEntityLogic DockTileStateEntityLogic { get; internal set; }
		public SpawningCrateTileStateEntityLogic SpawningCrateTileStateEntityLogic { get; internal set; }
		public DoorTileStateEntityLogic DoorTileStateEntityLogic { get; internal set; }
		public FrameAnimatedTileStateEntityLogic FrameAnimatedTileStateEntityLogic { get; internal set; }
		public VillagerEntityLogic VillagerEntityLogic { get; internal set; }
		public MerchantEntityLogic MerchantEntityLogic { get; internal set; }
		public BugEntityLogic BugEntityLogic { get; internal set; }
		public MultiSweepableTileStateEntityLogic MultiSweepableTileStateEntityLogic { get; internal set; }
		public DispenserTileStateEntityLogic DispenserTileStateEntityLogic { get; internal set; }
		public StarBitsEntityLogic StarBitsEntityLogic { get; internal set; }
		/// <summary>
		/// Set only by Dispose. The guarded methods throw once it is true, and a second Dispose
		/// throws as well.
		/// </summary>
		public bool IsDisposed;
		/// <summary>
		/// Refreshed by Bind, PreUpdate and PostUpdate, but not by Update.
		/// </summary>
		public Timestep Step;
		public bool ShowEntityAtDistance;

		/// <summary>
		/// True after construction. StorePersistentData and RestoreFromPersistedData clear it, and
		/// nothing in this class sets it back to true.
		/// </summary>
		public bool HasChangesToPersist = false;
		/// <summary>
		/// Cached children of Blob. Physics reads and writes through this same child, and Store and
		/// HandleUpdate use both without looking them up again.
		/// </summary>
		private Blob _physicsBlob;
		private Blob _effectsBlob;
		internal EntityPainter EntityPainter;

		public Entity(EntityId id, bool master, string kind, bool server)
		{
			this.Id = id;
			this.Kind = kind;
			this.Blob = BlobAllocator.Blob(master);
			this._physicsBlob = this.Blob.FetchBlob("physics");
			this._effectsBlob = this.Blob.FetchBlob("effects");
			this.Physics = new EntityPhysics(this._physicsBlob);
			this.Effects = new EffectRequestQueue();
			// Throws when no builder is registered for this kind. The casts below then leave each
			// typed logic field holding Logic if its type matches, or null if not; a logic class
			// that derives from another of these types fills both fields.
			this.Logic = GameContext.EntityFactory.BuildLogic(this.Kind, this, server);
			this.PlayerEntityLogic = this.Logic as PlayerEntityLogic;
			this.TileStateEntityLogic = this.Logic as TileStateEntityLogic;
			this.ItemEntityLogic = this.Logic as ItemEntityLogic;
			this.FarmAnimalEntityLogic = this.Logic as FarmAnimalEntityLogic;
			this.DockTileStateEntityLogic = this.Logic as DockTileStateEntityLogic;
			this.SpawningCrateTileStateEntityLogic = this.Logic as SpawningCrateTileStateEntityLogic;
			this.DoorTileStateEntityLogic = this.Logic as DoorTileStateEntityLogic;
			this.FrameAnimatedTileStateEntityLogic = this.Logic as FrameAnimatedTileStateEntityLogic;
			this.VillagerEntityLogic = this.Logic as VillagerEntityLogic;
			this.MerchantEntityLogic = this.Logic as MerchantEntityLogic;
			this.BugEntityLogic = this.Logic as BugEntityLogic;
			this.MultiSweepableTileStateEntityLogic = this.Logic as MultiSweepableTileStateEntityLogic;
			this.DispenserTileStateEntityLogic = this.Logic as DispenserTileStateEntityLogic;
			this.StarBitsEntityLogic = this.Logic as StarBitsEntityLogic;

			// Only villager and player logic turn this on.
			this.ShowEntityAtDistance = this.VillagerEntityLogic != null || this.PlayerEntityLogic != null;
			this.HasChangesToPersist = true;
			this.Removed = false;
		}

		public bool Removed { get; private set; }

		/// <summary>
		/// Logic builds its state from the arguments first, then Store copies that initial state
		/// into the blob.
		/// </summary>
		public void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
		{
			this.Logic.Construct(arguments, entityUniverseFacade);
			this.Store();
		}

		/// <summary>
		/// Order is logic, physics, the optional components, then effects. The controller is
		/// written under the "controller" child, the same key that HandleUpdate restores from.
		/// </summary>
		public void Store()
		{
			if (this.IsDisposed)
			{
				throw new Exception();
			}

			this.Logic.Store();
			this.Physics.Store();

			if (this.Controller != null)
			{
				this.Controller.Store(this.Blob.FetchBlob("controller"));
			}
			if (this.Inventory != null)
			{
				this.Inventory.Store();
			}
			if (this.Collections != null)
			{
				this.Collections.Store();
			}
			if (this.Achievements != null) {
				this.Achievements.Store();
			}
			if (this.RecipeBook != null) {
				this.RecipeBook.Store();
			}
			this.Effects.Store(this._effectsBlob);
		}

		/// <summary>
		/// The effects timestep advances even while paused. While paused, only player and dock
		/// logic still get PreUpdate.
		/// </summary>
		public void PreUpdate(Timestep step, EntityUniverseFacade facade, bool paused)
		{
			this.Step = step;
			this.Effects.UpdateTimestep(step);
			if (!paused || this.PlayerEntityLogic != null || this.DockTileStateEntityLogic != null)
			{
				this.Logic.PreUpdate(step, facade);
			}
		}

		/// <summary>
		/// Inventory updates every step even when paused. Logic and physics run unless paused,
		/// except for spawning crate, player and merchant logic, which run regardless.
		/// </summary>
		public void Update(Timestep step, EntityUniverseFacade facade, bool paused)
		{
			if (this.IsDisposed)
			{
				throw new ObjectDisposedException("entity disposed");
			}

			if (this.Inventory != null) {
				this.Inventory.Update(step, facade);
			}
			if (!paused || this.SpawningCrateTileStateEntityLogic != null || this.PlayerEntityLogic != null || this.MerchantEntityLogic != null) {
				this.Logic.Update(step, facade);
				// Logic.Update can lead to this entity being disposed. Dispose nulls Physics, so
				// this check stops the physics step from running on a dead entity.
				if (this.IsDisposed) {
					throw new ObjectDisposedException("entity disposed");
				}
				this.Physics.Update(step, facade, this.Id, this.PlayerEntityLogic != null);
			}
			// Extended commands are released every step, paused or not, so actions queued for this
			// step never carry over to the next one.
			if (this.Controller != null) {
				this.Controller.ClearExtendedCommands();
			}


		}

		public void PostUpdate(Timestep step, EntityUniverseFacade facade, bool paused)
		{
			this.Step = step;
			if (!paused || this.PlayerEntityLogic != null)
			{
				this.Logic.PostUpdate(step, facade);
			}
		}

		/// <summary>
		/// The packet's "timestep" is recorded before the data is merged. Components are then
		/// restored in the same order Store writes them.
		/// </summary>
		public void HandleUpdate(DataPacket dataPacket)
		{
			if (this.IsDisposed)
			{
				throw new ObjectDisposedException("Entity");
			}
			this.Physics.LatestUpdateTimestep = dataPacket.Blob.GetTimestep("timestep");
			dataPacket.ApplyData(this.Blob);
			this.Logic.Restore();
			this.Physics.Restore(this._physicsBlob);
			if (this.Controller != null)
			{
				this.Controller.Restore(this.Blob.FetchBlob("controller"));
			}
			if (this.Inventory != null)
			{
				this.Inventory.Restore();
			}
			if (this.Collections != null)
			{
				this.Collections.Restore();
			}
			if (this.Achievements != null) {
				this.Achievements.Restore();
			}
			if (this.RecipeBook != null) {
				this.RecipeBook.Restore();
			}
			this.Effects.Restore(this._effectsBlob);
		}

		public void Dispose()
		{
			if (this.IsDisposed)
			{
				throw new ObjectDisposedException("Entity");
			}
			this.IsDisposed = true;
			if (this.Logic != null)
			{
				this.Logic.Dispose();
			}
			{ var _ = this.Blob; Blob.Deallocate(ref _); this.Blob = null; }
			if (this.Effects != null)
			{
				this.Effects.Dispose();
			}
			if (this.EntityPainter != null)
			{
				this.EntityPainter.Dispose();
				this.EntityPainter = null;
			}
			this.Physics = null;
			this.Logic = null;
			this.Blob = null;
			this.Controller = null;
			this.Inventory = null;
			this.Collections = null;
			this.Achievements = null;
			this.RecipeBook = null;
			this.Effects = null;
			this.PlayerEntityLogic = null;
			this.TileStateEntityLogic = null;
			this.ItemEntityLogic = null;
			this.FarmAnimalEntityLogic = null;
			this.DockTileStateEntityLogic = null;
			this.SpawningCrateTileStateEntityLogic = null;
			this.DoorTileStateEntityLogic = null;
			this.FrameAnimatedTileStateEntityLogic = null;
			this.MultiSweepableTileStateEntityLogic = null;
			this._physicsBlob = null;
			this._effectsBlob = null;
		}

		public void Say(string text)
		{
			if (this.Effects != null) {
				this.Effects.Say(text);
			}
		}

		public void SayTranslation(string line, NotificationParams args, bool typeWriter, EntityId dialogueTarget)
		{
			if (this.Effects != null) {
				this.Effects.SayTranslation(line, args, typeWriter, dialogueTarget);
			}
		}

		/// <summary>
		/// Writes "id", "Kind", a "Logic" child and, when an inventory exists, an "inventory" child
		/// merged from the live blob. Throws for logic that is not persistent.
		/// </summary>
		public void StorePersistentData(Blob data)
		{
			if (!this.Logic.IsPersistent())
			{
				throw new Exception("Attempting to get persistence data for a non persistable entity!");
			}

			data.SetLong("id", this.Id.Id);
			data.SetString("Kind", this.Kind);
			this.Logic.StorePersistenceData(data.FetchBlob("Logic"));

			// A failure while merging the inventory is logged with the entity's id and kind
			// instead of thrown. The record is still written and the flag is still cleared.
			try {
				if (this.Inventory != null) {
					data.FetchBlob("inventory").MergeFrom(this.Blob.FetchBlob("inventory"), false);
				}
			}
			catch (Exception e) {
				Logger.LogException(e);
				Logger.WriteLine("Offending entity: " + this.Id.Id);
				Logger.WriteLine("Kind: " + this.Kind);
			}

			this.HasChangesToPersist = false;
		}

		/// <summary>
		/// Reads the same keys StorePersistentData writes. Physics and the item store are marked as
		/// needing storage so that the closing Store writes their full state into the blob. The
		/// flag stays false because the entity now matches what was loaded.
		/// </summary>
		public void RestoreFromPersistedData(Blob blob, EntityUniverseFacade facade)
		{
			this.Logic.RestoreFromPersistedData(blob.GetBlob("Logic"), facade);
			if (this.Inventory != null)
			{
				this.Inventory.RestoreFrom(blob.FetchBlob("inventory"));
			}
			this.HasChangesToPersist = false;
			this.Physics.NeedsStorage();
			if (this.Inventory != null)
			{
				this.Inventory.ItemStoreNeedsStorage();
			}
			this.Store();
		}

		/// <summary>
		/// Only flags the entity; disposing it is a separate step.
		/// </summary>
		public void SetRemoved()
		{
			if (this.IsDisposed)
			{
				throw new Exception();
			}
			this.Removed = true;
		}

		/// <summary>
		/// Aligns Step and the effects timestep with the universe before the logic binds.
		/// </summary>
		public void Bind(Universe universe)
		{
			this.Step = universe.Step;
			this.Effects.UpdateTimestep(this.Step);
			this.Logic.Bind();
		}

		public Vector3D EyesPosition()
		{
			return this.Physics.Position;
		}

		/// <summary>
		/// Position plus the logic's heading vector scaled by the collision radius X. For example,
		/// a heading vector of (1,0,0) with radius X of 0.5 puts the mouth 0.5 ahead of the
		/// position.
		/// </summary>
		public Vector3D MouthLocation()
		{
			return this.Physics.Position + this.Logic.Heading().ToVector() * this.Physics.CollisionShape.Radius.X;
		}

		public Vector3D ButtLocation()
		{
			// Uses the inverted heading, so the point lies the same distance behind the entity as
			// the mouth lies in front.
			return this.Physics.Position + this.ButtHeading().ToVector() * this.Physics.CollisionShape.Radius.X;
		}

		public Vector3D FeetLocation()
		{
			// Offsets the position down to the bottom of the collision shape.
			return this.Physics.Position + this.Physics.CollisionShape.BottomOffset();
		}

		public Heading ButtHeading()
		{
			return this.Logic.Heading().Invert();
		}
	}
}
