/*
 * Sets the per-frame world lighting shader values from the day/night phase and the weather sky
 * colors, and draws the sky dome and the sun. Initialize must run before the render methods.
 * SetupWorldShader writes the sun matrix that RenderSun draws with, so in each frame it runs
 * first. It also outputs the sun light direction, a shadow view-projection that follows the
 * camera, and a fixed top-down matrix. Calling Dispose a second time throws.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Trace;
using Dornenor.ValueImage;
using Dornenor.Weather;

namespace Dornenor.Sky {
	public sealed class SkyBoxRenderer {
		Drawable _skySphere;

		/// <summary>
		/// Written by SetupWorldShader and read by RenderSun. It holds the default value until the
		/// first setup call.
		/// </summary>
		Matrix4F _sunMatrix;
		Drawable _sunSphere;

		bool _disposed;

		public void Dispose() {
			if (_disposed) {
				throw new ObjectDisposedException("SkyBoxRenderer");
			}
			_disposed = true;

			Cleanup();
		}

		void Cleanup() {
			if (_skySphere != null) {
				_skySphere.Dispose();
				_skySphere = null;
			}
			if (_sunSphere != null) {
				_sunSphere.Dispose();
				_sunSphere = null;
			}
		}

		/// <summary>
		/// Equals max at phase 0.5 and falls by curve per unit of distance from 0.5, clamped to
		/// [min, max]. With curve 3.5, min 0.5 and max 2: phase 0.5 gives 2, phase 0.25 gives
		/// 1.125, and phase 0 gives 0.25, which is clamped to 0.5.
		/// </summary>
		static float LerpDarkness(float phase, float curve, float min, float max) {
			return (max - Math.Abs((phase - 0.5f)) * curve).Clamp(min, max);
		}

		public void SetupWorldShader(DeviceContext graphics, DayNightCycle dayNightCycle, Vector3F cameraOffset,
			Vector3F cameraForward, Matrix4F viewMatrix, out Matrix4F shadowMatrix, out Matrix4F insideMatrix,
			out Vector3F sunLightDirection) {
			if (_disposed) {
				throw new ObjectDisposedException("SkyBoxRenderer");
			}

			using (new TraceScope(TraceKeys.SkyBoxRenderer_PreDraw)) {
				graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshShadowMapping" : "FatQuadMesh"));

				float phase = dayNightCycle.Phase;

				ValueImageSampler sampler = ClientContext.WeatherRenderer.GetSkyColorValues();
				LightningComponent lightning = ClientContext.WeatherRenderer.GetLightningComponent();

				Microsoft.Xna.Framework.Graphics.Texture2D map = ClientContext.WeatherRenderer.GetSkyTexture(graphics);
				graphics.SetTexture("xSkyTexture", map);
				graphics.SetShaderValue("xSkyPhase", phase);

				// Maps a row index to the centre of that row in a nine-row table. Row 0 gives
				// 0.5/9 ≈ 0.056 and row 6 gives 6.5/9 ≈ 0.722. Each ReadBlxwyc call then samples
				// that row at the current phase.
				Func<int, float> toPhase = (int rowNum) => ((rowNum / 9.0f) + 0.5f / 9.0f);

				Vector3F selectedDay = sampler.ReadBlxwyc(phase, toPhase(0));
				graphics.SetShaderValue("xOverbrightColor", sampler.ReadBlxwyc(phase, toPhase(6)) * 5.0f);

				// The sun starts 2000 units up and is rotated about Z by a full turn per day,
				// offset by half a turn: at phase 0.5 the rotation is a full turn and adds
				// nothing, and at phase 0 it is half a turn. It is then tilted by fixed X and Y
				// rotations and lifted 1500 units.
				_sunMatrix = Matrix4F.Multiply(Matrix4F.CreateTranslation(new Vector3F(0.0f, 2000.0f, 0.0f)), Matrix4F.CreateRotationZ((float)((2.0 * Math.PI) * (phase + 0.5f))));
				_sunMatrix = Matrix4F.Multiply(_sunMatrix, Matrix4F.CreateRotationX(0.1f * (float)Math.PI));
				_sunMatrix = Matrix4F.Multiply(_sunMatrix, Matrix4F.CreateRotationY(0.2f * (float)Math.PI));
				_sunMatrix = Matrix4F.Multiply(_sunMatrix, Matrix4F.CreateTranslation(0.0f, 1500.0f, 0.0f));
				// Transforming the origin yields the sun's position, so after normalizing, the
				// direction points from the origin toward the sun.
				sunLightDirection = Vector4F.Transform(Vector3F.Zero.ToVector4F(1.0f), ref _sunMatrix).ToVector3F();
				sunLightDirection.Normalize();

				float fogNear;
				float fogMax;
				// Fog starts further out when the sun is visible. The shader receives the start
				// distance and the span: 180 with the sun and 344 without.
				if (ClientContext.WeatherRenderer.SunVisible()) {
					fogNear = 320.0f;
					fogMax = 500.0f;
				} else {
					fogNear = 56.0f;
					fogMax = 400.0f;
				}
				graphics.SetShaderValue("xSkyNear", fogNear);
				graphics.SetShaderValue("xSkyRange", fogMax - fogNear);

				// Scales every sampled light color below, so midday gets up to twice the table
				// color.
				float darkness = LerpDarkness(phase, 3.5f, 0.5f, 2.0f);

				Vector3F bounceLight = selectedDay;

				Vector3F ambientLight;
				Vector3F skyColor;
				// The flash factor is a grey term. It is added to the specular, diffuse, ambient,
				// sky and bounce light, and subtracted from the shade color. The else branch
				// computes the same values without it.
				if (lightning != null) {
					Vector3F lightningComponent = new Vector3F(1.0f * lightning.FlashFactor);

					Vector3F reflection = sampler.ReadBlxwyc(phase, toPhase(8)) * 2.0f;

					graphics.SetShaderValue("xSpecularColor", (sampler.ReadBlxwyc(phase, toPhase(2)) * darkness + lightningComponent) * reflection * 0.339f);
					ambientLight = sampler.ReadBlxwyc(phase, toPhase(3)) * darkness + lightningComponent;
					graphics.SetShaderValue("xShadeColor", (sampler.ReadBlxwyc(phase, toPhase(7)) * darkness - lightningComponent) * 0.181f);
					graphics.SetShaderValue("xDiffuseColor", (sampler.ReadBlxwyc(phase, toPhase(4)) * darkness + lightningComponent) * 1.33f * reflection);
					skyColor = sampler.ReadBlxwyc(phase, toPhase(1)) * 2.0f + lightningComponent;
					// Bounce light is the row-0 color scaled by the ambient light's MaxAxisLength.
					// It only feeds the peripheral sky color, after normalizing and sRGB
					// conversion.
					bounceLight *= ambientLight.MaxAxisLength();
					bounceLight += lightningComponent;
				} else {
					ambientLight = sampler.ReadBlxwyc(phase, toPhase(3)) * darkness;
					Vector3F reflection = sampler.ReadBlxwyc(phase, toPhase(8)) * 2.0f;
					graphics.SetShaderValue("xSpecularColor", sampler.ReadBlxwyc(phase, toPhase(2)) * darkness * reflection * 0.339f);
					graphics.SetShaderValue("xShadeColor", sampler.ReadBlxwyc(phase, toPhase(7)) * darkness * 0.181f);
					graphics.SetShaderValue("xDiffuseColor", sampler.ReadBlxwyc(phase, toPhase(4)) * darkness * 1.33f * reflection);
					skyColor = sampler.ReadBlxwyc(phase, toPhase(1)) * 2.0f;
					bounceLight *= ambientLight.MaxAxisLength();
				}

				graphics.SetShaderValue("xSkyColor", skyColor * 0.552f);

				graphics.SetShaderValue("xAmbientColor", ambientLight * 0.66f);

				ClientContext.PeripheralsManager.SetSkyColor(ColorMath.FromLinearVec3ToSrgbColor(ColorMath.NormalizeWithColorBleed(bounceLight)));

				graphics.SetShaderValue("xColorPostProcessOffset", Vector3F.Zero);

				graphics.SetShaderValue("xCameraOffset", cameraOffset);
				graphics.SetShaderValue("xZBias", 0.0f);

				// The shadow box is centred 16 times cameraForward ahead of the origin and 2 units
				// down, so the 40x40 orthographic shadow area follows the camera's view.
				Vector3F sunCenter = cameraForward;
				sunCenter *= 16.0f;
				sunCenter.Y -= 2.0f;

				// Up is cameraForward scaled by one minus its dot product with the light
				// direction, normalized, and then rotated 45 degrees (0.7853982 rad) about the
				// light direction.
				Vector3F up = cameraForward - Vector3F.Dot(cameraForward, sunLightDirection) * cameraForward;
				up.Normalize();

				Plukit.Base.Matrix4F axisAngleFromMatrix4F = Plukit.Base.Matrix4F.CreateFromAxisAngle(sunLightDirection, 0.7853982f);
				up = Vector3F.Transform(up, ref axisAngleFromMatrix4F);

				// The shadow camera sits 1000 units along the light direction from the box centre
				// and looks back at it. The 0.1–2000 depth range covers that distance.
				Microsoft.Xna.Framework.Matrix view = Microsoft.Xna.Framework.Matrix.CreateLookAt(Dornenor.Core.XnaVectorExtensions.ToVector3(sunLightDirection * 1000.0f + sunCenter), Dornenor.Core.XnaVectorExtensions.ToVector3(sunCenter), Dornenor.Core.XnaVectorExtensions.ToVector3(up));
				Microsoft.Xna.Framework.Matrix projection = Microsoft.Xna.Framework.Matrix.CreateOrthographic(40.0f, 40.0f, 0.1f, 2000.0f);
				Microsoft.Xna.Framework.Matrix shadow = view * projection;
				shadowMatrix = Dornenor.Core.XnaVectorExtensions.ToMatrix4F(shadow);

				// Looks down from 1000 units above the box centre toward the origin with a 200x200
				// box, independent of the light direction.
				Microsoft.Xna.Framework.Matrix insideView = Microsoft.Xna.Framework.Matrix.CreateLookAt(Dornenor.Core.XnaVectorExtensions.ToVector3(Vector3F.Up * 1000.0f + sunCenter), Dornenor.Core.XnaVectorExtensions.ToVector3(Vector3F.Zero), Dornenor.Core.XnaVectorExtensions.ToVector3(Vector3F.Forward));
				Microsoft.Xna.Framework.Matrix insideProjection = Microsoft.Xna.Framework.Matrix.CreateOrthographic(200.0f, 200.0f, 0.1f, 2000.0f);
				Microsoft.Xna.Framework.Matrix inside = insideView * insideProjection;
				insideMatrix = Dornenor.Core.XnaVectorExtensions.ToMatrix4F(inside);

				graphics.SetTextureCube("xSkyBoxTexture", ClientContext.WeatherRenderer.GetSkyBoxTexture(graphics));
			}
		}

		public void RenderSun(DeviceContext graphics, DayNightCycle dayNightCycle) {
			if (_disposed) {
				throw new ObjectDisposedException("SkyBoxRenderer");
			}
			// Named exceptions make a missing weather renderer, or a call before Initialize, easy
			// to tell apart.
			if (ClientContext.WeatherRenderer == null) {
				throw new NullReferenceException("ClientContext.WeatherRenderer");
			}
			if (_sunSphere == null) {
				throw new NullReferenceException("_sunSphere");
			}

			using (new TraceScope(TraceKeys.SkyBoxRenderer_PostDraw)) {
				if (ClientContext.WeatherRenderer.SunVisible()) {
					_sunSphere.Render(graphics, ref _sunMatrix);
				}
			}
		}

		public void RenderSky(DeviceContext graphics, DayNightCycle dayNightCycle) {
			if (_disposed) {
				throw new ObjectDisposedException("SkyBoxRenderer");
			}

			using (new TraceScope(TraceKeys.SkyBoxRenderer_PostDraw)) {
				// The dome's transform is baked in by Initialize, so it is drawn with the identity
				// matrix.
				_skySphere.Render(graphics, ref Matrix4F.Identity);
			}
		}

		public void Initialize() {
			// The negative final scale mirrors the dome through the origin.
			_skySphere = new SphereDrawable(2).Compile().Scale(0.125f).Translate(new Vector3F(-0.5f)).Scale(-10000.0f).CompressMatrix();
			_sunSphere = new SphereDrawable(3).Compile().Scale(0.125f).Translate(new Vector3F(-0.5f)).Scale(500.0f).CompressMatrix();
		}
	}
}
