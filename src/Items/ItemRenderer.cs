/*
 * Default renderer that draws an item from the drawables in its Configuration: in hand, as an
 * inventory icon, or full-sized in the world. Subclasses can override any of these or
 * ReadyRenderer, which returns this renderer unchanged. After Dispose, every draw method throws
 * ObjectDisposedException.
 */
using System;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    public class ItemRenderer : IDisposable
    {
        protected bool _isDisposed = false;

        public virtual ItemRenderer ReadyRenderer(Item item)
        {
            return this;
        }

        /// <summary>
        /// Composes the in-hand transform in a fixed order: usage offset, configured rotation,
        /// in-hand scale, the caller's itemMatrix, the player's offset from the render origin, and
        /// finally matrix. Reordering these products changes where the item appears.
        /// </summary>
        public virtual void Render(Item item, DeviceContext graphics,
            ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin,
            ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle,
            RenderMode renderMode, bool leftHanded)
        {
            if (_isDisposed) throw new ObjectDisposedException("ItemRenderer");

            // Unlike the other draw methods, this one also refuses a configuration that has been
            // disposed.
            if (item.Configuration.Disposed) throw new ObjectDisposedException("ItemConfiguration");

            // Rendering is relative to renderOrigin. For example, a player at (10,0,0) with origin
            // (8,0,0) gives (2,0,0).
            var relativePosition = (playerPosition - renderOrigin).ToVector3F();
            var itemOffset = item.Configuration.UsageOffset;
            if (leftHanded)
            {
                // A left-handed grip mirrors the offset across Z.
                itemOffset.Z *= -1.0f;
            }
            Matrix4F finalMatrix;
            var tempMatrix = Matrix4F.CreateTranslation(itemOffset);
            tempMatrix = tempMatrix.Multiply(ref item.Configuration.RotationMatrix);
            tempMatrix = tempMatrix.Scale(item.Configuration.InHandScale);
            tempMatrix = tempMatrix.Multiply(ref itemMatrix);
            tempMatrix = tempMatrix.Translate(relativePosition);
            finalMatrix = tempMatrix.Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref finalMatrix);
        }

        public virtual void RenderIcon(Item item, DeviceContext graphics, ref Matrix4F itemMatix)
        {
            if (_isDisposed) throw new ObjectDisposedException("ItemRenderer");

            item.Configuration.Icon.Render(graphics, ref itemMatix);
        }

        public virtual void RenderInWorldFullSized(Item item, DeviceContext graphics, ref Matrix4F matrix,
            bool compact, bool secondary)
        {
            if (_isDisposed) throw new ObjectDisposedException("ItemRenderer");
            // Compact mode always uses CompactDrawable, whatever the secondary flag says.
            if (compact)
                item.Configuration.CompactDrawable.Render(graphics, ref matrix);
            else
            {
                // A secondary request falls back to the normal icon when no secondary icon is
                // configured.
                if(secondary && item.Configuration.SecondaryIcon != null)
                    item.Configuration.SecondaryIcon.Render(graphics, ref matrix);
                else
                    item.Configuration.Icon.Render(graphics, ref matrix);
            }

        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only records disposal so that later draws throw; subclasses can override this to release
        /// their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _isDisposed = true;
        }
    }
}
