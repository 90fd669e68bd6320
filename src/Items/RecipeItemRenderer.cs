/*
 * Draws items in hand, as inventory icons and full-sized in the world, substituting a recipe's
 * learnt art when the item is a RecipeItem the local player has already learnt. Each path throws
 * ObjectDisposedException once the renderer is disposed, and Render also throws for a disposed
 * item configuration. Non-recipe items always draw their configured drawable. Recipe items draw
 * only while the client has an overlay controller, and the learnt check is made by passing the
 * item code to the player facade.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Items {
	public class RecipeItemRenderer : ItemRenderer {

		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
			if(_isDisposed) {
				throw new ObjectDisposedException("ItemRenderer");
			}
			if(item.Configuration.Disposed) {
				throw new ObjectDisposedException("ItemConfiguration");
			}

			// Player position relative to the render origin, in single precision; it is the last
			// translation applied, so the item follows the player.
			var getPosition = (playerPosition - renderOrigin).ToVector3F();
			Vector3F itemOffset = item.Configuration.UsageOffset;

			// A left-handed hold mirrors the configured offset across the Z axis; for example, an
			// offset Z of 0.3 becomes -0.3.
			if(leftHanded) itemOffset.Z *= -1f;

			Matrix4F translationMatrix = Matrix4F.CreateTranslation(itemOffset);
			// Composition order is offset, configured rotation, in-hand scale, caller's item
			// matrix, then the player translation; the caller's view matrix is applied after all
			// of these.
			translationMatrix = translationMatrix.Multiply(ref item.Configuration.RotationMatrix).Scale(item.Configuration.InHandScale).Multiply(ref itemMatrix).Translate(getPosition);
			Matrix4F itemTranslatedMatrix = translationMatrix.Multiply(ref matrix);
			RecipeItem asRecipeItem = item as RecipeItem;
			if(asRecipeItem == null) {
				item.Configuration.InHandDrawable.Render(graphics, ref itemTranslatedMatrix);
			} else {
				// Without an overlay controller a recipe item is not drawn at all, not even with
				// its ordinary drawable.
				if(ClientContext.OverlayController != null) {
					if(ClientContext.PlayerFacade.IsRecipeLearnt(item.GetItemCode())) {
						asRecipeItem.GetRecipe().LearntIcon.Render(graphics, ref itemTranslatedMatrix);
					} else {
						item.Configuration.InHandDrawable.Render(graphics, ref itemTranslatedMatrix);
					}
				}
			}
		}

		public override void RenderIcon(Item item, DeviceContext graphics, ref Matrix4F itemMatix) {
			if(_isDisposed) {
				throw new ObjectDisposedException("ItemRenderer");
			}
			RecipeItem asRecipeItem = item as RecipeItem;
			if(asRecipeItem == null) {
				item.Configuration.Icon.Render(graphics, ref itemMatix);
			} else {
				if(ClientContext.OverlayController != null) {
					if(ClientContext.PlayerFacade.IsRecipeLearnt(item.GetItemCode())) {
						asRecipeItem.GetRecipe().LearntIcon.Render(graphics, ref itemMatix);
					} else {
						item.Configuration.Icon.Render(graphics, ref itemMatix);
					}
				}
			}
		}

		public override void RenderInWorldFullSized(Item item, DeviceContext graphics, ref Matrix4F matrix, bool compact, bool secondary) {
			if(_isDisposed) {
				throw new ObjectDisposedException("ItemRenderer");
			}

			RecipeItem asRecipeItem = item as RecipeItem;

			if(asRecipeItem == null) {
				// The compact flag picks the compact drawable over the icon, and the learnt branch
				// below makes the same choice between the recipe's two learnt icons.
				if(compact) {
					item.Configuration.CompactDrawable.Render(graphics, ref matrix);
				} else {
					item.Configuration.Icon.Render(graphics, ref matrix);
				}
			} else {
				if(ClientContext.OverlayController != null) {
					if(ClientContext.PlayerFacade.IsRecipeLearnt(item.GetItemCode())) {
						if(compact) {
							asRecipeItem.GetRecipe().LearntIconCompact.Render(graphics, ref matrix);
						} else {
							asRecipeItem.GetRecipe().LearntIcon.Render(graphics, ref matrix);
						}
					} else {
						if(compact) {
							item.Configuration.CompactDrawable.Render(graphics, ref matrix);
						} else {
							item.Configuration.Icon.Render(graphics, ref matrix);
						}
					}
				}
			}
		}
	}
}
