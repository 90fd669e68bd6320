/*
 * Client-side renderer for a frame-animated tile. Each RenderUpdate calls Setup, which rebuilds
 * the per-frame drawables whenever the logic's configuration, variant or sub-voxel offset changes.
 * Render then picks the current frame from the elapsed timesteps and draws it at the tile. Frame
 * timing, sounds and particles come from the tile's FrameAnimatedTileComponent and play only in
 * normal render mode near the player. The frame list and effect renderer come from pooled
 * allocators that Dispose returns.
 */
using System;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;

namespace Dornenor.TileStates
{
  internal class FrameAnimatedTileStateEntityPainter : EntityPainter
  {
    /// <summary>
    /// Holds one drawable and local matrix per tile alt, indexed by frame number; Setup rebuilds
    /// it.
    /// </summary>
    protected Lyst<Pair<Drawable, Matrix4F>> Frames = Allocator.DrawableMatrixLyst.Allocate();
    protected bool Configured;
    private SoundEmitter _soundEmitter;
    private int _frameNumber;
    private int _frameCount;
    private Timestep _lastStep;
    private long _frameTime;
    private uint _variant;
    private string _particles;
    private string _sounds;
    private ParticleSource _particleSource;
    private TileConfiguration _configuration;
    private Vector3F _tileSubvoxelOffset;
    private Vector3D _tileCentre;
    /// <summary>
    /// Once set, Setup gives up for good, so a broken tile fails once instead of on every update.
    /// </summary>
    private bool _badSetup;
    private FrameAnimatedTileComponent _component;
    protected EffectRenderer EffectRenderer = Allocator.EffectRenderer.Allocate();

    /// <summary>
    /// Runs managed cleanup only: pooled objects go back to their allocators, and any playing sound
    /// is stopped before the emitter is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposing)
        return;
      if (this.EffectRenderer != null)
      {
        this.EffectRenderer.Dispose();
        Allocator.EffectRenderer.Release(ref this.EffectRenderer);
      }
      if (this.Frames != null)
      {
        this.Frames.Clear();
        Allocator.DrawableMatrixLyst.Release(ref this.Frames);
      }
      if (this._soundEmitter == null)
        return;
      if (this._soundEmitter.IsEmitting)
        this._soundEmitter.StopAll();
      this._soundEmitter.Dispose();
      this._soundEmitter = null;
    }

    public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
    {
      // Effects update every time; Setup runs after them so configuration changes are picked up
      // before the next Render.
      this.EffectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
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
      // Entity effects are drawn even while the tile frames are not yet configured.
      this.EffectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
      if (!this.Configured)
        return;
      FrameAnimatedTileStateEntityLogic animatedTileStateEntityLogic = entity.FrameAnimatedTileStateEntityLogic;
      if (animatedTileStateEntityLogic == null || animatedTileStateEntityLogic.IsLingering())
        return;
      Vector3I location = animatedTileStateEntityLogic.Location;
      if (renderMode == RenderMode.Normal)
      {
        if (!string.IsNullOrEmpty(this._sounds))
        {
          if (this._soundEmitter != null)
            this._soundEmitter.Render(this._tileCentre, renderOrigin, renderMode);
          // The emitter is created lazily, the first time the player comes within range, and is
          // positioned before its first emit; after that it is only moved on each render.
          if (this._soundEmitter == null || !this._soundEmitter.IsEmitting)
          {
            if (this.PlayerInRange(location.ToTileCenterVector3D(), avatarController, renderTimestep, Constants.FrameAnimatedSoundDistanceSquared))
            {
              if (this._soundEmitter == null)
              {
                this._soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
                this._soundEmitter.Render(this._tileCentre, renderOrigin, renderMode);
              }
              this._soundEmitter.EmitExclusive(this._sounds);
            }
          }
        }
        if (!string.IsNullOrEmpty(this._particles) && this.PlayerInRange(location.ToTileCenterVector3D(), avatarController, renderTimestep, Constants.FrameAnimatedParticleDistanceSquared))
        {
          // Particles follow the entity position and the tile's rotation for its variant, applied
          // on top of the incoming matrix.
          this._particleSource.Offset = entity.Physics.Position;
          Matrix4F local = Matrix4F.CreateRotationY(animatedTileStateEntityLogic.GetTileConfig().GetRotationInRadians(animatedTileStateEntityLogic.GetVariant()));
          this._particleSource.Matrix = matrix.Multiply(ref local);
          this._particleSource.Render(renderTimestep, renderMode);
        }
      }
      // Only normal rendering is culled by visibility; other render modes always draw the frame.
      if (renderMode == RenderMode.Normal && !this.PlayerCanSee(animatedTileStateEntityLogic.GetBottomCenter(), avatarController, renderTimestep, Constants.BaseRendererRadius))
        return;
      // Places the model relative to the render origin, e.g. location (10, 5, 3) with origin (8,
      // 5, 3) gives (2.5, -0.5, 0.5).
      Vector3F modelOffset = (location.ToVector3D() - renderOrigin).ToVector3F() + new Vector3F(0.5f, -0.5f, 0.5f);
      long elapsed = renderTimestep - this._lastStep;
      int steps = 0;
      long stepTime = 0;
      if (this._component.FrameTimes == null)
      {
        // Without per-frame times every frame lasts _frameTime; with them, the current frame's
        // entry is used as the step length.
        steps = (int) (elapsed / this._frameTime);
        stepTime = this._frameTime;
      }
      else
      {
        steps = (int) (elapsed / this._component.FrameTimes[this._frameNumber]);
        stepTime = this._component.FrameTimes[this._frameNumber];
      }
      // A jump of more than 100 steps either way resyncs the clock to now and advances one frame
      // instead of spinning through many.
      if (steps < -100 || steps > 100)
      {
        this._lastStep = renderTimestep;
        steps = 1;
      }
      if (steps != 0)
      {
        if (!this._component.LockedFrame)
          this._frameNumber = (this._frameNumber + steps).Wrap(0, this._frameCount);
        // Only whole steps are consumed: with 250 timesteps elapsed and a 100-timestep frame,
        // steps is 2 and _lastStep moves by 200, leaving 50 for the next render. LockedFrame keeps
        // the clock moving but holds the frame.
        this._lastStep += steps * stepTime;
      }
      Pair<Drawable, Matrix4F> pair = this.Frames[this._frameNumber];
      Matrix4F frameMatrix = pair.B.Translate(modelOffset).Multiply(ref matrix);
      pair.A.Render(graphics, ref frameMatrix);
    }

