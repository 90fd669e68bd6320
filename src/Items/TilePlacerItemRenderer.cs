/*
 * Draws a tile-placing item's icon in hand. When the item has a TilePlacementComponent, its
 * offset, rotation and scale are used. Otherwise the defaults are no offset, a -1.57 radian
 * rotation about Z and the default in-hand scale constant. While the undock animation plays, the
 * icon is drawn with a stipple shader. That shader is pushed before drawing and popped after, so
 * the previous shader is restored.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Items
{
	public sealed class TilePlacerItemRenderer : ItemRenderer
	{
		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin,
				ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded)
		{
			var iconPosition = (playerPosition - renderOrigin).ToVector3F();
			var undocking = animation.Contains("dornenor.animation.UndockItem");

			if (undocking) {
				graphics.PushShader();
				graphics.SetShader(graphics.GetShader("FatQuadMeshStipple"));
			}

			var shrink = MathHelper.Clamp(1.0f - item.Configuration.IconScale, 0.65f, 1.0f);
			var placeComponent = item.Configuration.Components.GetOrDefault<TilePlacementComponent>();

			var offset = placeComponent == null ? Vector3F.Zero : placeComponent.InHandOffset;
			// Left-handed use mirrors the offset's Z.
			if(leftHanded) offset.Z *= -1.0f;
			var rotation = placeComponent == null ? Matrix4F.CreateRotationZ(-1.57f) : placeComponent.InHandRotationMatrix;
			double scale = placeComponent == null ? Constants.TilePlaceItemInhandDefaultScale : placeComponent.InHandScale;

			Matrix4F m;
			// The offset is scaled by the same factor as the icon, so it grows with it. Offset Z
			// 0.5 with shrink 0.8 and scale 2 moves the icon by 0.8.
			m = Matrix4F.CreateScale(shrink * (float)scale);
			m = m.Multiply(ref rotation);
			m = m.Translate(offset * shrink * (float)scale);
			m = m.Multiply(ref itemMatrix);
			m = m.Translate(iconPosition);
			m = m.Multiply(ref matrix);
			item.Configuration.Icon.Render(graphics, ref m);

			if (undocking) {
				graphics.PopShader();
			}
		}
	}
}
