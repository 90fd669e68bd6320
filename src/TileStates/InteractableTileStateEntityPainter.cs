/*
 * Draws an interactable tile-state entity through its effects and nothing else. A pooled
 * EffectRenderer is updated with the entity's effects at its physics position on each render
 * update, and drawn in Render. The other client and emote hooks do nothing.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates {
	internal sealed class InteractableTileStateEntityPainter : EntityPainter {
		/// <summary>
		/// Taken from the shared pool when the painter is created, and handed back in Dispose.
		/// </summary>
		private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

		protected override void Dispose(bool disposing) {
			// Only the disposing path gives the renderer back to the pool. It is disposed before
			// release, and the null check skips both steps when no renderer is held.
			if (disposing) {
				if (this._effectRenderer != null) {
					this._effectRenderer.Dispose();
					Allocator.EffectRenderer.Release(ref this._effectRenderer);
				}
			}
		}

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
			_effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
		}

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
			_effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
		}

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
		}
	}
}
