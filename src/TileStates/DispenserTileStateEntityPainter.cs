/*
 * Client painter for dispenser tile states that only plays effects. It feeds the dispenser logic's
 * effect queue and effect location to a pooled EffectRenderer and renders the result, while the
 * other client hooks do nothing.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

public sealed class DispenserTileStateEntityPainter : EntityPainter {
	private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

	protected override void Dispose(bool disposing) {
		// The renderer is disposed and returned to its pool only on explicit disposal.
		if (!disposing) return;
		if (_effectRenderer != null) {
			_effectRenderer.Dispose();
			Allocator.EffectRenderer.Release(ref _effectRenderer);
		}
	}
	public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
		if (entity.Logic is not DispenserTileStateEntityLogic logic) return;
		// Logic that is not dispenser logic, or has no effect queue, skips the effect update.
		if (!logic.HasEffectQueue()) return;

		_effectRenderer.RenderUpdate(timestep, logic.EffectQueue, entity, this, facade, logic.EffectLocation());
	}

	public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {}

	public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {}

	public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {}

	public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
		// Render draws through the renderer whether or not an effect queue exists.
		_effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
	}

	public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) { }
}
