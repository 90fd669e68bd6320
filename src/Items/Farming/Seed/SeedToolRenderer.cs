/*
 * Draws a seed item in the hand as its plant's model, placed by the plant's usage offset and
 * rotation.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Items.Farming.Seed {
	internal sealed class SeedToolRenderer : ItemRenderer {
		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
			// Items other than seeds are not drawn.
			if (!(item is SeedTool seedTool)) return;
			var plant = seedTool.Plant;
			var offset = plant.UsageOffset;
			// For the left hand the offset is mirrored on Z, so an offset of (0.1, 0, 0.2) becomes
			// (0.1, 0, -0.2).
			if (leftHanded) offset.Z *= -1f;
			// Applied in this order: the offset, the plant's rotation, the item matrix, then a
			// shift by the player's position relative to the render origin.
			var drawMatrix = Matrix4F.CreateTranslation(offset).Multiply(ref plant.RotationMatrix).Multiply(ref itemMatrix).Translate((playerPosition - renderOrigin).ToVector3F());
			var suitMatrix = drawMatrix.Multiply(ref matrix);

			var model = plant.InHandDrawable;
			model.Render(graphics, ref suitMatrix);
		}
	}
}
