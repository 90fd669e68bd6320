/*
 * Draws the active recipe's product item, with its count, over the open recipe book using the
 * voxel overlay shader. Each call does nothing unless the book is open and native rendering is not
 * suppressed. When the viewport size changes it notifies the book. It then pushes render state and
 * shader, draws the item, and restores projection, shader and state in reverse order.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;

namespace Dornenor.Rendering {
	sealed class RecipeBookRenderer : IDisposable {
		Vector2I _prevViewPortSize;

		const float ItemScaleBoost = 0.35f;

		public void Dispose() {

		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			OverlayController overlayController = ClientContext.OverlayController;
			if (!overlayController.GameMenu.RecipeBook.IsOpen() || overlayController.NativeRenderingSuppressed()) {
				return;
			}

			Vector2I viewPortSize = graphics.GetViewPortSize();
			// _prevViewPortSize starts at the struct default, so the first drawn frame sends a
			// resize notification unless the viewport equals that default.
			if (viewPortSize != _prevViewPortSize) {
				_prevViewPortSize = viewPortSize;
				overlayController.GameMenu.RecipeBook.NotifyViewPortResized();
			}

			graphics.PushRenderState();

			// Saved so the projection can be put back after the item draw, alongside the shader
			// and render-state pops.
			Matrix4F originalProjection = graphics.GetProjectionMatrix();

			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(
				Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			// The negative z-bias applies only to the item draw and is reset to 0 before the
			// shader is popped.
			graphics.SetShaderValue("xZBias", -0.15f);


			RecipeBookController recipeBook = overlayController.GameMenu.RecipeBook;

			Items.Item itemToDraw = recipeBook.GetActiveRecipeProduct();
			int count = recipeBook.GetActiveRecipeProductCount();

			// NullItem means there is nothing to draw, but state and shader are still pushed and
			// popped.
			if (itemToDraw != Items.Item.NullItem) {
				ClientContext.ItemRendererManager.RenderMenuItemWithCount(itemToDraw, count, graphics, recipeBook.ActiveRecipeProductOffset(), true, false, ref matrix, ItemScaleBoost);
			}

			graphics.SetShaderValue("xZBias", 0.0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjection);
			graphics.PopRenderState();
		}
	}
}
