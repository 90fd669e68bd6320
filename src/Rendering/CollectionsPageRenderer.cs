/*
 * Draws the item models in the visible slots of the game menu's collections page. It first tells
 * the page about viewport resizes and has it re-sort and refresh for the avatar. Each slot's item
 * is drawn with a full-colour overlay shader if the avatar has collected it and a greyed stipple
 * shader if not. Render state, shader, projection matrix and the xZBias shader value are put back
 * when drawing ends.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Rendering
{
    internal sealed class CollectionsPageRenderer : IDisposable
    {
        /// <summary>
        /// Starts at the default size, so the first visible frame normally reports a resize.
        /// </summary>
        private Vector2I _prevViewPortSize;

        public void Dispose()
        {
        }

        public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar)
        {
            var overlays = ClientContext.OverlayController;
            if (!overlays.GameMenu.CollectionsPage.IsVisible()) return;

            var viewPort = graphics.GetViewPortSize();
            if (viewPort != _prevViewPortSize)
            {
                _prevViewPortSize = viewPort;
                overlays.GameMenu.CollectionsPage.NotifyViewPortResized();
            }
            
            graphics.PushRenderState();
            // The projection is saved here and restored at the end, so the page leaves the
            // projection as it found it.
            var beforeProjMat = graphics.GetProjectionMatrix();

            graphics.PushShader();
            // The negative z-bias applies to every slot drawn below and is reset to 0 before the
            // shader is popped.
            graphics.SetShaderValue("xZBias", -0.15f);
            overlays.GameMenu.CollectionsPage.SortBasedOnCollectedBy(avatar);
            overlays.GameMenu.CollectionsPage.UpdateDisplayInfo(avatar);

            for (int i = 0; i < overlays.GameMenu.CollectionsPage.SlotCount(); i++)
            {
                // Hidden slots and empty items are skipped. The loop still runs over every slot
                // index.
                if (!overlays.GameMenu.CollectionsPage.IsVisibleSlot(i)) continue;

                var item = overlays.GameMenu.CollectionsPage.GetItem(i);
                if (item == Item.NullItem) continue;

                if (avatar.Collections.ItemCollected(item))
                {
                    // The "CC" shader variants are chosen whenever Constants.ColorCorrectionActive
                    // is set.
                    graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
                }
                else
                {
                    graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "GreyedVoxelOverlayStippleCC" : "GreyedVoxelOverlayStipple"));
                }

                var position = overlays.GameMenu.CollectionsPage.GetSlotPosition(i);
                // Only the slot the page reports as the hover source is drawn highlighted.
                var hover = overlays.GameMenu.CollectionsPage.IsHovering() && overlays.GameMenu.CollectionsPage.HoverSource() == i;
                ClientContext.ItemRendererManager.RenderMenuItemWithCount(item, 1, graphics, position, true, hover, ref matrix, 0f);
            }

            graphics.SetShaderValue("xZBias", 0f);
            graphics.PopShader();
            graphics.SetProjectionMatrix(ref beforeProjMat);
            graphics.PopRenderState();
        }
    }
}
