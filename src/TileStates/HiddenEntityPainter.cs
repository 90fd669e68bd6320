/*
 * An entity painter whose overrides all have empty bodies, so an entity using it gets no client
 * updates, no drawing and no emote playback.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates{
	public sealed class HiddenEntityPainter : EntityPainter {
		/// <summary>
		/// Nothing to release, since the painter holds no fields.
		/// </summary>
		protected override void Dispose(bool disposing){ }

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps){ }

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade){ }

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade){ }

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep){ }

		/// <summary>
		/// Render draws nothing in every render mode, which keeps the entity invisible on screen.
		/// </summary>
		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode){ }

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote){ }
	}
}
