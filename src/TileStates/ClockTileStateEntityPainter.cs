/*
 * Draws a clock on the client: frame 0 is the face, and optional hour and minute frames are
 * rotated about the hand centre by the logic's phases. RenderUpdate decides once per midday
 * whether to chime. BeforeRender then plays the chime and tick sounds from an emitter at the hand
 * centre, and Render draws the frames. _chime and _chimed carry the midday decision from
 * RenderUpdate to BeforeRender. Lingering clocks are neither drawn nor heard.
 */
namespace Dornenor.TileStates;

using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Plukit.Base;
using Dornenor.Rendering;
using Dornenor.Sound;

internal sealed class ClockTileStateEntityPainter : FrameAnimatedTileStateEntityPainter {
	/// <summary>
	/// _chimed is set once the chime has actually played, and cleared when HoursPhase leaves the
	/// midday window.
	/// </summary>
	private bool _chimed;
	private bool _chime;
	private SoundEmitter _soundEmitter = new(SoundEmitterVolumeGroup.Sounds);

	protected override void Dispose(bool disposing) {
		base.Dispose(disposing);
		if (disposing) {
			if (_soundEmitter != null) {
				_soundEmitter.Dispose();
				_soundEmitter = null;
			}
		}
	}

	public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
		base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);

		if (entity.TileStateEntityLogic is not ClockTileStateEntityLogic logic) return;
		if (logic.IsLingering()) return;
		// Midday means HoursPhase is within ±0.0005 of 0. _chime is true only inside that window
		// and before a chime has played, so a failed emit is retried on the next update.
		var midday = logic.HoursPhase >= -0.0005f && logic.HoursPhase < 0.0005f;
		_chime = !_chimed & midday;
		if (!midday) _chimed = false;
		// There is no chime while time is stopped, and _chimed is left unchanged.
		if (facade.IsTimeStopped()) _chime = false;
	}

	public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
		base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);

		if (entity.TileStateEntityLogic is not ClockTileStateEntityLogic logic || logic.IsLingering()) {
			return;
		}
		if (string.IsNullOrEmpty(logic.ClockComponent.MiddayChimeSound) && string.IsNullOrEmpty(logic.ClockComponent.TickSound)) {
			return;
		}
		// The emitter sits at the entity's position plus the hand centre.
		_soundEmitter.Render(entity.Physics.Position + logic.ClockComponent.HandCentre.ToVector3D(), renderOrigin, RenderMode.Normal);

		if (_chime) {
			if (!string.IsNullOrEmpty(logic.ClockComponent.MiddayChimeSound)) {
				var success = _soundEmitter.EmitExclusive(logic.ClockComponent.MiddayChimeSound);
				if (success) _chimed = true;
			}
		}
		if (!string.IsNullOrEmpty(logic.ClockComponent.TickSound)) {
			// The tick sound is requested on every BeforeRender call.
			_soundEmitter.EmitExclusive(logic.ClockComponent.TickSound);
		}
	}

	public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
		EffectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

		if (!Configured) return;

		var logic = entity.TileStateEntityLogic as ClockTileStateEntityLogic;

		if (logic == null || logic.IsLingering())
			return;

		// With no frames nothing is drawn; otherwise Frames[0] is drawn as the face.
		if (Frames.Count <= 0) return;
		var tilePos = logic.Location.ToVector3F();
		var centreOffset = logic.ClockComponent.HandCentre - new Vector3F(0.5f, -0.5f, 0.5f);
		// This is the tile position relative to the render origin, shifted by (0.5, -0.5, 0.5);
		// centreOffset above measures HandCentre from that same point.
		var subVoxelOffset = tilePos - renderOrigin.ToVector3F() + new Vector3F(0.5f, -0.5f, 0.5f);

		var first = Frames[0];

		var translation = first.B.Translate(subVoxelOffset);
		var tf = translation.Multiply(ref matrix);
		first.A.Render(graphics, ref tf);

		//the forward direction of the clock face
		Vector3F forward = Vector3F.Zero;

		//account for rotation here
		switch (logic.Rotation) {
			// Rotations 1, 2 and 3 turn the hand centre about Y by about π/2, π and 3π/2 radians,
			// making the face point left, back and right.
			case 0:
				forward = Vector3F.Forward;
				break;
			case 1:
				forward = Vector3F.Left;
				translation = Matrix4F.CreateRotationY(1.5708f);
				centreOffset = translation.Apply(centreOffset.ToVector4F(1)).ToVector3F();
				break;
			case 2:
				forward = -Vector3F.Forward;
				translation = Matrix4F.CreateRotationY(3.1416f);
				centreOffset = translation.Apply(centreOffset.ToVector4F(1)).ToVector3F();
				break;
			case 3:
				forward = Vector3F.Right;
				translation = Matrix4F.CreateRotationY(4.7124f);
				centreOffset = translation.Apply(centreOffset.ToVector4F(1)).ToVector3F();
				break;
		}

		// The tile's sub-voxel offset moves the pivot along with the tile.
		centreOffset += logic.GetTileSubvoxelOffset();

		if (logic.ClockComponent.HoursHand.HasValue) {
			var hourIdx = logic.ClockComponent.HoursHand.Value;
			// An alt index beyond the frame list skips that hand.
			if (Frames.Count > hourIdx) {
				var hoursDrawable = Frames[hourIdx];
				translation = hoursDrawable.B.Translate(-centreOffset);
				// The pivot is moved to the origin, rotated by phase times 2π about the face's
				// forward axis, then moved back; for example, HoursPhase 0.25 gives a quarter
				// turn.
				translation = translation.Rotate((float)(logic.HoursPhase * System.Math.PI * 2), forward);
				translation = translation.Translate(centreOffset + subVoxelOffset);
				var mat = translation.Multiply(ref matrix);

				hoursDrawable.A.Render(graphics, ref mat);
			}
		}

		if (logic.ClockComponent.MinutesHand.HasValue) {
			var minuteIdx = logic.ClockComponent.MinutesHand.Value;
			if (Frames.Count > minuteIdx) {
				var minutesDrawable = Frames[minuteIdx];
				translation = minutesDrawable.B.Translate(-centreOffset);
				translation = translation.Rotate((float)(logic.MinutesPhase * System.Math.PI * 2), forward);
				translation = translation.Translate(centreOffset + subVoxelOffset);
				var mat = translation.Multiply(ref matrix);

				minutesDrawable.A.Render(graphics, ref mat);
			}
		}
	}
}
