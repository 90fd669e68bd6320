// Stand-in for FNA's Microsoft.Xna.Framework.GameWindow: the game's window as an object only. No
// window is opened; the title and client size are kept as set.
using System;

namespace Microsoft.Xna.Framework {
    public class GameWindow {
        private string title = string.Empty;
        private Rectangle clientBounds = new Rectangle(0, 0, 1280, 720);

        public string Title {
            get { return title; }
            set { title = value ?? string.Empty; }
        }

        public Rectangle ClientBounds { get { return clientBounds; } }

        /// <summary>No native window exists, so there is no handle.</summary>
        public IntPtr Handle { get { return IntPtr.Zero; } }

        public event EventHandler<EventArgs> ClientSizeChanged;

        internal void SetClientSize(int width, int height) {
            if (clientBounds.Width == width && clientBounds.Height == height) {
                return;
            }
            clientBounds = new Rectangle(clientBounds.X, clientBounds.Y, width, height);
            if (ClientSizeChanged != null) {
                ClientSizeChanged(this, EventArgs.Empty);
            }
        }
    }
}
