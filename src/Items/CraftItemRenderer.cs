/*
 * Draws CraftItems held in the hand, as inventory icons and full-sized in the world. Each path
 * draws the item itself first, then calls RenderContains, which stacks the contained items on top
 * of it by adding up their RenderHeight offsets. Child items are drawn through the shared item
 * renderer manager in secondary mode, so nested contents are drawn recursively.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Items
{
    public sealed class CraftItemRenderer : ItemRenderer
    {
        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded)
        {
            // Shifts from the render origin to the player, keeping the world offset as small
            // single-precision values.
            var offset = (playerPosition - renderOrigin).ToVector3F();
            var ci = (CraftItem)item;
            var additionalOffset = item.Configuration.UsageOffset;
            // Mirrors the usage offset across Z so a left-handed hold is symmetric with a
            // right-handed one.
            if(leftHanded)
                additionalOffset.Z *= -1;
            // The transforms are composed left to right: usage offset, configured rotation,
            // in-hand scale, then the hand matrix, the player offset and the caller's matrix.
            var i = Matrix4F.CreateTranslation(additionalOffset);
            i = i * item.Configuration.RotationMatrix;
            i = i.Scale(item.Configuration.InHandScale);
            i = i * itemMatrix * Matrix4F.CreateTranslation(offset) * matrix;
            // With a zero offset, inverseOffset in InnerRender is the identity, and the
            // non-compact, non-secondary flags select InHandDrawable.
            this.InnerRender(ci, graphics, ref i, Vector3F.Zero, false, false);
        }

        public override void RenderIcon(Item item, DeviceContext graphics, ref Matrix4F itemMatix)
        {
            var ci = (CraftItem)item;
            item.Configuration.Icon.Render(graphics, ref itemMatix);
            RenderContains(ci, graphics, ref itemMatix, false);
        }

        public override void RenderInWorldFullSized(Item item, DeviceContext graphics, ref Matrix4F matrix, bool compact, bool secondary)
        {
            if (compact)
                item.Configuration.CompactDrawable.Render(graphics, ref matrix);
            else if (secondary && item.Configuration.SecondaryIcon != null)
                item.Configuration.SecondaryIcon.Render(graphics, ref matrix);
            else
            {
                item.Configuration.Icon.Render(graphics, ref matrix);
            }
            RenderContains(item as CraftItem, graphics, ref matrix, compact);
        }
        
        private void InnerRender(CraftItem item, DeviceContext graphics, ref Matrix4F matrix, Vector3F additionalOffset, bool compact, bool secondary)
        {
            if (compact)
                item.Configuration.CompactDrawable.Render(graphics, ref matrix);
            else if (secondary && item.Configuration.SecondaryIcon != null)
                item.Configuration.SecondaryIcon.Render(graphics, ref matrix);
            else
            {
                Matrix4F rotation,
                    inverseOffset = Matrix4F.CreateTranslation(-additionalOffset);
                Matrix4F.Multiply(ref inverseOffset, ref matrix, out rotation);
                item.Configuration.InHandDrawable.Render(graphics, ref rotation);
            }
            RenderContains(item, graphics, ref matrix, compact);
        }

        /// <summary>
        /// Child k is translated by the parent's RenderHeight plus the RenderHeights of the
        /// children before it. Example: with a parent height of (0,1,0) and a first child of
        /// (0,0.5,0), the first child is drawn at (0,1,0) and the second at (0,1.5,0).
        /// </summary>
        private void RenderContains(CraftItem item, DeviceContext graphics, ref Matrix4F matrix, bool compact)
        {
            if (item.HasContains())
            {
                var offset = item.Configuration.RenderHeight;
                var heightOffset = Matrix4F.Identity;
                foreach (var contains in item.Contains)
                {
                    heightOffset.M41 = offset.X;
                    heightOffset.M42 = offset.Y;
                    heightOffset.M43 = offset.Z;
                    offset += contains.Configuration.RenderHeight;
                    Matrix4F transform;
                    Matrix4F.Multiply(ref heightOffset, ref matrix, out transform);
                    // Passing secondary as true lets each child use its SecondaryIcon when it has
                    // one, and this call also draws that child's own contents.
                    ClientContext.ItemRendererManager.RenderInWorldFullSized(contains, graphics, ref transform, compact, true);
                }
            }
        }
    }
}
