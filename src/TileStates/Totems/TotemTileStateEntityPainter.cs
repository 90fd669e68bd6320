/*
 * Client-side drawing for totem entities. Each render draws entity effects and plays the region
 * particles while the player facade is showing this totem's region or the totem was just placed.
 * BeforeRender initialises the particle renderer once, from the logic's scan centre and region,
 * the first time either condition holds. In map mode, totems whose configuration allows it are
 * also drawn as camera-facing icons. Disposal turns off the region display for the last rendered
 * entity id and returns both pooled renderers.
 */
using Plukit.Base;
using Dornenor.Behaviour;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates.Totems
{
	public sealed class TotemTileStateEntityPainter : EntityPainter
	{
		private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
		private TotemParticleRenderer _particleRenderer = Allocator.TotemParticleRenderer.Allocate();
		/// <summary>
		/// Set in Render; Dispose uses it, so it stays the null id if the painter never rendered.
		/// </summary>
		private EntityId _thisTotem = EntityId.NullEntityId;
		private bool _init;

		protected override void Dispose(bool disposing)
		{
			// Runs on both dispose paths, while the pooled renderers are released only when
			// disposing.
			ClientContext.PlayerFacade.TurnOffTotemRegion(_thisTotem);
			if (disposing)
			{
				if (_effectRenderer != null)
				{
					_effectRenderer.Dispose();
					Allocator.EffectRenderer.Release(ref _effectRenderer);
				}
				if (_particleRenderer != null)
				{
					_particleRenderer.Cleanup();
					Allocator.TotemParticleRenderer.Release(ref _particleRenderer);
				}
			}
		}

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
		{
			_effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
		{
			if(!_init)
			{
				TotemTileStateEntityLogic logic = entity.Logic as TotemTileStateEntityLogic;
				// Until the region is shown or the totem is freshly placed, setup is deferred and
				// retried on the next frame.
				if(!ClientContext.PlayerFacade.IsShowingTotemRegionFor(entity.Id) && !logic.JustPlaced) return;
				_particleRenderer.Init(logic.ScanCentre, logic.Region);
				_init = true;
			}
		}

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController,	Timestep renderTimestep, RenderMode renderMode)
		{
			_effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
			TotemTileStateEntityLogic logic = entity.Logic as TotemTileStateEntityLogic;
			_thisTotem = entity.Id;
			if (ClientContext.PlayerFacade.IsShowingTotemRegionFor(entity.Id) || logic.JustPlaced)
			{
				_particleRenderer.Render(renderTimestep);
			}
			
			// In normal render mode the map icon is skipped when the tile centre isn't visible to
			// the player within the base renderer radius; other modes always go on.
			if (renderMode == RenderMode.Normal && !PlayerCanSee(logic.GetTileCenter(), avatarController, renderTimestep, Constants.BaseRendererRadius)) return;
			if (ClientContext.PlayerFacade.RenderHeadsInMapMode && logic.TotemConfig.ShowOnMap)
			{
				// Ambient colour is forced to white and a negative z-bias applied for the icon;
				// both are restored after drawing.
				Vector3F ambientColor = graphics.GetShaderValueVector3F("xAmbientColor");
				graphics.SetShaderValue("xAmbientColor", Vector3F.One);
				graphics.SetShaderValue("xZBias", -10f);
				Drawable icon = logic.Configuration.Icon;
				Vector3D forward = avatarController.Camera.TrueCameraForward().ToVector3D();
				// When the camera looks almost straight up or down, the tiny X/Z signs are set
				// from the camera's up vector so the heading stays stable.
				if (System.Math.Abs(forward.X) < 0.0005 && System.Math.Abs(forward.Z) < 0.0005)
				{
					Vector3F up = avatarController.Camera.CameraUp();
					// flip directions to front/back depending on which way up the camera is
					if (forward.Y > 0d)
					{
						if (up.X > 0f && forward.X > 0d || up.X < 0f && forward.X < 0d) forward.X = -forward.X;
						if (up.Z > 0f && forward.Z > 0d || up.Z < 0f && forward.Z < 0d) forward.Z = -forward.Z;
					}
					else
					{
						if (up.X > 0f && forward.X < 0d || up.X < 0f && forward.X > 0d) forward.X = -forward.X;
						if (up.Z > 0f && forward.Z < 0d || up.Z < 0f && forward.Z > 0d) forward.Z = -forward.Z;
					}
				}
				forward.Y = -forward.Y;
				Heading lookingAt = Heading.FromVector(forward);
				Matrix4F rotationMatrix = lookingAt.ToMatrix();
				float scale = Constants.MapTotemRenderScale;
				TotemComponent tc = logic.Configuration.Components.Get<TotemComponent>();
				Vector3F position = (logic.Location.ToVector3D() - renderOrigin).ToVector3F();
				// Transform order is the component's rotation, then the camera-facing rotation,
				// then map scale, then translation relative to the render origin, and finally the
				// view matrix.
				Matrix4F modelMatrix = Matrix4F.Identity.Multiply(ref tc.RotationMatrix);
				modelMatrix = modelMatrix.Multiply(ref rotationMatrix);
				modelMatrix = modelMatrix.Scale(scale);
				modelMatrix = modelMatrix.Translate(position);
				Matrix4F iconMatrix = modelMatrix.Multiply(ref matrix);
				icon.Render(graphics, ref iconMatrix);
				graphics.SetShaderValue("xZBias", 0f);
				graphics.SetShaderValue("xAmbientColor", ambientColor);
			}
		}

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
		{
		}
	}
}