    /// <summary>
    /// Setup accepts any IFrameAnimatedLogic, but only this logic type gets its component, sounds
    /// and particles loaded.
    /// </summary>
    private static bool IsFrameAnimatedTseLogic(Entity entity)
    {
      return entity.FrameAnimatedTileStateEntityLogic != null;
    }

    /// <summary>
    /// Returns whether the frames are ready; it returns at once when configuration, variant and
    /// offset match the cached values.
    /// </summary>
    private bool Setup(Entity entity)
    {
      if (this._badSetup)
        return false;
      IFrameAnimatedLogic logic = entity.Logic as IFrameAnimatedLogic;
      if (logic == null)
        return false;
      TileConfiguration tileConfig = logic.GetTileConfig();
      if (tileConfig != this._configuration)
        this.Configured = false;
      uint variant = logic.GetVariant();
      if (variant != this._variant)
        this.Configured = false;
      Vector3F tileSubvoxelOffset = logic.GetTileSubvoxelOffset();
      if (tileSubvoxelOffset != this._tileSubvoxelOffset)
        this.Configured = false;
      if (this.Configured)
        return true;
      this._tileCentre = tileConfig.TileCenter(logic.GetLocation(), logic.GetVariant());
      this._configuration = tileConfig;
      this._variant = variant;
      this._tileSubvoxelOffset = tileSubvoxelOffset;
      if (!tileConfig.UseCustomRendering)
      {
        this._badSetup = true;
        if (Debugger.IsAttached)
          throw new Exception("FrameAnimatedRenderer for a non UseCustomRendering tile? " + tileConfig.Code);
        return false;
      }
      // Animation needs at least two alts, since each alt is one frame.
      if (tileConfig.AltsCount < 2)
      {
        this._badSetup = true;
        throw new Exception("Frame animated model " + tileConfig.Code + " needs at least 2 frames");
      }
      this._frameCount = tileConfig.AltsCount;
      // Each painter starts on a random frame, so identical tiles do not animate in step.
      this._frameNumber = GameContext.RandomSource.Next(this._frameCount);
      if (FrameAnimatedTileStateEntityPainter.IsFrameAnimatedTseLogic(entity))
      {
        this._component = tileConfig.Components.Get<FrameAnimatedTileComponent>();
        if (this._component.FrameTimes != null)
          this._frameTime = this._component.FrameTimes[0] * Constants.TimestepsPerSecond;
        else
          this._frameTime = (long) (this._component.FrameTime * Constants.TimestepsPerSecond);
        this._particles = this._component.Particles;
        this._sounds = this._component.Sounds;
        if (!string.IsNullOrEmpty(this._particles))
          this._particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(this._particles).ParticleData)
          {
            EmitDuration = 0.0f
          };
      }
      this.Frames.Clear();
      for (uint alt = 0; (long) alt < (long) this._frameCount; ++alt)
      {
        Matrix4F identity = Matrix4F.Identity;
        try
        {
          ColorCorrection colorCorrection;
          CompactVertexDrawable drawable = tileConfig.GetDrawable(0, tileConfig.UpdateVariantWithNewAlt(variant, alt), logic.GetLocation(), tileSubvoxelOffset, ref identity, out colorCorrection);
          // Only the translation row is divided by 16; rotation and scale from GetDrawable are
          // kept.
          identity.M41 /= 16f;
          identity.M42 /= 16f;
          identity.M43 /= 16f;
          this.Frames.Add(new Pair<Drawable, Matrix4F>(drawable, identity));
        }
        catch (Exception ex)
        {
          // Any drawable failure marks the setup bad before rethrowing, so it is not retried.
          this._badSetup = true;
          throw new Exception("Failed to update animated tile alt " + alt + ": " + tileConfig.Code, ex);
        }
      }
      // The animation clock starts at the entity's step, and Configured lets Render proceed.
      this._lastStep = entity.Step;
      this.Configured = true;
      return true;
    }

    public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
    {
    }
  }
}
