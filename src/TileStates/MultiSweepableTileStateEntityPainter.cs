/*
 * Draws a tile-state entity as one of several prebuilt frames chosen by the logic's Health,
 * together with its effects. Each RenderUpdate advances the effects and then calls Setup, which
 * rebuilds one drawable per tile alt whenever the configuration, variant or subvoxel offset
 * reported by the logic differs from the cached values. Render draws the effects and, once Setup
 * has fully succeeded, the frame at index Health placed at the tile. For configurations flagged to
 * appear on the map, Render also draws an icon when the player facade asks for heads in map mode.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using System;

namespace Dornenor.TileStates
{
	internal class MultiSweepableTileStateEntityPainter : EntityPainter
	{
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.EffectRenderer != null)
				{
					// The effect renderer is disposed and then handed back to the allocator it was
					// taken from in the field initializer.
					this.EffectRenderer.Dispose();
					Allocator.EffectRenderer.Release(ref this.EffectRenderer);
				}
				if (this._soundEmitter != null)
				{
					if (this._soundEmitter.IsEmitting)
					{
						this._soundEmitter.StopAll();
					}
					this._soundEmitter.Dispose();
					this._soundEmitter = null;
				}
			}
		}

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
		{
			this.EffectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
			// Setup runs on every render update, so a change in the tile is picked up before the
			// next Render.
			this.Setup(entity);
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
		{
		}

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
		{
			this.EffectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
			// Until Setup has finished a complete build, only effects are drawn; this also covers
			// a build that threw part way through.
			if (!this.Configured)
			{
				return;
			}
			MultiSweepableTileStateEntityLogic multiSweepableTileStateEntityLogic = entity.MultiSweepableTileStateEntityLogic;
			// No frame is drawn for a missing or lingering logic.
			if (multiSweepableTileStateEntityLogic == null || multiSweepableTileStateEntityLogic.IsLingering())
			{
				return;
			}
			Vector3I location = multiSweepableTileStateEntityLogic.Location;
			if (renderMode == RenderMode.Normal)
			{
    			Vector3D bottCenter= multiSweepableTileStateEntityLogic.GetBottomCenter();
				// In normal mode, visibility is tested at the tile's bottom center within the base
				// renderer radius; other render modes skip the test.
				if (!this.PlayerCanSee(bottCenter, avatarController, renderTimestep, Constants.BaseRendererRadius))
				{
					return;
				}
			}
			// For example, location (10, 5, 3) with render origin (8, 5, 0) gives (2, 0, 3), which
			// is shifted to (2.5, -0.5, 3.5).
			Vector3F modelOffset = (location.ToVector3D() - renderOrigin).ToVector3F() + new Vector3F(0.5f, -0.5f, 0.5f);
			Matrix4F translation = Matrix4F.CreateTranslation(modelOffset);
			Matrix4F frameMatrix = translation.Multiply(ref matrix);
			// Health indexes the frame list, so it must lie between 0 and AltsCount - 1 for the
			// current configuration.
			this.Frames[multiSweepableTileStateEntityLogic.Health].Render(graphics, ref frameMatrix);
			if (multiSweepableTileStateEntityLogic.GetTileConfig().QuestTSEAppearsOnMap)
			{
				bool renderHeadsInMapMode = ClientContext.PlayerFacade.RenderHeadsInMapMode;
				if (renderHeadsInMapMode)
				{
					// The ambient color is saved, forced to one and z-bias set to -10 for the
					// icon; afterwards the ambient color is restored and z-bias is set back to 0.
					Vector3F shaderValueVector3F = graphics.GetShaderValueVector3F("xAmbientColor");
					graphics.SetShaderValue("xAmbientColor", Vector3F.One);
					graphics.SetShaderValue("xZBias", -10f);
					Drawable icon = multiSweepableTileStateEntityLogic.GetTileConfig().Icon;
					float mapPlayerRenderScale = Constants.MapQuestTileRenderScale;
					Vector3F position = (multiSweepableTileStateEntityLogic.Location.ToVector3D() - renderOrigin).ToVector3F();
					Matrix4F iconmatrix;
					// The icon matrix applies the tile's rotation about Y, then the map scale,
					// then the translation to the tile, and finally the incoming matrix.
					Matrix4F iconbasematrix = Matrix4F.Identity.Rotate(multiSweepableTileStateEntityLogic.GetRotationInRadians(), Vector3F.UnitY);
					iconbasematrix = iconbasematrix.Scale(mapPlayerRenderScale);
					iconbasematrix = iconbasematrix.Translate(position);
					iconmatrix = iconbasematrix.Multiply(ref matrix);
					icon.Render(graphics, ref iconmatrix);
					graphics.SetShaderValue("xZBias", 0f);
					graphics.SetShaderValue("xAmbientColor", shaderValueVector3F);
				}
			}
		}
		private void Setup(Entity entity)
		{
			MultiSweepableTileStateEntityLogic multiSweepableTileStateEntityLogic = entity.Logic as MultiSweepableTileStateEntityLogic;
			if (multiSweepableTileStateEntityLogic == null)
			{
				return;
			}
			TileConfiguration tileConfig = multiSweepableTileStateEntityLogic.GetTileConfig();
			// Any mismatch in configuration, variant or subvoxel offset clears Configured and
			// forces a full rebuild below.
			if (tileConfig != this._configuration)
			{
				this.Configured = false;
			}
			uint variant = multiSweepableTileStateEntityLogic.GetVariant();
			if (variant != this._variant)
			{
				this.Configured = false;
			}
			Vector3F tileSubvoxelOffset = multiSweepableTileStateEntityLogic.GetTileSubvoxelOffset();
			if (tileSubvoxelOffset != this._tileSubvoxelOffset)
			{
				this.Configured = false;
			}
			if (this.Configured)
			{
				return;
			}
			this._configuration = tileConfig;
			this._variant = variant;
			this._tileSubvoxelOffset = tileSubvoxelOffset;
			// Fewer than two alts throws before any frame is built, leaving Configured false.
			if (tileConfig.AltsCount < 2)
			{
				throw new Exception("Multi sweepable model " + tileConfig.Code + " needs at least 2 frames");
			}
			this._frameCount = tileConfig.AltsCount;
			// Each rebuild replaces the frame list with a new one sized to the alt count.
			this.Frames = new Lyst<Drawable>(this._frameCount);
			for (uint frameIndex = 0u; frameIndex < this._frameCount; frameIndex += 1u)
			{
                // Each frame keeps the tile's variant bits but swaps in alt frameIndex, so all frames
                // share rotation and other variant data.
                uint alt = tileConfig.UpdateVariantWithNewAlt(variant, frameIndex);
				Vector3I location = multiSweepableTileStateEntityLogic.GetLocation();
				Matrix4F m = Matrix4F.Identity;
				try
				{
					ColorCorrection colorCorrection;
					CompactVertexDrawable drawable = tileConfig.GetDrawable(0, alt, location, tileSubvoxelOffset, ref m, out colorCorrection);
					// Only the M41 to M43 entries returned by GetDrawable are divided by 16 before
					// the matrix is baked into the drawable.
					m.M41 /= 16f;
					m.M42 /= 16f;
					m.M43 /= 16f;
					Drawable item = drawable.Matrix(m);
					this.Frames.Add(item);
				}
				catch (Exception ex)
				{
					// The failure is rethrown with the alt index and tile code, keeping the
					// original as the inner exception. The cached values are already updated but
					// Configured stays false, so the next RenderUpdate rebuilds again.
					throw new Exception("Failed to update multi sweepable tile alt " + frameIndex + ": " + tileConfig.Code, ex);
				}
			}
			this.Configured = true;
		}
		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
		{
		}
		protected Effects.EffectRenderer EffectRenderer = Allocator.EffectRenderer.Allocate();
		protected Lyst<Drawable> Frames;
		/// <summary>
		/// True once Frames holds one drawable per alt for the cached configuration, variant and
		/// subvoxel offset.
		/// </summary>
		protected bool Configured;
		private Dornenor.Sound.SoundEmitter _soundEmitter;
		private int _frameCount;
		private uint _variant;
		private TileConfiguration _configuration;
		private Vector3F _tileSubvoxelOffset;
	}
}
