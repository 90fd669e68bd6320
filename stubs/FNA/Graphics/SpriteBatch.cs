// Stand-in for FNA's Microsoft.Xna.Framework.Graphics.SpriteBatch: Begin/End pairing and the
// states given to Begin are kept and checked as FNA does; the sprites themselves draw nothing.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public class SpriteBatch : GraphicsResource {
        private bool beginCalled;

        public SpriteBatch(GraphicsDevice graphicsDevice) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice", "The GraphicsDevice must not be null when creating new resources.");
            }
            GraphicsDevice = graphicsDevice;
        }

        public SpriteSortMode SortMode { get; private set; }
        public BlendState BlendState { get; private set; }
        public SamplerState SamplerState { get; private set; }
        public DepthStencilState DepthStencilState { get; private set; }
        public RasterizerState RasterizerState { get; private set; }
        public Effect Effect { get; private set; }
        public Matrix TransformMatrix { get; private set; }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) {
            Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, null, Matrix.Identity);
        }

        /// <summary>Null states take XNA's defaults. In Immediate mode they are set on the device at once.</summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformationMatrix) {
            if (beginCalled) {
                throw new InvalidOperationException("Begin has been called before calling End after the last call to Begin. Begin cannot be called again until End has been successfully called.");
            }
            beginCalled = true;
            SortMode = sortMode;
            BlendState = blendState ?? BlendState.AlphaBlend;
            SamplerState = samplerState ?? SamplerState.LinearClamp;
            DepthStencilState = depthStencilState ?? DepthStencilState.None;
            RasterizerState = rasterizerState ?? RasterizerState.CullCounterClockwise;
            Effect = effect;
            TransformMatrix = transformationMatrix;
            if (sortMode == SpriteSortMode.Immediate) {
                ApplyStates();
            }
        }

        public void End() {
            if (!beginCalled) {
                throw new InvalidOperationException("End was called, but Begin has not yet been called. You must call Begin successfully before you can call End.");
            }
            beginCalled = false;
            if (SortMode != SpriteSortMode.Immediate) {
                ApplyStates();
            }
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) {
            CheckDraw(texture);
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) {
            CheckDraw(texture);
        }

        private void CheckDraw(Texture2D texture) {
            if (texture == null) {
                throw new ArgumentNullException("texture");
            }
            if (!beginCalled) {
                throw new InvalidOperationException("Draw was called, but Begin has not yet been called. Begin must be called successfully before you can call Draw.");
            }
        }

        /// <summary>
        /// Sets only these four states, while FNA's batch also binds its own vertex and index
        /// buffers to the device and applies its sprite effect with the transform matrix. Effect
        /// and TransformMatrix are kept but have no effect in this stub.
        /// </summary>
        private void ApplyStates() {
            GraphicsDevice.BlendState = BlendState;
            GraphicsDevice.DepthStencilState = DepthStencilState;
            GraphicsDevice.RasterizerState = RasterizerState;
            GraphicsDevice.SamplerStates[0] = SamplerState;
        }
    }
}
