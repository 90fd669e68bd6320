// Stand-in for FNA's Microsoft.Xna.Framework.Graphics.OcclusionQuery. Nothing is rasterised, so
// a query completes as soon as it ends and counts no pixels.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    /// <summary>
    /// Tracks only Begin/End pairing; IsComplete turns true once End runs, whereas FNA asks the
    /// GPU.
    /// </summary>
    public class OcclusionQuery : GraphicsResource {
        private bool inBeginEndPair;
        private bool ended;

        public OcclusionQuery(GraphicsDevice graphicsDevice) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            GraphicsDevice = graphicsDevice;
        }

        public bool IsComplete {
            get { return ended; }
        }

        public void Begin() {
            if (inBeginEndPair) {
                throw new InvalidOperationException("End() must be called before calling Begin()");
            }
            inBeginEndPair = true;
            ended = false;
        }

        public void End() {
            if (!inBeginEndPair) {
                throw new InvalidOperationException("Begin() must be called before calling End()");
            }
            inBeginEndPair = false;
            ended = true;
        }
    }
}
