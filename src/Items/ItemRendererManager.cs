/*
 * Forwards item rendering to the renderer each item supplies through FetchRenderer, returning
 * early for Item.NullItem. RenderMenuItemWithCount builds a spinning, tilted icon matrix, points
 * the projection at the given screen position, draws the icon and a count above 1, and rethrows
 * any failure with the item's kind and codes attached.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.Items {
    public class ItemRendererManager
	{
		public void RenderInWorldFullSized(Item item, Dornenor.Draw.DeviceContext graphics, ref Matrix4F matrix, bool renderCompact, bool secondary)
		{
			if (item == Item.NullItem)
			{
				return;
			}
			item.FetchRenderer().RenderInWorldFullSized(item, graphics, ref matrix, renderCompact, secondary);
		}

		/// <summary>
		/// Icon-sized world rendering uses the same RenderIcon call as RenderIcon below.
		/// </summary>
		public void RenderInWorldIconSized(Item item, Dornenor.Draw.DeviceContext graphics, ref Matrix4F matrix)
		{
			if (item == Item.NullItem)
			{
				return;
			}
			item.FetchRenderer().RenderIcon(item, graphics, ref matrix);
		}

		public void RenderIcon(Item item, Dornenor.Draw.DeviceContext graphics, ref Matrix4F matrix)
		{
			if (item == Item.NullItem)
			{
				return;
			}
			item.FetchRenderer().RenderIcon(item, graphics, ref matrix);
		}

	    public void Render(Item item, Dornenor.Draw.DeviceContext graphics, ref Matrix4F itemMatix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, Dornenor.Rendering.RenderMode renderMode, bool leftHanded) {
	        if (item == Item.NullItem) {
	            return;
	        }
	        item.FetchRenderer().Render(item, graphics, ref itemMatix, playerPosition, renderOrigin, ref matrix, renderTimestep, animation, animationCycle, renderMode, leftHanded);
	    }

		/// <summary>
		/// A count of 0 draws nothing, the same as Item.NullItem.
		/// </summary>
		public void RenderMenuItemWithCount(Item item, int count, Dornenor.Draw.DeviceContext graphics, Vector2F position, bool uIScaledPosition, bool hovering, ref Matrix4F matrix, float scaleBoost)
		{
			if (item == Item.NullItem || count == 0)
			{
				return;
			}
			try
			{
				// Checked inside the try, so a null item surfaces as the wrapped "Failed to render
				// item" exception.
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				// Elapsed seconds since DateTime(0) taken modulo 2π, so the icon turns one radian
				// per second and repeats every 2π seconds.
				double rotation = ((DateTime.UtcNow - new DateTime(0L)).TotalMilliseconds * 0.001 % 6.2831853071795862);
				float scale = 1f;
				scale += scaleBoost;
				if (hovering)
				{
					scale *= 1.5f;
				}
				scale *= Constants.ItemRenderingScale;
				Vector2I viewPortSize = graphics.GetViewPortSize();
				// Scale is (1 + scaleBoost), times 1.5 when hovering, times ItemRenderingScale and
				// UIZoomFactor, divided by viewport height over ViewPortScaleThreshold.Y; a
				// viewport twice the threshold height halves the icon.
				scale *= Constants.UIZoomFactor / (viewPortSize.Y / Dornenor.Core.Constants.ViewPortScaleThreshold.Y);
				if (uIScaledPosition)
				{
					position *= Constants.UIZoomFactor;
				}
				Vector2F projectionPosition = graphics.ScreenPosToProjectionPos(position);
				Matrix4F projection = Matrix4F.CreateTranslation(new Vector3F(projectionPosition.X, projectionPosition.Y, 0f));
				Matrix4F overlayMatrix = graphics.GetOverlayMatrix();
				projection = Matrix4F.Multiply(overlayMatrix, projection);
				// The device's projection matrix is changed here and is not restored afterwards.
				graphics.SetProjectionMatrix(ref projection);
				Matrix4F iconMatrix = Matrix4F.CreateScale(scale);
				iconMatrix = iconMatrix.Rotate((float)rotation, Vector3F.Up);
				iconMatrix = iconMatrix.Rotate(-0.35f, Vector3F.Left);
				iconMatrix = iconMatrix.Translate(new Vector3F(0f, 0f, -0.2f));
				iconMatrix = iconMatrix.Multiply(ref matrix);
				RenderIcon(item, graphics, ref iconMatrix);
				if (count > 1)
				{
					// Counts of 1 are not drawn, only larger ones.
					ClientContext.OverlayRenderer.TextRenderer.DrawInteger(count, position + new Vector2F((float)Constants.ItemCountOffsetX, (float)Constants.ItemCountOffsetY) * Constants.UIZoomFactor);
				}
			}
			catch (Exception ex)
			{
				// Each detail is read in its own try so a failure while describing the item cannot
				// hide the original exception, which is kept as the inner exception.
				string text = "Failed to render item";
				try
				{
					text = text + " " + item.Kind;
				}
				catch
				{
				}
				try
				{
					if (item.Configuration != null)
					{
						text = text + " " + item.Configuration.Code;
					}
				}
				catch
				{
				}
				try
				{
					TilePlacerItem tilePlacerItem = item as TilePlacerItem;
					if (tilePlacerItem != null)
					{
						text = text + " " + tilePlacerItem.TileConfig.Code;
					}
				}
				catch
				{
				}
				throw new Exception(text, ex);
			}
		}

        public void Dispose() {
        }
    }
}
