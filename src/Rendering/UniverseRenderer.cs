/*
 * Renders one client frame of the world and advances the per-step visual systems. Draw updates the
 * camera, feeds shader constants and sound listeners, and fills three static frustums (normal,
 * shadow, inside) before any geometry pass reads them. It then draws the shadow map and the
 * weather "inside" map into named render targets, either redrawing them or reusing the last ones
 * shifted by how far the render origin moved. After that it renders the main color pass, runs
 * bloom or plain post-processing into the pushed outer target, and draws the overlays. Update runs
 * per simulation step for particles, name tags, overlays and positional audio.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Lansatia.Jumpspace.Shells;
using Simplex;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Lod;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Sky;
using Dornenor.Trace;

namespace Dornenor.Rendering
{
    public sealed class UniverseRenderer
    {
        /// <summary>
        /// Static so the static pass helpers can read them. Draw replaces each Matrix every frame
        /// before BeforeDrawGeometry and the map passes run.
        /// </summary>
        private static BoundingFrustum NormalFrustumCache = new BoundingFrustum(Matrix.Identity);
        private static BoundingFrustum ShadowFrustumCache = new BoundingFrustum(Matrix.Identity);
        private static BoundingFrustum InsideFrustumCache = new BoundingFrustum(Matrix.Identity);

        private readonly CameraController _cameraController = new CameraController();
        private int _frameCounter = 0;
        /// <summary>
        /// While true, each frame's finished scene is covered with a flat dark color before the
        /// overlay is drawn.
        /// </summary>
        private bool _initialOverlayReadySuppression = true;
        /// <summary>
        /// Revision counters passed by ref to the graphics context's refresh and flush checks;
        /// either check reporting a change forces both maps to redraw.
        /// </summary>
        private int _shadowContextRevision;
        private int _shadowTextureFlushRevision;
        /// <summary>
        /// Matrix and render origin from the last real shadow map draw, kept so that skipped frames
        /// can reuse that map.
        /// </summary>
        private Matrix4F _shadowMatrix;
        private Vector3D _shadowOrigin;
        /// <summary>
        /// Same pair as for the shadow map, for the last real inside-map draw.
        /// </summary>
        private Matrix4F _insideMatrix;
        private Vector3D _insideOrigin;

        private float _emissiveFactor;
        private int _initialOverlayReadySuppressionSmear;

        /// <summary>
        /// Last frame's feature settings. Switching a feature on forces its map to redraw, because
        /// its buffer would be stale.
        /// </summary>
        private bool _lastWeatherParticles = false;
        private bool _lastShadowMapping = false;

        /// <summary>
        /// World-space view matrix, rebuilt each frame in Draw together with WorldMatrix and
        /// ProjectionMatrix.
        /// </summary>
        public Matrix DebugViewMatrix;

        public Matrix WorldMatrix;
        public Matrix ProjectionMatrix;

        /// <summary>
        /// The camera is always updated first. When there is no universe or no camera, only a light
        /// blue clear and the web overlay are drawn.
        /// </summary>
        public void Draw(
            DeviceContext graphics,
            ref Matrix4F matrix,
            Universe universe,
            bool rubberBanding,
            Heading cameraheading,
            AvatarController avatarController,
            Timestep renderTimestep,
            LodClient lodClient)
        {
            this._cameraController.Update(
                    ref matrix,
                    renderTimestep,
                    universe,
                    rubberBanding,
                    cameraheading,
                    avatarController);

            if (universe != null && !this._cameraController.NoCamera)
            {

                ClientContext.WebOverlayRenderer.UpdateTexture(graphics);
                ClientContext.NameTagRenderer.UpdateTexture(graphics);

                // Adds a slow noise flicker to emissive surfaces. A noise value of 0 gives (1.5 +
                // 0) * 1.3 = 1.95, and a value of 1 gives 1.75 * 1.3 = 2.275.
                this._emissiveFactor = (1.5f + (float)Noise.Generate(renderTimestep.Step / 1000000.0) * 0.25f)*1.3f;

                graphics.SetShaderValue("xEmissiveFactor", this._emissiveFactor);

                using (TraceScope trace = new TraceScope(TraceKeys.UniverseRenderer_Draw))
                {
                    graphics.SetTexture(graphics.GetTexture("missing"));

                    // The non-short-circuit | makes both checks run every frame, so both revision
                    // counters stay current.
                    var shadowFlush = graphics.CheckContextRefresh(ref this._shadowContextRevision) | graphics.CheckTextureFlush(ref this._shadowTextureFlushRevision);

                    // The counter is read before it is incremented. With an interval of 4, the
                    // inside map redraws on frames 0, 4, 8 and so on, plus on any flush and on the
                    // frame particles are switched on.
                    bool redrawInside = Constants.WeatherParticles && (this._frameCounter % Constants.ParticleMaskTickInterval == 0 | shadowFlush | !this._lastWeatherParticles);
                    this._lastWeatherParticles = Constants.WeatherParticles;

                    // Because | binds tighter than ||, the last term is the flush or just-enabled
                    // case. With SkipShadowOnParticleMaskTick set, the shadow map is not redrawn
                    // on frames that redraw the inside map, unless it is flushed or just enabled.
                    bool redrawShadow = Constants.ShadowMapping && (!redrawInside || !Constants.SkipShadowOnParticleMaskTick || shadowFlush | !this._lastShadowMapping);
                    this._lastShadowMapping = Constants.ShadowMapping;

                    this._frameCounter++;


                    Matrix4F viewMatrix = this._cameraController.ViewMatrix;
                    Vector3D renderOrigin = this._cameraController.RenderOrigin;

                    Vector3F cameraPosition = this._cameraController.CameraOffset;
                    Vector3F cameraForward = this._cameraController.CameraForward;
                    Vector3F cameraUp = this._cameraController.CameraUp;
                    Vector3F cameraZoom = this._cameraController.CameraAdditionalOffset;

                    graphics.FieldOfView = this._cameraController.FieldOfView;

                    // Listener uses the camera offset as its position; ListenerWithoutOrigin keeps
                    // the same orientation at the zero vector.
                    ClientContext.SoundManager.Listener[0].Position =
                        cameraPosition.ToVector3();

                    ClientContext.SoundManager.Listener[0].Forward =
                        cameraForward.ToVector3();

                    ClientContext.SoundManager.Listener[0].Up =
                        cameraUp.ToVector3();

                    ClientContext.SoundManager.ListenerWithoutOrigin[0].Position = Vector3.Zero;

                    ClientContext.SoundManager.ListenerWithoutOrigin[0].Forward =
                        cameraForward.ToVector3();

                    ClientContext.SoundManager.ListenerWithoutOrigin[0].Up =
                        cameraUp.ToVector3();

                    graphics.SetViewMatrix(ref viewMatrix);

                    // Puts a translation by the negated render origin before the view matrix, so
                    // it can take positions that have not been shifted by the render origin.
                    this.DebugViewMatrix = Matrix.Multiply(
                            Matrix.CreateTranslation(-(renderOrigin.ToVector3F()).ToVector3()),
                            viewMatrix.ToMatrix());

                    this.ProjectionMatrix = graphics.GetProjectionMatrix().ToMatrix();
                    this.WorldMatrix = Matrix.Identity;

                    // The cycle is advanced before SetupWorldShader, which derives this frame's
                    // sky shadow and inside matrices and the light direction from it.
                    DayNightCycle dayNightCycle = universe.DayNightCycle();
                    dayNightCycle.Update(renderTimestep);

                    Matrix4F skyShadowMatrix, skyInsideMatrix;
                    Vector3F diffuseLightDirection;

                    ClientContext.SkyBoxRenderer.SetupWorldShader(graphics, dayNightCycle, cameraPosition, cameraForward, viewMatrix,
                        out skyShadowMatrix, out skyInsideMatrix, out diffuseLightDirection);

                    Vector3D tripodPosition = ClientContext.PlayerFacade.TripodPosition();

                    Matrix4F normalViewMatrix = graphics.GetViewMatrix();
                    Matrix4F normalProjectionMatrix = graphics.GetProjectionMatrix();
                    // The culling frustum is built from view times projection, the row-vector
                    // order used by these matrices.
                    Matrix4F normalViewProjectionMatrix = Matrix4F.Multiply(normalViewMatrix, normalProjectionMatrix);

                    NormalFrustumCache.Matrix = normalViewProjectionMatrix.ToMatrix();

                    if (Constants.ShadowMapping)
                    {
                        // The map frustum is the current shadow matrix tightened by MapFrustum
                        // around the camera's far corners. It is used only for culling; the matrix
                        // used for drawing is set further down.
                        Matrix4F shadowMapMatrix = graphics.GetShadowMatrix();
                        Matrix4F shadowViewMatrix = graphics.GetViewMatrix();
                        Matrix4F shadowProjectionMatrix = graphics.GetProjectionMatrix();
                        Matrix4F shadowViewProjectionMatrix = Matrix4F.Multiply(shadowViewMatrix, shadowProjectionMatrix);

                        Matrix4F boundedFrustum;

                        MapFrustum(ref shadowMapMatrix, ref shadowViewProjectionMatrix, out boundedFrustum);

                        ShadowFrustumCache.Matrix = boundedFrustum.ToMatrix();
                    }

                    if (Constants.WeatherParticles)
                    {
                        Matrix4F insideMapMatrix = graphics.GetInsideMatrix();
                        Matrix4F insideViewMatrix = graphics.GetViewMatrix();
                        Matrix4F insideProjectionMatrix = graphics.GetProjectionMatrix();
                        Matrix4F insideViewProjectionMatrix = Matrix4F.Multiply(insideViewMatrix, insideProjectionMatrix);

                        Matrix4F boundedFrustum;

                        MapFrustum(ref insideMapMatrix, ref insideViewProjectionMatrix, out boundedFrustum);

                        InsideFrustumCache.Matrix = boundedFrustum.ToMatrix();
                    }

                    // Must follow the frustum setup, because the chunk renderer is given all three
                    // cached frustums.
                    BeforeDrawGeometry(graphics, universe, renderTimestep, lodClient, renderOrigin, avatarController, tripodPosition);

                    // Saves the outer render target. It is popped just before the final post pass,
                    // which therefore writes back into it.
                    graphics.PushRenderTargetBuffer();
                    graphics.UnbindTextures();

                    if (Constants.ShadowMapping)
                    {


                        if (redrawShadow)
                        {
                            this._shadowMatrix = skyShadowMatrix;
                            this._shadowOrigin = renderOrigin;

                            graphics.SetShadowMatrix(ref this._shadowMatrix);
                            graphics.SetShaderValue("xDiffuseLightDirection", diffuseLightDirection);

                            graphics.BindRenderTargetBuffer("shadow");
                            graphics.StartShadowMap();
                            DrawGeometryShadowMap(graphics, universe, renderTimestep, lodClient, renderOrigin, avatarController);
                            graphics.StopShadowMap();
                            graphics.UnbindRenderTargetBuffer();
                        }
                        else
                        {
                            // Reuses the old map by putting the origin shift before the stored
                            // matrix. If the origin moved by (8, 0, 0) since the map was drawn,
                            // positions relative to the new origin are shifted by (8, 0, 0) first,
                            // which lines them up with the old map.
                            Matrix4F shadowMatrix = Matrix4F.Multiply(Matrix4F.Identity.Translate((renderOrigin - this._shadowOrigin).ToVector3F().ToVector4F()), this._shadowMatrix);
                            graphics.SetShadowMatrix(ref shadowMatrix);
                        }

                        // The shadow buffer is attached to xShadowBuffer whether the map was
                        // redrawn or reused.
                        graphics.AttachRenderTargetBuffer("shadow", "xShadowBuffer");
                    }
                    else
                    {
                        // With shadow mapping off, the sky's shadow matrix and light direction are
                        // still handed to the shaders, and the stored origin is kept current.
                        this._shadowMatrix = skyShadowMatrix;
                        this._shadowOrigin = renderOrigin;

                        graphics.SetShadowMatrix(ref this._shadowMatrix);
                        graphics.SetShaderValue("xDiffuseLightDirection", diffuseLightDirection);
                    }

                    if (Constants.WeatherParticles)
                    {
                        if (redrawInside)
                        {
                            this._insideMatrix = skyInsideMatrix;
                            this._insideOrigin = renderOrigin;


                            graphics.SetInsideMatrix(ref this._insideMatrix);

                            graphics.BindRenderTargetBuffer("inside");
                            graphics.StartInsideMap();
                            DrawGeometryInsideMap(graphics, universe, renderTimestep, lodClient, renderOrigin, avatarController);
                            graphics.StopInsideMap();
                            graphics.UnbindRenderTargetBuffer();
                        }
                        else
                        {
                            Matrix4F insideMatrix = Matrix4F.Multiply(Matrix4F.Identity.Translate((renderOrigin - this._insideOrigin).ToVector3F().ToVector4F()), this._insideMatrix);
                            graphics.SetInsideMatrix(ref insideMatrix);
                        }

                        graphics.AttachRenderTargetBuffer("inside", "xInsideBuffer");
                    }
                    else
                    {
                        // With particles off, no inside map is drawn and the sky's inside matrix
                        // is set directly.
                        graphics.SetInsideMatrix(ref skyInsideMatrix);
                    }

                    // Only depth is cleared before the main pass into the color target.
                    graphics.BindRenderTargetBuffer("color");
                    graphics.ClearDepth();

                    // Adding the zoom offset gives the actual eye position, which is passed on to
                    // the name tags.
                    this.DrawGeometry(graphics, universe, renderTimestep, lodClient, renderOrigin, cameraPosition + cameraZoom, dayNightCycle, avatarController);

                    graphics.UnbindRenderTargetBuffer();


                    using (TraceScope traceTwo = new TraceScope(TraceKeys.UniverseRenderer_Post))
                    {
                        graphics.PushRenderState();
                        // Full-screen passes draw with culling off; the render state pushed just
                        // before is restored once post-processing ends.
                        graphics.SetRasterizerState(CullMode.None);

                        if (Constants.Bloom)
                        {
                            // The bright pass reads the color buffer into bloomBrightness.
                            graphics.AttachRenderTargetBuffer("color", "xColorBuffer");

                            graphics.BindRenderTargetBuffer("bloomBrightness");
                            graphics.PostProcessPass(graphics.GetShader("BloomBrightPassShader"));
                            // '2' is a magic number here. It's how many times we will bloom before colorgrading.
                            graphics.UnbindRenderTargetBuffer();

                            // Each iteration does two rounds of X blur, Y blur and a sum,
                            // alternating the sum target between bloomSum and bloomBrightness. No
                            // pass reads the target it writes, and each iteration leaves its
                            // result in bloomBrightness for the next one.
                            for (int i = 0; i < 2; i++)
                            {
                                graphics.AttachRenderTargetBuffer("bloomBrightness", "xBrightnessBuffer");

                                graphics.BindRenderTargetBuffer("bloomX");
                                graphics.PostProcessPass(graphics.GetShader("BloomXShader"));
                                graphics.UnbindRenderTargetBuffer();

                                graphics.AttachRenderTargetBuffer("bloomX", "xBloomXBuffer");

                                graphics.BindRenderTargetBuffer("bloomY");
                                graphics.PostProcessPass(graphics.GetShader("BloomYShader"));
                                graphics.UnbindRenderTargetBuffer();

                                graphics.AttachRenderTargetBuffer("bloomY", "xBloomYBuffer");
                                graphics.AttachRenderTargetBuffer("bloomBrightness", "xBrightnessBuffer");

                                graphics.BindRenderTargetBuffer("bloomSum");
                                graphics.PostProcessPass(graphics.GetShader("BloomSumShader"));
                                graphics.UnbindRenderTargetBuffer();

                                // bloomSum is bound to the brightness slot, so the same blur and
                                // sum shaders work on the second round.
                                graphics.AttachRenderTargetBuffer("bloomSum", "xBrightnessBuffer");

                                graphics.BindRenderTargetBuffer("bloomX");
                                graphics.PostProcessPass(graphics.GetShader("BloomXShader"));
                                graphics.UnbindRenderTargetBuffer();

                                graphics.AttachRenderTargetBuffer("bloomX", "xBloomXBuffer");

                                graphics.BindRenderTargetBuffer("bloomY");
                                graphics.PostProcessPass(graphics.GetShader("BloomYShader"));
                                graphics.UnbindRenderTargetBuffer();

                                graphics.AttachRenderTargetBuffer("bloomY", "xBloomYBuffer");
                                graphics.AttachRenderTargetBuffer("bloomSum", "xBrightnessBuffer");

                                graphics.BindRenderTargetBuffer("bloomBrightness");
                                graphics.PostProcessPass(graphics.GetShader("BloomSumShader"));
                                graphics.UnbindRenderTargetBuffer();
                            }

                            // Back on the outer target, the final pass combines the bloomed
                            // brightness with the color buffer. It picks the CC shader variant
                            // when color correction is active.
                            graphics.PopRenderTargetBuffer();

                            graphics.AttachRenderTargetBuffer("bloomBrightness", "xBrightnessBuffer");
                            graphics.AttachRenderTargetBuffer("color", "xColorBuffer");
                            graphics.PostProcessPass(graphics.GetShader(Constants.ColorCorrectionActive ? "PostBloomShaderCC" : "PostBloomShader"));
                        }
                        else
                        {
                            // Without bloom, the color buffer goes straight through the post
                            // shader into the outer target.
                            graphics.PopRenderTargetBuffer();

                            graphics.AttachRenderTargetBuffer("color", "xColorBuffer");
                            graphics.PostProcessPass(graphics.GetShader(Constants.ColorCorrectionActive ? "PostShaderCC" : "PostShader"));
                        }

                        graphics.PopRenderState();
                    }

                    if (this._initialOverlayReadySuppression)
                    {
                        // A frame counts once the loading screen is inactive, or once it is
                        // visible with non-blank web textures. The counter is never reset, and
                        // because the post-increment compares the old value, suppression ends on
                        // the twelfth counted frame. The dark clear still happens on that frame.
                        if ((!ClientContext.OverlayController.LoadingScreen.IsActive()) ||
                            (ClientContext.OverlayController.LoadingScreen.IsVisible() && ClientContext.WebOverlayRenderer.TexturesNotBlank()))
                            if (this._initialOverlayReadySuppressionSmear++ > 10)
                                this._initialOverlayReadySuppression = false;

                        graphics.ClearScreen(Microsoft.Xna.Framework.Color.FromNonPremultiplied(43, 44, 50, 255));
                    }
                    // Drawn after the possible clear, so overlays stay visible during suppression.
                    DrawOverlay(graphics, ref matrix, renderOrigin, universe, renderTimestep, avatarController);
                }
                return;
            }

            graphics.ClearScreen(Color.LightBlue);
            ClientContext.WebOverlayRenderer.UpdateTexture(graphics);
            ClientContext.WebOverlayRenderer.Draw(graphics);
        }

        /// <summary>
        /// Draw order is chunks, LOD, entities, sun, sky, selection cursor, particles and then name
        /// tags, each with its own shader.
        /// </summary>
        private void DrawGeometry(
            DeviceContext graphics,
            Universe universe,
            Timestep renderTimestep,
            LodClient lodClient,
            Vector3D renderOrigin,
            Vector3F cameraOffset,
            DayNightCycle dayNightCycle,
            AvatarController avatarController)
        {
            using (TraceScope traceTwo = new TraceScope(TraceKeys.UniverseRenderer_DrawGeometry))
            {
                var identity = Matrix4F.Identity;

                graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshAABBShadowMapping" : "FatQuadMeshAABB"));
                var bias = Constants.WorldShadowBias;
                // The configured bias is divided by the shadow map precision ratio and scaled by
                // 0.0625; a bias of 2 with a ratio of 2 gives 0.0625.
                bias /= graphics.GetShadowMapPrecisionRatio();
                bias *= 0.0625f;
                graphics.SetShaderValue("xShadowBias", bias);

                ClientContext.ChunkRenderer.Render(universe, renderOrigin, NormalFrustumCache, graphics, ref identity, RenderMode.Normal, renderTimestep);

                if (Constants.LodEnabled)
                {
                    // The LOD shader choice follows the Bloom setting, so the distance fog variant
                    // is only used with bloom on.
                    if (Constants.Bloom)
                        graphics.SetShader(graphics.GetShader("QuadMeshLod"));
                    else
                        graphics.SetShader(graphics.GetShader("QuadMeshLodNoDistanceFog"));
                    lodClient.Draw(graphics, renderOrigin, NormalFrustumCache, ref identity, RenderMode.Normal);
                }

                // In map mode, entities use the plain shader even when shadow mapping is on.
                graphics.SetShader(graphics.GetShader(Constants.ShadowMapping && !ClientContext.PlayerFacade.IsInMapMode ? "FatQuadMeshShadowMapping" : "FatQuadMesh"));
                bias = Constants.EntityShadowBias;
                bias /= graphics.GetShadowMapPrecisionRatio();
                bias *= 0.0625f;
                graphics.SetShaderValue("xShadowBias", bias);
                ClientContext.EntityRenderer.Render(graphics, ref identity, renderOrigin, universe, renderTimestep, avatarController, RenderMode.Normal);

                graphics.SetShader(graphics.GetShader("Sun"));
                ClientContext.SkyBoxRenderer.RenderSun(graphics, dayNightCycle);

                graphics.SetShader(graphics.GetShader("Sky"));
                ClientContext.SkyBoxRenderer.RenderSky(graphics, dayNightCycle);

                graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshShadowMapping" : "FatQuadMesh"));
                ClientContext.OverlayRenderer.DrawSelectionCursor(graphics, ref Matrix4F.Identity, renderOrigin, universe.LocalAvatar(), avatarController, universe, renderTimestep);
                // Particles get a pre-scaled emissive factor. The plain value is restored right
                // after, so name tags use the unscaled one.
                graphics.SetShaderValue("xEmissiveFactor", this._emissiveFactor * Constants.ParticleEmissivePreScale);
                ClientContext.ParticleManager.Render(graphics, identity, renderOrigin, renderTimestep, false);
                graphics.SetShaderValue("xEmissiveFactor", this._emissiveFactor);
                ClientContext.NameTagRenderer.Draw(graphics, renderOrigin, cameraOffset, avatarController);
            }
        }

        private static void BeforeDrawGeometry(
            DeviceContext graphics,
            Universe universe,
            Timestep renderTimestep,
            LodClient lodClient,
            Vector3D renderOrigin,
            AvatarController avatarController,
            Vector3D tripodPosition)
        {
            // Hands the chunk renderer all three frustums and the feature flags, so it can prepare
            // every pass that will run this frame.
            using (TraceScope traceTwo = new TraceScope(TraceKeys.UniverseRenderer_BeforeDrawGeometry))
            {
                ClientContext.ChunkRenderer.BeforeRender(renderTimestep, universe, tripodPosition, renderOrigin, NormalFrustumCache, Constants.WeatherParticles, InsideFrustumCache, Constants.ShadowMapping, ShadowFrustumCache, graphics);
                ClientContext.EntityRenderer.BeforeRender(graphics, renderOrigin, universe, renderTimestep, avatarController);
            }
        }

        private static void DrawGeometryShadowMap(
            DeviceContext graphics,
            Universe universe,
            Timestep renderTimestep,
            LodClient lodClient,
            Vector3D renderOrigin,
            AvatarController avatarController)
        {
            // Chunks, LOD and entities are rendered with the shadow matrix set just before, culled
            // against the shadow frustum.
            using (TraceScope traceTwo = new TraceScope(TraceKeys.UniverseRenderer_DrawGeometryShadow))
            {
                var shadowMatrix = graphics.GetShadowMatrix();
                graphics.SetShader(graphics.GetShader("QuadMeshShadow"));
                ClientContext.ChunkRenderer.Render(universe, renderOrigin, ShadowFrustumCache, graphics, ref shadowMatrix, RenderMode.Shadow, renderTimestep);
                if (Constants.LodEnabled)
                {
                    lodClient.Draw(graphics, renderOrigin, ShadowFrustumCache, ref shadowMatrix, RenderMode.Shadow);
                }
                ClientContext.EntityRenderer.Render(graphics, ref shadowMatrix, renderOrigin, universe, renderTimestep, avatarController, RenderMode.Shadow);
            }
        }

        private static void DrawGeometryInsideMap(
            DeviceContext graphics,
            Universe universe,
            Timestep renderTimestep,
            LodClient lodClient,
            Vector3D renderOrigin,
            AvatarController avatarController)
        {
            // Uses the same shadow shader as the shadow pass, but only chunks and LOD go into the
            // inside map; entities are left out.
            using (TraceScope traceTwo = new TraceScope(TraceKeys.UniverseRenderer_DrawGeometryInside))
            {
                var matrix = graphics.GetInsideMatrix();
                graphics.SetShader(graphics.GetShader("QuadMeshShadow"));
                ClientContext.ChunkRenderer.Render(universe, renderOrigin, InsideFrustumCache, graphics, ref matrix, RenderMode.Inside, renderTimestep);
                if (Constants.LodEnabled)
                {
                    lodClient.Draw(graphics, renderOrigin, InsideFrustumCache, ref matrix, RenderMode.Inside);
                }
            }
        }

        /// <summary>
        /// Adjusts a map's view-projection so that its [-1, 1] square covers only the part of the
        /// map the camera can see. The camera's four far-plane corners (NDC z = 1) are unprojected,
        /// then projected into map clip space with the perspective divide after each step. Each
        /// point is capped with LimitLength3D(128), and the bounds, which always include the map
        /// centre 0, are clamped to [-1, 1]. The returned matrix goes only into the frustum caches
        /// for culling.
        /// </summary>
        public static void MapFrustum(
    ref Matrix4F mapViewProjectionMatrix,
    ref Matrix4F cameraViewProjectionMatrix,
    out Matrix4F result)
        {
            Matrix4F inverseCameraViewProjMatrix = cameraViewProjectionMatrix.Inverted();

            Vector4F v0 =
                Vector4F.Transform(new Vector4F(-1, -1, 1, 1), ref inverseCameraViewProjMatrix);
            Vector4F v1 = Vector4F.Transform(new Vector4F(-1, 1, 1, 1), ref inverseCameraViewProjMatrix);
            Vector4F v2 = Vector4F.Transform(new Vector4F(1, -1, 1, 1), ref inverseCameraViewProjMatrix);
            Vector4F v3 = Vector4F.Transform(new Vector4F(1, 1, 1, 1), ref inverseCameraViewProjMatrix);

            v0 /= v0.W;
            v1 /= v1.W;
            v2 /= v2.W;
            v3 /= v3.W;

            Matrix4F mapViewProjMatrix = mapViewProjectionMatrix;

            Vector4F l0 = Vector4F.Transform(v0, ref mapViewProjMatrix);
            Vector4F l1 = Vector4F.Transform(v1, ref mapViewProjMatrix);
            Vector4F l2 = Vector4F.Transform(v2, ref mapViewProjMatrix);
            Vector4F l3 = Vector4F.Transform(v3, ref mapViewProjMatrix);

            l0 /= l0.W;
            l1 /= l1.W;
            l2 /= l2.W;
            l3 /= l3.W;

            l0 = l0.LimitLength3D(128);
            l1 = l1.LimitLength3D(128);
            l2 = l2.LimitLength3D(128);
            l3 = l3.LimitLength3D(128);

            float minX = Extensions.Min(0f, l0.X, l1.X, l2.X, l3.X);
            float maxX = Extensions.Max(0f, l0.X, l1.X, l2.X, l3.X);
            float minY = Extensions.Min(0f, l0.Y, l1.Y, l2.Y, l3.Y);
            float maxY = Extensions.Max(0f, l0.Y, l1.Y, l2.Y, l3.Y);

            minX = Math.Max(minX, -1f);
            maxX = Math.Min(maxX, 1f);
            minY = Math.Max(minY, -1f);
            maxY = Math.Min(maxY, 1f);

            result = mapViewProjectionMatrix;
            // Recentres and stretches the bounds to fill clip space. For minX = -0.5 and maxX =
            // 0.25, the shift is 0.125 and the scale is 2 / 0.75 ≈ 2.667. Then -0.5 maps to -1 and
            // 0.25 maps to 1. Z is left unchanged.
            result = result.Translate((-minX - maxX) / 2, (-minY - maxY) / 2, 0);
            result = result.Scale(new Vector3F(2 / (maxX - minX), 2 / (maxY - minY), 1));
        }

        private static void DrawOverlay(DeviceContext graphics, ref Matrix4F matrix,
            Vector3D renderOrigin, Universe universe, Timestep renderTimestep, AvatarController avatarController)
        {
            // Since && binds tighter than ||, camera mode always hides the overlay. Selfie mode
            // hides it only when no interruption is open or active.
            if (Constants.CameraMode || ClientContext.PlayerFacade.IsInSelfieMode && !ClientContext.OverlayController.Interruptions.IsOpen() && !ClientContext.OverlayController.Interruptions.IsActive())
                return;

            if (universe != null)
            {
                using (TraceScope trace = new TraceScope(TraceKeys.UniverseRenderer_DrawOverlay))
                {
                    Entity player = universe.LocalAvatar();
                    EntityPainter playerPainter = null;
                    // playerPainter stays null when there is no local avatar.
                    if (player != null) playerPainter = EntityRenderContext.FetchPainter(player);

                    // While the web overlay has input or a key binding is awaited, it is drawn
                    // after the regular overlay so it sits on top; otherwise it is drawn beneath.
                    if (!ClientContext.WebOverlayRenderer.HasInputControl() && !ClientContext.OverlayController.Options.IsWaitingOnKeyBinding())
                    {
                        ClientContext.WebOverlayRenderer.Draw(graphics);
                        ClientContext.OverlayRenderer.Draw(graphics, ref matrix, player, universe, avatarController);
                        ClientContext.OverlayRenderer.DrawTop(graphics, ref matrix, renderOrigin, player, playerPainter, universe, renderTimestep);
                    }
                    else
                    {
                        ClientContext.OverlayRenderer.Draw(graphics, ref matrix, player, universe, avatarController);
                        ClientContext.WebOverlayRenderer.Draw(graphics);
                        ClientContext.OverlayRenderer.DrawTop(graphics, ref matrix, renderOrigin, player, playerPainter, universe, renderTimestep);
                    }
                }
            }
        }

        public void Update(Timestep step, Universe universe, AvatarController avatarController)
        {
            using (TraceScope trace = new TraceScope(TraceKeys.UniverseRenderer_Update))
            {
                // Particles, name tags and the web overlay advance every step, even without a
                // universe.
                ClientContext.ParticleManager.Update(step);
                ClientContext.NameTagRenderer.Update(step, avatarController);
                ClientContext.WebOverlayRenderer.Update();

                if (universe != null)
                {
                    ClientContext.OverlayRenderer.Update(universe, avatarController);

                    var local = universe.LocalAvatar();
                    // Mumble gets the camera matrix from the last camera update plus the avatar's
                    // physics position, and only when a local avatar exists.
                    if (local != null) ClientContext.MumblePositionalAudioProvider.UpdateMumble(this._cameraController.CameraMatrix, avatarController.Physics.Position, local.PlayerEntityLogic.GetUsername());
                }
            }
        }
    }
}
