/*
 * Renders the effects attached to a mail entity through one pooled EffectRenderer: RenderUpdate
 * advances them at the entity's physics position, and Render draws them. The other client hooks do
 * nothing.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates.Mail {
	/// <summary>
	/// Draws only the effects triggered on the mail-sender entity; the post itself is drawn as a
	/// normal tile.
	/// </summary>
	internal sealed class MailSenderTileStateEntityPainter : EntityPainter {
		/// <summary>
		/// Taken from the allocator's pool when the painter is built and handed back in Dispose.
		/// </summary>
		private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

		protected override void Dispose(bool disposing) {
			// Only an explicit dispose returns the renderer: it is disposed first and then
			// released to the pool it came from.
			if (disposing) {
				if (_effectRenderer != null) {
					_effectRenderer.Dispose();
					Allocator.EffectRenderer.Release(ref _effectRenderer);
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
			// Draws with the same renderer that RenderUpdate advanced, using the caller's matrix
			// and render origin.
			_effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
		}

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
		}
	}
}
