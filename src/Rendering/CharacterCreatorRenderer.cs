/*
 * Draws the character-creator preview in overlay space. The avatar goes through
 * CharacterPainter.DrawOverlay at the creator's position and rotation. On the Hair, Eyes and
 * Clothing tabs, a slowly turning icon model is then drawn in each slot. Each model is drawn with
 * the overlay matrix moved to a screen point as the projection. The whole pass sits between push
 * and pop of render state and shader, and xZBias and the old projection are restored at the end.
 * _nameDisplayed sends the avatar's display name to the creator once each time it becomes visible.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;

namespace Dornenor.Rendering
{
	internal sealed class CharacterCreatorRenderer : IDisposable
	{
		private const float ScaleFactor = 24.8f;
		private const float ItemScaleFactor = 0.9f;
		/// <summary>
		/// Set once the name has been sent; cleared when the creator hides or Reset is called.
		/// </summary>
		private bool _nameDisplayed;

		public void Dispose()
		{

		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, EntityPainter avatarPainter, Timestep timestep)
		{
			OverlayController overlayController = ClientContext.OverlayController;
			if(!overlayController.CharacterCreator.IsVisible() || overlayController.NativeRenderingSuppressed())
			{
				// Clearing the flag here makes the name be sent again the next time the creator
				// shows.
				_nameDisplayed = false;
				return;
			}

			var painter = avatarPainter as CharacterPainter;
			// Only a CharacterPainter can draw the overlay. This check comes before any state is
			// pushed, so nothing needs popping on this return.
			if(painter == null)
			{
				return;
			}

			graphics.PushRenderState();
			// The old projection is restored at the end; the overlay matrix is the base for every
			// positioned draw below.
			Matrix4F oldMatrix = graphics.GetProjectionMatrix();
			Matrix4F projectionMatrix = graphics.GetOverlayMatrix();

			graphics.PushShader();
			// While a design is loading, the avatar uses a greyed stipple shader. The CC variants
			// are chosen whenever color correction is active.
			if(overlayController.CharacterCreator.LoadingDesign)
			{
				graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "GreyedVoxelOverlayStippleCC" : "GreyedVoxelOverlayStipple"));
			}
			else
			{
				graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			}

			graphics.SetShaderValue("xZBias", -0.15f);


			if(!_nameDisplayed)
			{
				_nameDisplayed = true;
				overlayController.CharacterCreator.SetCharacterDisplayName(avatar.PlayerEntityLogic.DisplayName());
			}

			Vector2I viewPortSize = graphics.GetViewPortSize();
			// Only the Y part sets the avatar scale. For example, factor.Y of 0.5 gives 0.5 /
			// 24.8, about 0.020.
			Vector2F factor = (Constants.MinUIScale * Constants.UIZoomFactor / viewPortSize.ToVector2F());

			float scale = factor.Y / ScaleFactor;

			Vector2F charPos = overlayController.CharacterCreator.GetCharacterPosition();
			// Adding π turns the model half a turn about Up when the creator reports zero
			// rotation.
			double rotation = Math.PI + overlayController.CharacterCreator.GetRotation();


			Vector2F projector = graphics.ScreenPosToProjectionPos(new Vector2F(charPos.X, charPos.Y));
			var localProjection = Matrix4F.CreateTranslation(new Vector3F(projector.X, projector.Y, 0f));
			// Moves the overlay projection to the creator's screen point, so the avatar is drawn
			// there.
			localProjection = Matrix4F.Multiply(projectionMatrix, localProjection);
			graphics.SetProjectionMatrix(ref localProjection);

			var scaleMatrix = Matrix4F.CreateScale(scale);
			scaleMatrix = scaleMatrix.Rotate((float)rotation, Vector3F.Up);
			scaleMatrix = scaleMatrix.Translate(new Vector3F(0f, 0.009f * Constants.UIZoomFactor, -0.2f));
			
			var lookMatrix = scaleMatrix.Multiply(ref matrix);
			
			painter.DrawOverlay(graphics, avatar, ref lookMatrix, timestep);

			if(overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Hair ||
				overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Eyes ||
				overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Clothing)
			{
				// Icons always use the normal overlay shader, even while the avatar is greyed for
				// loading.
				graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));

				// iscale grows with viewport height. For example, a height equal to the
				// threshold's Y with zoom 1 gives 0.9, so a 0.02 slot scale becomes about 0.022.
				float iscale = viewPortSize.Y / Constants.ViewPortScaleThreshold.Y * ItemScaleFactor / Constants.UIZoomFactor;
				// Wall-clock seconds wrapped to one turn, so every icon spins together, one full
				// turn about every 6.28 seconds.
				double xrotation = (DateTime.UtcNow - new DateTime(0)).TotalMilliseconds * 0.001 % (2 * Math.PI);
				if(overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Eyes)
				{
					// For eyes, angles past π are mirrored back (4.0 becomes about 2.28), clamped
					// to [π/4, 3π/4], then turned half a turn. Eye icons therefore swing within a
					// quarter turn instead of spinning.
					double alt = xrotation - Math.PI;
					if(alt > 0)
					{
						xrotation -= alt * 2;
					}
					xrotation = xrotation.Clamp(Math.PI / 4, Math.PI * 3 / 4);
					xrotation += Math.PI;
				}

				if(overlayController.CharacterCreator.CurrentTab != CharacterCreatorController.CharCreatorTab.Clothing)
				{
					Drawable drawable;
					// Hair and eyes share one page offset, while the count comes from the database
					// list of the current tab.
					int baseOffset = overlayController.CharacterCreator.CurrentPageOffset;
					int count = overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Hair ? GameContext.CharacterDesignDatabase.Hairs.Count : GameContext.CharacterDesignDatabase.Eyes.Count;

					for(int i = 0; i < overlayController.CharacterCreator.SlotCount(); i++)
					{
						if (!overlayController.CharacterCreator.IsVisibleSlot(i)) continue;
						// Slots fill in order, so once one runs past the list end, every later
						// slot would too.
						if (i + baseOffset >= count) break;

						Vector2F charLoc = overlayController.CharacterCreator.GetSlotPosition(i);
						float yDiff = (overlayController.CharacterCreator.GetSlotSize(i) / 2.0f).Y;
						// Moves the point by half the slot height, then applies the UI zoom before
						// converting to projection space.
						charLoc = new Vector2F(charLoc.X * Constants.UIZoomFactor, (charLoc.Y + yDiff) * Constants.UIZoomFactor);

						Vector2F loc = graphics.ScreenPosToProjectionPos(charLoc);

						var translationMatrix = Matrix4F.CreateTranslation(new Vector3F(loc.X, loc.Y, 0f));
						translationMatrix = Matrix4F.Multiply(projectionMatrix, translationMatrix);

						// The hovered slot's model is drawn 1.5 times larger.
						float sc = overlayController.CharacterCreator.IsHovering() && overlayController.CharacterCreator.HoverSource() == i ? 0.03f : 0.02f;

						bool showsLoadingModel = false;

						if(overlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Hair)
						{
							// Icons that are still null show the shared loading model. That model
							// also uses a lower Y offset (see showsLoadingModel).
							if(overlayController.CharacterCreator.HairIcons[i + baseOffset] == null)
							{
								drawable = GameContext.CharacterDesignDatabase.LoadingModel;
								showsLoadingModel = true;
							}
							else
							{
								drawable = overlayController.CharacterCreator.HairIcons[i + baseOffset];
							}
						}
						else
						{
							if(overlayController.CharacterCreator.EyeIcons[i + baseOffset] == null)
							{
								drawable = GameContext.CharacterDesignDatabase.LoadingModel;
								showsLoadingModel = true;
							}
							else
							{
								drawable = overlayController.CharacterCreator.EyeIcons[i + baseOffset];
							}
						}

						// Each slot replaces the projection; the saved one is restored after all
						// slots.
						graphics.SetProjectionMatrix(ref translationMatrix);

						scaleMatrix = Matrix4F.CreateScale(sc / iscale);

						scaleMatrix = scaleMatrix.Rotate((float)xrotation, Vector3F.Up);
						// A fixed tilt of 0.35 radians about Left, applied after the spin.
						scaleMatrix = scaleMatrix.Rotate(-0.35f, Vector3F.Left);
						scaleMatrix = scaleMatrix.Translate(new Vector3F(0f, showsLoadingModel ? -0.002f * Constants.UIZoomFactor : 0.003f * Constants.UIZoomFactor, -0.2f));
						var yawMatrix = scaleMatrix.Multiply(ref matrix);
						drawable.Render(graphics, ref yawMatrix);
					}
				}
				else
				{
					for(int i = 0; i < overlayController.CharacterCreator.SlotCount(); i++)
					{
						Drawable drawable;
						bool showsLoadingModel = false;
						// Clothing slots 0 to 3 show shirts, 4 to 7 trousers and 8 onward shoes,
						// each with its own page offset.
						if(i < 4)
						{
							if(i + overlayController.CharacterCreator.ShirtPageOffset >= GameContext.CharacterDesignDatabase.StarterShirts.Count)
							{
								// A missing shirt or trouser only skips its slot, because the
								// later slot groups may still have entries.
								continue;
							}

							if(overlayController.CharacterCreator.ShirtIcons[i + overlayController.CharacterCreator.ShirtPageOffset] == null)
							{
								drawable = GameContext.CharacterDesignDatabase.LoadingModel;
								showsLoadingModel = true;
							}
							else
							{
								drawable = overlayController.CharacterCreator.ShirtIcons[i + overlayController.CharacterCreator.ShirtPageOffset];
							}
						}
						else if(i < 8)
						{
							if(i - 4 + overlayController.CharacterCreator.TrousersPageOffset >= GameContext.CharacterDesignDatabase.StarterTrousers.Count)
							{
								continue;
							}

							if(overlayController.CharacterCreator.TrouserIcons[i - 4 + overlayController.CharacterCreator.TrousersPageOffset] == null)
							{
								drawable = GameContext.CharacterDesignDatabase.LoadingModel;
								showsLoadingModel = true;
							}
							else
							{
								drawable = overlayController.CharacterCreator.TrouserIcons[i - 4 + overlayController.CharacterCreator.TrousersPageOffset];
							}
						}
						else
						{
							if(i - 8 + overlayController.CharacterCreator.ShoesPageOffset >= GameContext.CharacterDesignDatabase.StarterShoes.Count)
							{
								// Shoes are the last group, so the first missing shoe ends the
								// loop.
								break;
							}

							if(overlayController.CharacterCreator.ShoeIcons[i - 8 + overlayController.CharacterCreator.ShoesPageOffset] == null)
							{
								drawable = GameContext.CharacterDesignDatabase.LoadingModel;
								showsLoadingModel = true;
							}
							else
							{
								drawable = overlayController.CharacterCreator.ShoeIcons[i - 8 + overlayController.CharacterCreator.ShoesPageOffset];
							}
						}

						Vector2F charLoc = overlayController.CharacterCreator.GetSlotPosition(i);
						float yDiff = (overlayController.CharacterCreator.GetSlotSize(i)/2.0f).Y;
						charLoc = new Vector2F(charLoc.X * Constants.UIZoomFactor, (charLoc.Y + yDiff) * Constants.UIZoomFactor);
						Vector2F loc = graphics.ScreenPosToProjectionPos(charLoc);

						var translationMatrix = Matrix4F.CreateTranslation(new Vector3F(loc.X, loc.Y, 0f));
						translationMatrix = Matrix4F.Multiply(projectionMatrix, translationMatrix);

						// Same hover rule as the hair and eye slots: 0.03 when hovered, 0.02
						// otherwise.
						float sc = overlayController.CharacterCreator.IsHovering() && overlayController.CharacterCreator.HoverSource() == i ? 0.03f : 0.02f;
						

						graphics.SetProjectionMatrix(ref translationMatrix);

						scaleMatrix = Matrix4F.CreateScale(sc / iscale);

						scaleMatrix = scaleMatrix.Rotate((float)xrotation, Vector3F.Up);
						scaleMatrix = scaleMatrix.Rotate(-0.35f, Vector3F.Left);
						scaleMatrix = scaleMatrix.Translate(new Vector3F(0f, showsLoadingModel ? -0.002f * Constants.UIZoomFactor: 0.003f * Constants.UIZoomFactor, -0.2f));
						var yawMatrix = scaleMatrix.Multiply(ref matrix);
						drawable.Render(graphics, ref yawMatrix);
					}
				}
			}
			// Undoes the setup in reverse order: bias, shader, projection, then render state.
			graphics.SetShaderValue("xZBias", 0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref oldMatrix);
			graphics.PopRenderState();
		}

		public void Reset()
		{
			// Makes the next visible Draw send the display name again.
			_nameDisplayed = false;
		}
	}
}
