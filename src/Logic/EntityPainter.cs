/*
 * Defines the abstract client-side painter for an entity. Subclasses supply update hooks,
 * pre-render work, Render for a given RenderMode, and emote start. The two outline methods reuse
 * Render, passing Outline for the fill pass and Overlay for the mask pass. PlayerInRange and
 * PlayerCanSee are shared helpers that test the local avatar's distance and camera facing against
 * the entity's position.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Logic {
	public abstract class EntityPainter {
		public bool IsDisposed { get; private set; }

		protected abstract void Dispose(bool disposing);

		public abstract void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps);
		public abstract void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade);
		public abstract void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade);
		public abstract void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep);
		public abstract void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode);
		public abstract void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote);

		/// <summary>
		/// Dispose(true) runs before IsDisposed is set, so subclass cleanup still sees IsDisposed
		/// as false.
		/// </summary>
		public void Dispose() {
			this.Dispose(true);
			this.IsDisposed = true;
		}

		public virtual void RenderBillboards(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity) {
		}

		public void RenderOutlineFill(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
			this.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, RenderMode.Outline);
		}

		/// <summary>
		/// Compares squared distance so no square root is needed, and the test is strict. For
		/// example, an avatar at (3,4,0) against self at the origin gives 25, which is false for
		/// rangeSquared 25 and true for 26.
		/// </summary>
		public bool PlayerInRange(Vector3D selfPosition, AvatarController avatarController, Timestep renderTimestep, float rangeSquared) {
			var dx = avatarController.Physics.Position.X - selfPosition.X;
			var dy = avatarController.Physics.Position.Y - selfPosition.Y;
			var dz = avatarController.Physics.Position.Z - selfPosition.Z;
			return (dx * dx + dy * dy + dz * dz) < rangeSquared;
		}

		/// <summary>
		/// Shifts the entity point forward by radius along the camera's forward vector, with Y
		/// negated, then dots the direction from that point to the camera with the reversed forward
		/// vector. An entity d ahead yields 1 (true). One d behind with d greater than radius
		/// yields -1 (false). One behind by less than radius still passes.
		/// </summary>
		public bool PlayerCanSee(Vector3D selfPosition, AvatarController avatarController, Timestep renderTimestep, float radius) {
			var playerForwardVector = avatarController.Camera.VisualCameraForward().ToVector3D().Normalized();
			playerForwardVector.Y = -playerForwardVector.Y;
			var centerAnchorPos = (avatarController.Camera.EntityPosition() + avatarController.Camera.CameraOffset().ToVector3D()) - (selfPosition + (playerForwardVector * radius));
			var vecPlayerToNpc = (centerAnchorPos).Normalized();
			var facing = (vecPlayerToNpc.X * -playerForwardVector.X) + (vecPlayerToNpc.Y * -playerForwardVector.Y) + (vecPlayerToNpc.Z * -playerForwardVector.Z);
			return facing > -0.1f;
		}

		public void RenderOutlineMask(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
			this.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, RenderMode.Overlay);
		}

		public virtual void StopEmote(Entity entity) {
		}

		public virtual void SetInitialEmote(Entity entity, EmoteConfiguration emote) {
		}
	}
}
