/*
 * Draws the item's icon at the player's position relative to the render origin. It applies a
 * uniform scale, then the item matrix, then that translation, then the outer matrix. The scale is
 * twice (1 − IconScale) clamped to 0.65–1, so IconScale 0.2 gives 0.8 and a scale of 1.6.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Items
{
	internal sealed class MassFillerItemRenderer : ItemRenderer
	{
		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin,
				ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded)
		{
			var iconPosition = (playerPosition - renderOrigin).ToVector3F();
			var shrink = MathHelper.Clamp(1.0f - item.Configuration.IconScale, 0.65f, 1.0f);
			Matrix4F m;
			m = Matrix4F.CreateScale(shrink * 2.0f);
			m = m.Multiply(ref itemMatrix);
			m = m.Translate(iconPosition);
			m = m.Multiply(ref matrix);
			item.Configuration.Icon.Render(graphics, ref m);
		}
	}
}
