/*
 * Hosts one widget tree loaded from a resource and draws it as an overlay. Load must run before
 * Draw, because it creates both the widget and the SpriteBatch. UpdateBounds supplies the area,
 * and each Draw re-resolves the layout against that area before drawing.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor.UserInterface {
	public class WidgetWindow {
		private Widget _widget;
		private readonly Rectangle _scissor = new Rectangle(0, 0, int.MaxValue, int.MaxValue);
		private Vector2I _topLeft;
		private Vector2I _bottomRight;
		private SpriteBatch _spriteBatch;

		public void UpdateBounds(Vector2I topLeft, Vector2I bottomRight) {
			_topLeft = topLeft;
			_bottomRight = bottomRight;
		}

		public void Draw(DeviceContext context) {
			_widget.Resolve(_topLeft, _bottomRight);
			// Render state is pushed before the shader and batch settings change and popped
			// afterwards, so the caller's state comes back.
			context.PushRenderState();
			context.SetShader(context.GetShader(Constants.ColorCorrectionActive ? "OverlayCC" : "Overlay"));
			_spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.AnisotropicClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
			_widget.Draw(context, _spriteBatch, _scissor);
			_spriteBatch.End();
			context.PopRenderState();
		}
		
		public void Update() {
		}

		public void Dispose() {
			if (_widget != null) {
				_widget.Dispose();
				_widget = null;
			}
		}

		public void Load(DeviceContext context, string resource) {
			var builder = new WidgetLoader();
			var config = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
			_widget = builder.Load(context, config);
			_spriteBatch = new SpriteBatch(context.Graphics.GraphicsDevice);
		}
	}
}
