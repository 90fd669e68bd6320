/*
 * Defines the abstract base for an entity's behaviour. Subclasses supply update phases, store and
 * restore, construction and binding, interaction, heading, persistence and collision. The virtual
 * members give defaults that subclasses may override: the standard interact cursor colour and
 * verb, no client-side or locked heading, and creative-mode interactability that matches
 * Interactable. Dispose runs the overridable cleanup and then marks the object disposed.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Logic{
	public abstract class EntityLogic : IDisposable {

		public IEntityItemFacade ItemFacade { get; protected set; }
		public IEntityActionFacade ActionFacade { get; protected set; }
		public IEntityAnimationFacade AnimationFacade { get; protected set; }

		public bool IsLocallyControlled;

		public abstract void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade);
		public abstract void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade);
		public abstract void PostUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade);

		public abstract void Store();
		public abstract void Restore();

		public abstract void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade);
		public abstract void Bind();

		public abstract bool Interactable();
		public abstract void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt);
		public abstract bool CanChangeActiveItem();

		public abstract Heading Heading();

		public abstract bool IsPersistent();
		public abstract void StorePersistenceData(Blob data);
		public abstract void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade);
		public abstract bool IsCollidable();

		public bool IsDisposed { get; private set; }

		public virtual Vector3F InteractCursorColour() {
			return Constants.InteractCursorColour;
		}

		/// <summary>
		/// The default fills the out heading from Heading() but returns false, so callers always
		/// get a value even when no client-side heading applies.
		/// </summary>
		public virtual bool DetermineClientSideHeading(EntityUniverseFacade facade, out Heading heading) {
			heading = this.Heading();
			return false;
		}

		public virtual Heading? LockedHeading() {
			return null;
		}

		public virtual bool SuppressHeadMovement() {
			return false;
		}

		/// <summary>
		/// Dispose(true) runs before IsDisposed is set, so overrides still see IsDisposed as false
		/// during their own cleanup.
		/// </summary>
		public void Dispose() {
			this.Dispose(true);
			this.IsDisposed = true;
		}

		protected virtual void Dispose(bool disposing) {
		}

		public virtual string AltInteractVerb() {
			return Constants.ControlHintVerbInteract;
		}

		public virtual bool SuppressInteractVerb(Entity interacter) {
			return false;
		}

		/// <summary>
		/// By default no main verb is resolved: verb is null and the result is false.
		/// </summary>
		public virtual bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb) {
			verb = null;
			return false;
		}

		public virtual bool CreativeModeInteractable() {
			return this.Interactable();
		}
	}
}
