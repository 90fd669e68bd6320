/*
 * Owns one XNA graphics device and a single shader effect for a game window. The constructor only
 * configures the device manager; LoadContent later builds the effect on the device and drops every
 * cached resource. A frame runs StartOfFrame, PrepareDraw, drawing with balanced push/pop pairs,
 * and then EndOfFrame, which throws if a stack was left unbalanced. Shader values go into a
 * dictionary as well as onto the effect, so LoadContent can replay them onto a new effect.
 * Textures and render targets are made on first request and cached by name. Caches notice resets
 * by polling revision counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering.VertexStorage;

namespace Dornenor.Draw {
	/// <summary>
	/// The game's drawing context over the XNA device. It owns the device manager, the one
	/// shader effect whose techniques are the named shaders, the named textures and render
	/// target buffers, the current matrices and the stacks that renderers push and pop. Shader
	/// values are kept here as well as on the effect, so they can be read back.
	/// Revisions let caches notice a reloaded context, a device reset or a texture flush.
	/// </summary>
	public sealed class DeviceContext : IDisposable {
		/// <summary>
		/// These names are looked up on the effect, so they must match the parameter and technique
		/// names the shader file defines.
		/// </summary>
		private const string WorldParameter = "xWorld";
		private const string ViewParameter = "xView";
		private const string ProjectionParameter = "xViewProjection";
		private const string ShadowMatrixParameter = "xShadowMatrix";
		private const string InsideMatrixParameter = "xInsideMatrix";
		private const string TextureParameter = "xTexture";
		private const string ShadowTechnique = "ShadowMap";
		private const string InsideTechnique = "InsideMap";
		private const string FullscreenTechnique = "Fullscreen";

		/// <summary>
		/// The shadow and inside maps are square; the shadow bias of the renderers is tuned for
		/// a map of this size.
		/// </summary>
		private const int ShadowMapBaseSize = 2048;

		private readonly Game _game;
		private bool _isDisposed;

		private Effect _effect;
		/// <summary>
		/// The revisions start at 1, so a cache that starts at 0 sees a change on its first check
		/// and rebuilds.
		/// </summary>
		private int _contextRevision = 1;
		private int _deviceResetRevision = 1;
		private int _textureFlushRevision = 1;
		/// <summary>
		/// The hint is recorded here and turned into a new revision only at the next StartOfFrame,
		/// so the revision changes between frames and not in the middle of one.
		/// </summary>
		private bool _textureFlushHinted;

		/// <summary>
		/// Keeps every value set through the setters, even while no effect is loaded. That is what
		/// lets LoadContent reapply them and lets getters read them back.
		/// </summary>
		private readonly Dictionary<string, object> _shaderValues = new Dictionary<string, object>();
		private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
		private readonly Dictionary<string, TextureCube> _textureCubes = new Dictionary<string, TextureCube>();
		private readonly Dictionary<string, RenderTarget2D> _renderTargets = new Dictionary<string, RenderTarget2D>();
		/// <summary>
		/// One white 1×1 texture stands in for every missing texture name, so the same object may
		/// be stored under several keys in _textures.
		/// </summary>
		private Texture2D _placeholderTexture;

		/// <summary>
		/// Each stack must be empty again at EndOfFrame. StartOfFrame and ResetState clear them
		/// unconditionally.
		/// </summary>
		private readonly Stack<EffectTechnique> _shaderStack = new Stack<EffectTechnique>();
		private readonly Stack<RenderState> _renderStateStack = new Stack<RenderState>();
		private readonly Stack<Texture2D> _textureStack = new Stack<Texture2D>();
		private readonly Stack<RenderTargetBinding[]> _renderTargetStack = new Stack<RenderTargetBinding[]>();
		private EffectTechnique _shader;
		private Texture2D _texture;

		private Matrix4F _projectionMatrix = Matrix4F.Identity;
		private Matrix4F _overlayMatrix = Matrix4F.Identity;
		private Matrix4F _viewMatrix = Matrix4F.Identity;
		private Matrix4F _shadowMatrix = Matrix4F.Identity;
		private Matrix4F _insideMatrix = Matrix4F.Identity;
		/// <summary>
		/// Only one saved technique is kept, so map passes cannot nest: a second StartMap would
		/// overwrite the technique the first one saved.
		/// </summary>
		private EffectTechnique _mapShaderBefore;

		private bool _mouseCaptured;
		private VertexBuffer _fullscreenQuad;

		/// <summary>
		/// Holds the four device states that PushRenderState saves and PopRenderState restores.
		/// </summary>
		private struct RenderState {
			public BlendState Blend;
			public DepthStencilState DepthStencil;
			public RasterizerState Rasterizer;
			public Rectangle Scissor;
		}

		public DeviceContext(Game game) {
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
			FieldOfView = Constants.FieldOfView;
			Graphics = new GraphicsDeviceManager(game);
			// Width and height are at least 1, so a zero in the constants cannot request an empty
			// back buffer.
			Graphics.PreferredBackBufferWidth = Math.Max(1, Constants.WindowWidth);
			Graphics.PreferredBackBufferHeight = Math.Max(1, Constants.WindowHeight);
			Graphics.PreferMultiSampling = Constants.MultiSampling && !Constants.ForceDisableMultiSampling;
			Graphics.IsFullScreen = false;
			// Device events only bump revisions. The caches themselves react when they next poll.
			Graphics.DeviceReset += (sender, args) => _deviceResetRevision++;
			Graphics.DeviceCreated += (sender, args) => _contextRevision++;
			_game.IsMouseVisible = true;
		}

		public GraphicsDeviceManager Graphics { get; private set; }

		/// <summary>
		/// Vertical field of view in degrees, set by the camera each frame.
		/// </summary>
		public float FieldOfView { get; set; }

		private GraphicsDevice Device {
			get { return Graphics.GraphicsDevice; }
		}

		public IntPtr Handle() {
			return _game.Window.Handle;
		}

		public bool IsActive() {
			return _game.IsActive;
		}

		// ---- frame lifecycle ----

		/// <summary>
		/// Loads the shader effect and drops every cached texture and render target, so all
		/// resources are made again against the current device. Caches see this through
		/// CheckContextRefresh.
		/// </summary>
		public void LoadContent() {
			CheckDisposed();
			MustBeOnRenderThread.Check();
			// The device does not exist until the manager has applied its settings once, so the
			// first load applies them here.
			if (Device == null) Graphics.ApplyChanges();
			// Everything that belonged to the old device or effect is freed before the new effect
			// is built.
			ReleaseResources();

			// If the shader resource is missing, the code stays an empty array and only a log line
			// records it.
			byte[] code = new byte[0];
			var resource = Constants.ShaderFile;
			if (GameContext.AssetBundleManager != null && GameContext.AssetBundleManager.ContainsResource(resource)) {
				var stream = GameContext.ContentLoader.ReadStream(resource);
				try {
					code = stream.ToArray();
				} finally {
					// The stream goes back to the allocator even if ToArray throws.
					Allocator.MemoryStreamAllocator.Release(ref stream);
				}
			} else {
				Logger.WriteLine("Shader resource not found: " + resource);
			}
			_effect = new Effect(Device, code);
			// Replays stored values onto the new effect, so settings made before a reload, or
			// before any effect existed, take effect.
			foreach (var kv in _shaderValues) {
				ApplyShaderValue(kv.Key, kv.Value);
			}
			// The old technique belonged to the disposed effect, so it is dropped. The bump makes
			// CheckContextRefresh report the reload.
			_shader = null;
			_contextRevision++;
		}

		/// <summary>
		/// Keeps the back buffer the size of the window.
		/// </summary>
		public void Update() {
			CheckDisposed();
			if (Device == null) return;
			var bounds = _game.Window.ClientBounds;
			// Zero-sized bounds, as for a minimised window, are skipped, so the back buffer never
			// shrinks to nothing.
			if (bounds.Width > 0 && bounds.Height > 0 &&
				(bounds.Width != Graphics.PreferredBackBufferWidth || bounds.Height != Graphics.PreferredBackBufferHeight)) {
				Graphics.PreferredBackBufferWidth = bounds.Width;
				Graphics.PreferredBackBufferHeight = bounds.Height;
				Graphics.ApplyChanges();
				// Screen-sized targets are freed after a resize. RenderTargetBuffer rebuilds them
				// at the new size when they are next asked for.
				ReleaseRenderTargets();
			}
		}

		public bool ReadyToRender() {
			return !_isDisposed && Device != null && !Device.IsDisposed && _effect != null;
		}

		public void StartOfFrame() {
			CheckDisposed();
			// Applies a texture flush hinted during the previous frame.
			if (_textureFlushHinted) {
				_textureFlushHinted = false;
				_textureFlushRevision++;
			}
			_shaderStack.Clear();
			_renderStateStack.Clear();
			_textureStack.Clear();
			_renderTargetStack.Clear();
			// Starts every frame drawing to the back buffer, whatever target the last frame left
			// bound.
			Device.SetRenderTarget(null);
		}

		/// <summary>
		/// Sets the default state every frame starts from.
		/// </summary>
		public void PrepareDraw() {
			Device.BlendState = BlendState.AlphaBlend;
			Device.DepthStencilState = DepthStencilState.Default;
			Device.RasterizerState = RasterizerState.CullCounterClockwise;
			// Point sampling with clamping is the default for slot 0.
			Device.SamplerStates[0] = SamplerState.PointClamp;
			ApplyRenderState();
		}

		public void ApplyRenderState() {
			if (_effect == null) return;
			// Resends the camera and light matrices. The world matrix is set per draw, and the
			// overlay matrix is never sent.
			ApplyShaderValue(ProjectionParameter, _projectionMatrix);
			ApplyShaderValue(ViewParameter, _viewMatrix);
			ApplyShaderValue(ShadowMatrixParameter, _shadowMatrix);
			ApplyShaderValue(InsideMatrixParameter, _insideMatrix);
			if (_shader != null) _effect.CurrentTechnique = _shader;
		}

		public void EndOfFrame() {
			// For example, one PushShader without a PopShader reports shaders 1. The state is
			// reset before throwing, so the next frame starts clean even if the exception is
			// caught.
			if (_shaderStack.Count != 0 || _renderStateStack.Count != 0 || _textureStack.Count != 0 || _renderTargetStack.Count != 0) {
				var message = "Unbalanced device context stacks at end of frame: shaders " + _shaderStack.Count + ", states " + _renderStateStack.Count + ", textures " + _textureStack.Count + ", targets " + _renderTargetStack.Count;
				ResetState();
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Drops whatever a broken frame left pushed or bound.
		/// </summary>
		public void ResetState() {
			_shaderStack.Clear();
			_renderStateStack.Clear();
			_textureStack.Clear();
			_renderTargetStack.Clear();
			_shader = null;
			_texture = null;
			// The device is touched only while it exists and is not disposed, so this can run
			// during teardown.
			if (Device != null && !Device.IsDisposed) {
				Device.SetRenderTarget(null);
				PrepareDraw();
			}
		}

		/// <summary>
		/// The caller keeps its own int. A cache holding 2 while the revision is 3 gets true and
		/// now holds 3; the next call returns false until the revision moves again.
		/// </summary>
		public bool CheckContextRefresh(ref int revision) {
			if (revision == _contextRevision) return false;
			revision = _contextRevision;
			return true;
		}

		public bool CheckContextDeviceReset(ref int revision) {
			if (revision == _deviceResetRevision) return false;
			revision = _deviceResetRevision;
			return true;
		}

		public bool CheckTextureFlush(ref int revision) {
			if (revision == _textureFlushRevision) return false;
			revision = _textureFlushRevision;
			return true;
		}

		/// <summary>
		/// Asks holders of texture caches to rebuild them from the next frame on.
		/// </summary>
		public void HintTextureFlush() {
			_textureFlushHinted = true;
		}

		// ---- window and mouse ----

		public Vector2I GetViewPortSize() {
			// Before the device exists, the preferred back buffer size stands in for the viewport.
			if (Device == null) return new Vector2I(Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight);
			var viewport = Device.Viewport;
			return new Vector2I(viewport.Width, viewport.Height);
		}

		public Vector2I GetMousePosition() {
			var state = Mouse.GetState();
			return new Vector2I(state.X, state.Y);
		}

		public bool IsMouseInsideWindow() {
			var position = GetMousePosition();
			var size = GetViewPortSize();
			// Bounds are half-open: with an 800-wide viewport, x = 800 is outside.
			return position.X >= 0 && position.Y >= 0 && position.X < size.X && position.Y < size.Y;
		}

		public void CaptureMouse() {
			_mouseCaptured = true;
			_game.IsMouseVisible = false;
			var size = GetViewPortSize();
			// Centres the cursor by integer division: 1280×720 puts it at (640, 360).
			Mouse.SetPosition(size.X / 2, size.Y / 2);
		}

		public void ReleaseMouse() {
			_mouseCaptured = false;
			_game.IsMouseVisible = true;
		}

		public bool IsMouseCaptured() {
			return _mouseCaptured;
		}

		/// <summary>
		/// Input goes to the game only while the window is active and holds the mouse.
		/// </summary>
		public bool IsInputCaptured() {
			return _mouseCaptured && IsActive();
		}

		public void ToggleFullscreen() {
			// When fullscreen is forced off, the toggle still runs if the window is already
			// fullscreen, so the player can leave it but never enter it.
			if (Constants.ForceDisableFullscreen && !Graphics.IsFullScreen) return;
			Graphics.ToggleFullScreen();
			ReleaseRenderTargets();
		}

		/// <summary>
		/// Shows the window above others; the menus call it after they load.
		/// </summary>
		public void BringToFront() {
			// The code only sets mouse visibility: hidden while captured, shown otherwise.
			_game.IsMouseVisible = !_mouseCaptured;
		}

		// ---- matrices ----

		public void SetProjectionMatrix(ref Matrix4F matrix) {
			_projectionMatrix = matrix;
			ApplyShaderValue(ProjectionParameter, matrix);
		}

		public Matrix4F GetProjectionMatrix() {
			return _projectionMatrix;
		}

		public void SetOverlayMatrix(ref Matrix4F matrix) {
			// Unlike the other matrices, the overlay matrix is only stored and never sent to the
			// shader.
			_overlayMatrix = matrix;
		}

		public Matrix4F GetOverlayMatrix() {
			return _overlayMatrix;
		}

		public void SetViewMatrix(ref Matrix4F matrix) {
			_viewMatrix = matrix;
			ApplyShaderValue(ViewParameter, matrix);
		}

		public Matrix4F GetViewMatrix() {
			return _viewMatrix;
		}

		public void SetShadowMatrix(ref Matrix4F matrix) {
			_shadowMatrix = matrix;
			ApplyShaderValue(ShadowMatrixParameter, matrix);
		}

		public Matrix4F GetShadowMatrix() {
			return _shadowMatrix;
		}

		public void SetInsideMatrix(ref Matrix4F matrix) {
			_insideMatrix = matrix;
			ApplyShaderValue(InsideMatrixParameter, matrix);
		}

		public Matrix4F GetInsideMatrix() {
			return _insideMatrix;
		}

		/// <summary>
		/// Pixel position (origin top left, y down) to the -1..1 projection plane (y up).
		/// </summary>
		public Vector2F ScreenPosToProjectionPos(Vector2F position) {
			var size = GetViewPortSize();
			if (size.X <= 0 || size.Y <= 0) return Vector2F.Zero;
			// For a 1280×720 viewport, pixel (640, 180) maps to (0, 0.5). A zero-sized viewport
			// returns zero rather than dividing by zero.
			return new Vector2F(position.X / size.X * 2f - 1f, 1f - position.Y / size.Y * 2f);
		}

		public float GetShadowMapPrecisionRatio() {
			// 1 at full resolution; 0.5 at half resolution, where the maps are 1024 pixels.
			return (float)ShadowMapSize() / ShadowMapBaseSize;
		}

		private static int ShadowMapSize() {
			return Constants.HalfResolution ? ShadowMapBaseSize / 2 : ShadowMapBaseSize;
		}

		// ---- shaders ----

		public EffectTechnique GetShader(string name) {
			if (_effect == null) throw new InvalidOperationException("DeviceContext has no shader effect loaded");
			// Techniques are looked up by name on the loaded effect.
			return _effect.Techniques[name];
		}

		public void SetShader(EffectTechnique technique) {
			if (technique == null) throw new ArgumentNullException("technique");
			_shader = technique;
			// Needs a loaded effect; before LoadContent there is none to set the technique on.
			_effect.CurrentTechnique = technique;
		}

		public void PushShader() {
			// Saves the current technique, which may be null. PopShader then leaves the effect's
			// technique as it was.
			_shaderStack.Push(_shader);
		}

		public void PopShader() {
			if (_shaderStack.Count == 0) throw new InvalidOperationException("PopShader without PushShader");
			_shader = _shaderStack.Pop();
			if (_shader != null && _effect != null) _effect.CurrentTechnique = _shader;
		}

		public EffectParameter GetShaderValueSlot(string name) {
			return _effect.Parameters[name];
		}

		public Vector3F GetShaderValueVector3F(string name) {
			object value;
			// Reads the stored dictionary, not the effect, and gives zero when the name is unset
			// or holds another type.
			if (_shaderValues.TryGetValue(name, out value) && value is Vector3F) return (Vector3F)value;
			return Vector3F.Zero;
		}

		public void SetShaderValue(string name, float value) {
			StoreShaderValue(name, value);
		}

		public void SetShaderValue(string name, Vector2F value) {
			StoreShaderValue(name, value);
		}

		public void SetShaderValue(string name, Vector3F value) {
			StoreShaderValue(name, value);
		}

		public void SetShaderValue(string name, Vector4F value) {
			StoreShaderValue(name, value);
		}

		public void SetShaderValue(string name, Matrix4F value) {
			StoreShaderValue(name, value);
		}

		public void SetShaderValue(string name, bool value) {
			StoreShaderValue(name, value);
		}

		private void StoreShaderValue(string name, object value) {
			if (name == null) throw new ArgumentNullException("name");
			// The value is stored before it is applied, so it survives a missing effect or a
			// reload.
			_shaderValues[name] = value;
			ApplyShaderValue(name, value);
		}

		private void ApplyShaderValue(string name, object value) {
			if (_effect == null) return;
			var parameter = _effect.Parameters[name];
			// Engine vector and matrix types are converted to their XNA forms. A value of any
			// other type is stored but never applied.
			if (value is float) parameter.SetValue((float)value);
			else if (value is bool) parameter.SetValue((bool)value);
			else if (value is Vector2F) parameter.SetValue(((Vector2F)value).ToVector2());
			else if (value is Vector3F) parameter.SetValue(((Vector3F)value).ToVector3());
			else if (value is Vector4F) parameter.SetValue(((Vector4F)value).ToVector4());
			else if (value is Matrix4F) parameter.SetValue(((Matrix4F)value).ToMatrix());
			else if (value is Texture) parameter.SetValue((Texture)value);
		}

		// ---- render state ----

		public void PushRenderState() {
			// Saves the device's current state objects. PopRenderState puts those same objects
			// back.
			_renderStateStack.Push(new RenderState {
				Blend = Device.BlendState,
				DepthStencil = Device.DepthStencilState,
				Rasterizer = Device.RasterizerState,
				Scissor = Device.ScissorRectangle
			});
		}

		public void PopRenderState() {
			if (_renderStateStack.Count == 0) throw new InvalidOperationException("PopRenderState without PushRenderState");
			var state = _renderStateStack.Pop();
			Device.BlendState = state.Blend;
			Device.DepthStencilState = state.DepthStencil;
			Device.RasterizerState = state.Rasterizer;
			Device.ScissorRectangle = state.Scissor;
		}

		public void SetRasterizerState(CullMode cullMode) {
			var current = Device.RasterizerState;
			Device.RasterizerState = new RasterizerState {
				CullMode = cullMode,
				ScissorTestEnable = current != null && current.ScissorTestEnable
			};
		}

		public void DepthBuffer(bool enable, bool write) {
			Device.DepthStencilState = new DepthStencilState {
				DepthBufferEnable = enable,
				DepthBufferWriteEnable = write
			};
		}

		/// <summary>
		/// Everything drawn next marks the stencil buffer and nothing else.
		/// </summary>
		public void SetStencilMode() {
			// Pairs with UseStencilMode: this pass writes stencil value 1 wherever it draws and
			// writes no colour.
			Device.DepthStencilState = new DepthStencilState {
				DepthBufferEnable = false,
				DepthBufferWriteEnable = false,
				StencilEnable = true,
				StencilFunction = CompareFunction.Always,
				StencilPass = StencilOperation.Replace,
				ReferenceStencil = 1
			};
			Device.BlendState = new BlendState { ColorWriteChannels = ColorWriteChannels.None };
		}

		/// <summary>
		/// Everything drawn next shows only where the stencil was marked.
		/// </summary>
		public void UseStencilMode() {
			// Draws only where the stencil equals 1 and leaves the stencil unchanged.
			Device.DepthStencilState = new DepthStencilState {
				DepthBufferEnable = false,
				DepthBufferWriteEnable = false,
				StencilEnable = true,
				StencilFunction = CompareFunction.Equal,
				StencilPass = StencilOperation.Keep,
				ReferenceStencil = 1
			};
			Device.BlendState = BlendState.AlphaBlend;
		}

		public void LeaveStencilMode() {
			// Returns to the frame defaults, not to any state saved with PushRenderState.
			Device.DepthStencilState = DepthStencilState.Default;
			Device.BlendState = BlendState.AlphaBlend;
		}

		public void ClearStencil() {
			// Clears only the stencil, to 0, so the next stencil pass starts with nothing marked.
			Device.Clear(ClearOptions.Stencil, Color.Transparent, 1f, 0);
		}

		public void ClearDepth() {
			Device.Clear(ClearOptions.DepthBuffer, Color.Transparent, 1f, 0);
		}

		public void ClearScreen(Color color) {
			Device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, color, 1f, 0);
		}

		/// <summary>
		/// Clips overlay drawing to the pixel rectangle given as (left, top, right, bottom).
		/// </summary>
		public void SetOverlayScissor(Vector4F corners) {
			var size = GetViewPortSize();
			// Each edge is clamped into the viewport, and right and bottom never go below left and
			// top. With an 800×600 viewport, corners (-10, 50, 900, 40) give a rectangle at (0,
			// 50) with width 800 and height 0.
			int left = (int)Math.Max(0, Math.Min(size.X, corners.X));
			int top = (int)Math.Max(0, Math.Min(size.Y, corners.Y));
			int right = (int)Math.Max(left, Math.Min(size.X, corners.Z));
			int bottom = (int)Math.Max(top, Math.Min(size.Y, corners.W));
			Device.ScissorRectangle = new Rectangle(left, top, right - left, bottom - top);
			var current = Device.RasterizerState;
			// Keeps the current cull mode, or counter-clockwise culling when no state is set, and
			// turns the scissor test on.
			Device.RasterizerState = new RasterizerState {
				CullMode = current != null ? current.CullMode : CullMode.CullCounterClockwiseFace,
				ScissorTestEnable = true
			};
		}

		public void ClearOverlayScissor() {
			var size = GetViewPortSize();
			// Resets the scissor to the whole viewport and turns the test off, keeping the cull
			// mode.
			Device.ScissorRectangle = new Rectangle(0, 0, size.X, size.Y);
			var current = Device.RasterizerState;
			Device.RasterizerState = new RasterizerState {
				CullMode = current != null ? current.CullMode : CullMode.CullCounterClockwiseFace,
				ScissorTestEnable = false
			};
		}

		// ---- textures ----

		public Texture2D GetTexture(string name) {
			CheckDisposed();
			Texture2D texture;
			// A disposed texture is loaded again. A missing name caches the placeholder, so the
			// lookup is not repeated.
			if (_textures.TryGetValue(name, out texture) && !texture.IsDisposed) return texture;
			texture = LoadTexture(name);
			_textures[name] = texture;
			return texture;
		}

		public TextureCube GetTextureCube(string name) {
			CheckDisposed();
			TextureCube cube;
			if (_textureCubes.TryGetValue(name, out cube) && !cube.IsDisposed) return cube;
			cube = LoadTextureCube(name);
			_textureCubes[name] = cube;
			return cube;
		}

		public void SetTexture(Texture2D texture) {
			_texture = texture;
			// Binds slot 0 and the xTexture parameter together. This texture is not stored in
			// _shaderValues, so LoadContent does not replay it.
			Device.Textures[0] = texture;
			ApplyShaderValue(TextureParameter, texture);
		}

		/// <summary>
		/// Binds a texture to a named shader parameter, as SetTextureCube does for cube maps.
		/// </summary>
		public void SetTexture(string parameter, Texture2D texture) {
			// Named textures are stored like other shader values, so LoadContent reapplies them.
			_shaderValues[parameter] = texture;
			ApplyShaderValue(parameter, texture);
		}

		public void SetTextureCube(string parameter, TextureCube texture) {
			_shaderValues[parameter] = texture;
			ApplyShaderValue(parameter, texture);
		}

		public void PushTexture() {
			// Saves the slot-0 texture. PopTexture rebinds it through SetTexture, even when it is
			// null.
			_textureStack.Push(_texture);
		}

		public void PopTexture() {
			if (_textureStack.Count == 0) throw new InvalidOperationException("PopTexture without PushTexture");
			SetTexture(_textureStack.Pop());
		}

		/// <summary>
		/// Unbinds the current texture, so a texture about to be rewritten is not in use.
		/// </summary>
		public void DropTexture() {
			_texture = null;
			Device.Textures[0] = null;
		}

		/// <summary>
		/// Unbinds every texture slot, so render targets can be written.
		/// </summary>
		public void UnbindTextures() {
			// Clears every slot, because a texture still bound as input cannot also be the target
			// being written.
			for (int i = 0; i < GraphicsDevice.MaxTextureSlots; i++) {
				Device.Textures[i] = null;
			}
			_texture = null;
		}

		private Texture2D LoadTexture(string name) {
			var resource = FindTextureResource(name);
			if (resource == null) {
				Logger.WriteLine("Texture not found: " + name);
				return Placeholder();
			}
			var stream = GameContext.ContentLoader.ReadStream(resource);
			try {
				return Texture2D.FromStream(Device, stream);
			} finally {
				Allocator.MemoryStreamAllocator.Release(ref stream);
			}
		}

		/// <summary>
		/// A cube is stored as one strip of six square faces, in CubeMapFace order; a single
		/// square image is used for all six faces.
		/// </summary>
		private TextureCube LoadTextureCube(string name) {
			var resource = FindTextureResource(name);
			int width = 1, height = 1;
			// With no resource, the single white pixel becomes a 1×1 cube that is white on all
			// faces.
			byte[] pixels = new byte[] { 255, 255, 255, 255 };
			if (resource != null) {
				var stream = GameContext.ContentLoader.ReadStream(resource);
				try {
					Texture2D.TextureDataFromStreamEXT(stream, out width, out height, out pixels);
				} finally {
					Allocator.MemoryStreamAllocator.Release(ref stream);
				}
			} else {
				Logger.WriteLine("Cube texture not found: " + name);
			}
			// A 384×64 image is a strip: size is 64 and face f starts at x = 64f. A 128×128 image
			// is not a strip, so its full square is used for every face. For 200×100, only the
			// top-left 100×100 square is used.
			bool strip = width == height * 6;
			int size = strip ? height : Math.Min(width, height);
			var cube = new TextureCube(Device, size, false, SurfaceFormat.Color);
			var face = new Color[size * size];
			for (int f = 0; f < 6; f++) {
				int xOffset = strip ? f * size : 0;
				for (int y = 0; y < size; y++) {
					for (int x = 0; x < size; x++) {
						// Pixels are RGBA bytes in rows of the full image width: with width 384
						// and size 64, face 2 at (0, 1) reads from byte (384 + 0 + 128) × 4 =
						// 2048.
						int p = ((y * width) + x + xOffset) * 4;
						face[y * size + x] = new Color(pixels[p], pixels[p + 1], pixels[p + 2], pixels[p + 3]);
					}
				}
				// The face index is cast to CubeMapFace, so the order of faces in the strip
				// follows that enum.
				cube.SetData((CubeMapFace)f, face);
			}
			return cube;
		}

		private static string FindTextureResource(string name) {
			var manager = GameContext.AssetBundleManager;
			if (manager == null) return null;
			// Lookup order is the exact name, then the name with the texture extension, then the
			// first file whose bare name matches.
			if (manager.ContainsResource(name)) return name;
			if (manager.ContainsResource(name + Constants.TextureExtension)) return name + Constants.TextureExtension;
			foreach (var candidate in manager.FindByExtension(Constants.TextureExtension)) {
				// Backslashes are turned into slashes only to find the last folder separator. The
				// match returns the candidate as listed.
				var file = candidate.Replace('\\', '/');
				var slash = file.LastIndexOf('/');
				// Drops the folder and the extension: for a file "a/grass" plus the extension,
				// slash is 1 and the bare name is "grass". With no slash, slash is -1 and the name
				// starts at 0.
				var bare = file.Substring(slash + 1, file.Length - slash - 1 - Constants.TextureExtension.Length);
				if (bare == name) return candidate;
			}
			return null;
		}

		private Texture2D Placeholder() {
			// Rebuilt after ReleaseResources or any other disposal.
			if (_placeholderTexture == null || _placeholderTexture.IsDisposed) {
				_placeholderTexture = new Texture2D(Device, 1, 1, false, SurfaceFormat.Color);
				_placeholderTexture.SetData(new[] { Color.White });
			}
			return _placeholderTexture;
		}

		// ---- render targets ----

		private RenderTarget2D RenderTargetBuffer(string name) {
			RenderTarget2D target;
			var size = GetViewPortSize();
			// The shadow and inside maps are square at ShadowMapSize and hold one float per pixel.
			// Every other target matches the viewport in colour format.
			bool map = name == "shadow" || name == "inside";
			int width = map ? ShadowMapSize() : Math.Max(1, size.X);
			int height = map ? ShadowMapSize() : Math.Max(1, size.Y);
			// Bloom passes work on a quarter of the screen.
			if (name.StartsWith("bloom")) {
				width = Math.Max(1, width / 4);
				height = Math.Max(1, height / 4);
			}
			// A cached target is reused only at the current size. At 1280×720, "bloom0" is
			// 320×180; after a resize it is disposed and rebuilt.
			if (_renderTargets.TryGetValue(name, out target) && !target.IsDisposed && target.Width == width && target.Height == height) return target;
			if (target != null) target.Dispose();
			// Every target gets a 24-bit depth and 8-bit stencil buffer, so depth and stencil work
			// while rendering into it.
			target = new RenderTarget2D(Device, width, height, false, map ? SurfaceFormat.Single : SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
			_renderTargets[name] = target;
			return target;
		}

		public void PushRenderTargetBuffer() {
			// Saves the current bindings. Popping an empty set rebinds the back buffer.
			_renderTargetStack.Push(Device.GetRenderTargets());
		}

		public void PopRenderTargetBuffer() {
			if (_renderTargetStack.Count == 0) throw new InvalidOperationException("PopRenderTargetBuffer without PushRenderTargetBuffer");
			var targets = _renderTargetStack.Pop();
			if (targets == null || targets.Length == 0) Device.SetRenderTarget(null);
			else Device.SetRenderTargets(targets);
		}

		public void BindRenderTargetBuffer(string name) {
			// Textures are unbound first, so the target cannot still be bound as an input while it
			// is drawn into.
			UnbindTextures();
			Device.SetRenderTarget(RenderTargetBuffer(name));
		}

		public void UnbindRenderTargetBuffer() {
			Device.SetRenderTarget(null);
		}

		/// <summary>
		/// Hands the named buffer to the shaders as the texture parameter given.
		/// </summary>
		public void AttachRenderTargetBuffer(string name, string parameter) {
			var target = RenderTargetBuffer(name);
			// Stored in _shaderValues as well, so LoadContent reapplies the binding.
			_shaderValues[parameter] = target;
			ApplyShaderValue(parameter, target);
		}

		public void StartShadowMap() {
			StartMap(ShadowTechnique, _shadowMatrix);
		}

		public void StopShadowMap() {
			StopMap();
		}

		public void StartInsideMap() {
			StartMap(InsideTechnique, _insideMatrix);
		}

		public void StopInsideMap() {
			StopMap();
		}

		/// <summary>
		/// A map pass draws depth from the light's matrix: the map technique and matrix replace
		/// the normal ones until the pass stops.
		/// </summary>
		private void StartMap(string technique, Matrix4F matrix) {
			_mapShaderBefore = _shader;
			// Clears the map to white at depth 1 and draws opaque.
			Device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1f, 0);
			Device.DepthStencilState = DepthStencilState.Default;
			Device.BlendState = BlendState.Opaque;
			SetShader(GetShader(technique));
			// Only the shader parameter gets the light matrix. _projectionMatrix keeps the
			// camera's, which StopMap restores.
			ApplyShaderValue(ProjectionParameter, matrix);
		}

		private void StopMap() {
			// Blending goes back to alpha blending, not to a pushed state. The depth state stays
			// Default.
			ApplyShaderValue(ProjectionParameter, _projectionMatrix);
			Device.BlendState = BlendState.AlphaBlend;
			_shader = _mapShaderBefore;
			if (_shader != null) _effect.CurrentTechnique = _shader;
			_mapShaderBefore = null;
		}

		/// <summary>
		/// Runs one full-screen pass of the given shader over the attached buffers.
		/// </summary>
		public void PostProcessPass(EffectTechnique technique) {
			var before = _shader;
			SetShader(technique);
			DrawFullscreenQuad();
			// Restores the previous technique. If there was none, _shader is null but the effect
			// keeps the post-process technique.
			_shader = before;
			if (_shader != null) _effect.CurrentTechnique = _shader;
		}

		public void RenderFullscreenQuad() {
			// The fallback goes through SetShader, so Fullscreen stays current for later draws.
			if (_shader == null) SetShader(GetShader(FullscreenTechnique));
			DrawFullscreenQuad();
		}

		private void DrawFullscreenQuad() {
			if (_fullscreenQuad == null || _fullscreenQuad.IsDisposed) {
				// Two triangles cover -1..1. Texture v runs down while y runs up, so the top-left
				// corner (-1, 1) samples (0, 0).
				var vertices = new[] {
					new TextureVertex { Position = new Vector3F(-1, 1, 0), Color = Color.White, Texture = new Vector2F(0, 0) },
					new TextureVertex { Position = new Vector3F(1, 1, 0), Color = Color.White, Texture = new Vector2F(1, 0) },
					new TextureVertex { Position = new Vector3F(-1, -1, 0), Color = Color.White, Texture = new Vector2F(0, 1) },
					new TextureVertex { Position = new Vector3F(1, 1, 0), Color = Color.White, Texture = new Vector2F(1, 0) },
					new TextureVertex { Position = new Vector3F(1, -1, 0), Color = Color.White, Texture = new Vector2F(1, 1) },
					new TextureVertex { Position = new Vector3F(-1, -1, 0), Color = Color.White, Texture = new Vector2F(0, 1) }
				};
				CreateTextureVertexBuffer(vertices, vertices.Length, out _fullscreenQuad);
			}
			// The identity world means no pose left from an earlier draw applies to the quad.
			ApplyShaderValue(WorldParameter, Matrix4F.Identity);
			ApplyPasses();
			Device.SetVertexBuffer(_fullscreenQuad);
			Device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
		}

		// ---- drawing ----

		/// <summary>
		/// Sets the pose as the world matrix and applies the current shader, for callers that
		/// then draw their own buffers.
		/// </summary>
		public void PrepareToDraw(ref Matrix4F pose) {
			// Passes are applied after the world matrix is set, because applying a pass is what
			// sends parameter values to the device.
			ApplyShaderValue(WorldParameter, pose);
			ApplyPasses();
		}

		public void CreateTextureVertexBuffer(TextureVertex[] vertices, int count, out VertexBuffer buffer) {
			// The buffer has room for at least one vertex, so a count of 0 still gets a buffer;
			// data is written only when count is above 0.
			buffer = new VertexBuffer(Device, TextureVertex.VertexDeclaration, Math.Max(1, count), BufferUsage.WriteOnly);
			if (count > 0) buffer.SetData(vertices, 0, count);
		}

		public void DrawVertexBuffer(ref Matrix4F matrix, VertexBuffer buffer, int count) {
			// Needs three vertices per triangle. Leftovers are ignored: 8 vertices draw 2
			// triangles.
			if (buffer == null || count < 3) return;
			PrepareToDraw(ref matrix);
			Device.SetVertexBuffer(buffer);
			Device.DrawPrimitives(PrimitiveType.TriangleList, 0, count / 3);
		}

		public void DrawVertexReference(ref Matrix4F matrix, VertexReference reference) {
			DrawReference(ref matrix, reference, PrimitiveType.TriangleList, 3);
		}

		public void DrawVertexReferenceLineList(ref Matrix4F matrix, VertexReference reference) {
			DrawReference(ref matrix, reference, PrimitiveType.LineList, 2);
		}

		/// <summary>
		/// A reference is a chain of slices, each in a short-lived or a long-lived heap buffer.
		/// </summary>
		private void DrawReference(ref Matrix4F matrix, VertexReference reference, PrimitiveType type, int verticesPerPrimitive) {
			if (reference == null) return;
			PrepareToDraw(ref matrix);
			for (var slice = reference; slice != null; slice = slice.Chain) {
				// Slices that are too small, have no heap, or whose buffer is disposed are skipped
				// instead of stopping the chain.
				if (slice.Count < verticesPerPrimitive) continue;
				VertexBuffer buffer;
				int offset;
				if (slice.ShortLived) {
					if (slice.ShortLivedVertexStorageHeap == null) continue;
					buffer = slice.ShortLivedVertexStorageHeap.Buffer;
					offset = slice.ShortLivedVertexStorageHeapOffset;
				} else {
					if (slice.LongLivedVertexStorageHeap == null) continue;
					buffer = slice.LongLivedVertexStorageHeap.Buffer;
					offset = slice.LongLivedVertexStorageHeapOffset;
				}
				if (buffer == null || buffer.IsDisposed) continue;
				Device.SetVertexBuffer(buffer);
				// The offset is the slice's first vertex in the shared heap buffer.
				Device.DrawPrimitives(type, offset, slice.Count / verticesPerPrimitive);
			}
		}

		private void ApplyPasses() {
			if (_effect == null) return;
			var technique = _effect.CurrentTechnique;
			if (technique == null) return;
			foreach (var pass in technique.Passes) {
				pass.Apply();
			}
		}

		// ---- disposal ----

		private void ReleaseRenderTargets() {
			foreach (var target in _renderTargets.Values) target.Dispose();
			_renderTargets.Clear();
		}

		private void ReleaseResources() {
			foreach (var texture in _textures.Values) {
				// The placeholder may sit under several names, so it is skipped here and disposed
				// once below.
				if (texture != _placeholderTexture) texture.Dispose();
			}
			_textures.Clear();
			foreach (var cube in _textureCubes.Values) cube.Dispose();
			_textureCubes.Clear();
			ReleaseRenderTargets();
			if (_placeholderTexture != null) {
				_placeholderTexture.Dispose();
				_placeholderTexture = null;
			}
			if (_fullscreenQuad != null) {
				_fullscreenQuad.Dispose();
				_fullscreenQuad = null;
			}
			if (_effect != null) {
				_effect.Dispose();
				_effect = null;
			}
		}

		private void CheckDisposed() {
			if (_isDisposed) throw new ObjectDisposedException("DeviceContext");
		}

		public void Dispose() {
			// A second Dispose returns at once. Resources are released before the device manager
			// that created them.
			if (_isDisposed) return;
			ReleaseResources();
			Graphics.Dispose();
			_isDisposed = true;
		}
	}
}
