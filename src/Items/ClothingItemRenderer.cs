/*
 * Renders clothing items in the hand, as icons and full-sized in the world. It falls back to the
 * character design database's loading model when the needed drawable is missing. The in-hand
 * matrix is rebuilt on every call from the item configuration, so no state is cached between
 * frames.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Items {
	internal sealed class ClothingItemRenderer : ItemRenderer {
		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
			var model = item.Configuration.InHandDrawable ?? GameContext.CharacterDesignDatabase.LoadingModel;

			var position = (playerPosition - renderOrigin).ToVector3F();
			var usageOffset = item.Configuration.UsageOffset;
			// For the left hand, the usage offset is mirrored by negating Z.
			if (leftHanded) {
				usageOffset.Z *= -1;
			}

			// The matrix chain is: translate by the usage offset, rotate, scale to in-hand size,
			// apply the item matrix, move by the player's offset from the render origin, then
			// apply the outer matrix.
			var resultMatrix = Matrix4F.CreateTranslation(usageOffset)
				.Multiply(ref item.Configuration.RotationMatrix)
				.Scale(item.Configuration.InHandScale)
				.Multiply(ref itemMatix)
				.Translate(position)
				.Multiply(ref matrix);
			model.Render(graphics, ref resultMatrix);
		}

		public override void RenderIcon(Item item, DeviceContext graphics, ref Matrix4F itemMatix) {
			Drawable model = item.Configuration.Icon ?? GameContext.CharacterDesignDatabase.LoadingModel;
			model.Render(graphics, ref itemMatix);
		}

		public override void RenderInWorldFullSized(Item item, DeviceContext graphics, ref Matrix4F matrix, bool compact, bool secondary) {
			// A missing icon selects the loading model, shrunk by CompactDrawableScalingFactor
			// when compact. CompactDrawable is used only when an icon exists. SecondaryIcon is
			// used only when it is requested and present; otherwise the normal icon is drawn.
			if (item.Configuration.Icon == null) {
				var model = GameContext.CharacterDesignDatabase.LoadingModel;
				if (compact) model = model.Scale(Constants.CompactDrawableScalingFactor);
				model.Render(graphics, ref matrix);
			} else if (compact) {
				item.Configuration.CompactDrawable.Render(graphics, ref matrix);
			} else {
				if (secondary && item.Configuration.SecondaryIcon != null) {
					item.Configuration.SecondaryIcon.Render(graphics, ref matrix);
				} else {
					item.Configuration.Icon.Render(graphics, ref matrix);
				}
			}
		}
	}

}
