/*
 * Draws integers as rows of digit images cut from the texture "font1", using a sprite batch.
 * DrawInteger only queues a number and its position. Draw, called later, sets up the batch and
 * digit regions if needed, then empties the queue so each queued number is drawn once. When the
 * device context reports a refresh, the batch is dropped and rebuilt.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;

namespace Dornenor.Rendering {
	public class TextRenderer {

		/// <summary>
		/// Ten equal-width columns of the font texture, indexed by digit value 0 to 9.
		/// </summary>
		private Rectangle[] _fontRegions;
		private Texture2D _fontTexture;
		private SpriteBatch _batch;
		private int _contextRevision;
		private const int RegionCount = 10;
		private const int KerningDivider = 2;
		/// <summary>
		/// When set, each digit is drawn at half its texture size times UIZoomFactor instead of at
		/// its texture size.
		/// </summary>
		private readonly bool _useScale;
		/// <summary>
		/// An int has at most ten decimal digits, so the 20 entries are never all filled and the
		/// break below never ends a number early.
		/// </summary>
		private readonly int[] _intCache = new int[20];
		private readonly Queue<IntegerDrawCall> _drawCalls = new Queue<IntegerDrawCall>();
		public TextRenderer(bool useScale) {
			_useScale = useScale;
		}
		public void Draw(DeviceContext graphics) {
			// After a context refresh the old batch is disposed and nulled, which makes Init
			// recreate it and reload the texture and regions.
			if (graphics.CheckContextRefresh(ref _contextRevision)) {
				if (_batch != null) {
					_batch.Dispose();
					_batch = null;
				}
			}
			Init(graphics);

			graphics.PushRenderState();
			graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "OverlayCC" : "Overlay"));

			_batch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.AnisotropicClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);

			while (_drawCalls.Count > 0) {
				IntegerDrawCall call = _drawCalls.Dequeue();
				int num = call.Num;
				int index = 0;
				// Takes digits least significant first; 305 fills 5,0,3. Zero yields the single digit
				// 0, and a negative number gives negative remainders, which are not
				// valid region indexes.
				do {
					_intCache[index++] = num % RegionCount;
					num /= RegionCount;
					if (_intCache.Length == index) {
						break;
					}
				} while (num != 0);
				int offset = 0;

				// Reads the digits back most significant first. Each digit advances by half its
				// drawn width, so neighbours overlap: a 200-pixel texture gives 20-pixel regions,
				// so unscaled digits are 20 wide and placed 10 apart. At zoom 1 scaled digits are
				// 10 wide and 5 apart, and the height is halved with integer division, so 25
				// becomes 12.
				for (int i = index - 1; i >= 0; i--) {
					Rectangle rect = _fontRegions[_intCache[i]];
					Vector2F location = call.Location;
					if (_useScale) {
						Vector2 position = (location + new Vector2F((rect.Width / 2f * Constants.UIZoomFactor / KerningDivider) * (offset++), 0.0f)).ToVector2();
						Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y,
							(int)(rect.Width / 2f * Constants.UIZoomFactor), (int)(rect.Height / 2 * Constants.UIZoomFactor));
						_batch.Draw(_fontTexture, rectangle, rect, Color.White);
					}
					else {
						Vector2 position = (location + new Vector2F((rect.Width / KerningDivider) * (offset++), 0.0f)).ToVector2();
						Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y, rect.Width, rect.Height);
						_batch.Draw(_fontTexture, rectangle, rect, Color.White);
					}
				}
			}
			_batch.End();
			graphics.PopRenderState();
		}

		public void DrawInteger(int num, Vector2F location) {
			_drawCalls.Enqueue(new IntegerDrawCall(num, location));
		}

		private void Init(DeviceContext graphics) {
			if (_batch != null) return;
			_batch = new SpriteBatch(graphics.Graphics.GraphicsDevice);
			_fontTexture = graphics.GetTexture("font1");
			_fontRegions = new Rectangle[RegionCount];
			int step = _fontTexture.Width / RegionCount;
			for (int i = 0; i < RegionCount; i++) {
				_fontRegions[i] = new Rectangle(step * i, 0, step, _fontTexture.Height);
			}
		}
	}
	internal struct IntegerDrawCall {
		public int Num;
		public Vector2F Location;

		public IntegerDrawCall(int num, Vector2F location) {
			Num = num;
			Location = location;
		}
	}
}
