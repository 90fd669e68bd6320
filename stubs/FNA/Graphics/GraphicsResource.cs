// Stand-in for FNA's Microsoft.Xna.Framework.Graphics.GraphicsResource: the base of every device
// object (name, tag, owning device, disposal).
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public abstract class GraphicsResource : IDisposable {
        /// <summary>
        /// The device is only stored here, while FNA also registers the resource with it, so that
        /// disposing the device disposes the resource too.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }

        public event EventHandler<EventArgs> Disposing;

        ~GraphicsResource() {
            Dispose(false);
        }

        public void Dispose() {
            if (IsDisposed) {
                return;
            }
            if (Disposing != null) {
                Disposing(this, EventArgs.Empty);
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            IsDisposed = true;
        }

        public override string ToString() {
            return string.IsNullOrEmpty(Name) ? base.ToString() : Name;
        }

        internal void AssertNotDisposed() {
            if (IsDisposed) {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
