/*
 * A UI element tree that reads its position, anchoring and size limits from a config blob, lays
 * itself out in two passes and draws a background texture. Resolve first runs ResolveMinimum,
 * which walks parts and children depth-first to compute absolute Lower and Upper extents. It then
 * runs ResolvePlacement, which walks them again to fix each realized rectangle inside the parent's
 * corners. Children may be redirected to a ContainerPart's list. Resolve, Build, Dispose and the
 * Children getter throw once Dispose has run.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Draw;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor.UserInterface {
	public class Widget {
		private List<Widget> _children = new List<Widget>();
		public List<Widget> Parts = new List<Widget>();

		/// <summary>
		/// When set, Children returns this part's children, so children loaded from config land
		/// inside that part.
		/// </summary>
		public Widget ContainerPart;

		public List<Widget> Children {
			get {
				if (IsDisposed) {
					throw new ObjectDisposedException("Widget");
				}
				return ContainerPart != null ? ContainerPart.Children : _children;
			}
		}

		public Vector2I RelativePosition { get; set; }
		public bool AnchorTop { get; set; }
		public bool AnchorBottom { get; set; }
		public bool AnchorLeft { get; set; }
		public bool AnchorRight { get; set; }
		public Vector2I MinimumSize { get; set; }
		public Vector2I MaximumSize { get; set; }
		
		public string Background { get; set; }
		public TextureMode TextureMode { get; set; }
		public bool IsDisposed { get; set; }
		public Vector2I RealizedPositionTopLeft { get; set; }
		public Vector2I RealizedPositionBottomRight { get; set; }
		public Rectangle RealizedRect { get; set; }
		/// <summary>
		/// Absolute bottom-right extents written by ResolveMinimum: the smallest corner this widget
		/// and its descendants need, and the largest allowed.
		/// </summary>
		public Vector2I Lower { get; set; }
		public Vector2I Upper { get; set; }

		public void Resolve(Vector2I topLeft, Vector2I bottomRight) {
			if (IsDisposed) {
				throw new ObjectDisposedException("Widget");
			}
			// The order matters because ResolvePlacement reads the Lower and Upper values that
			// ResolveMinimum has just written.
			ResolveMinimum(topLeft);
			ResolvePlacement(topLeft, bottomRight);
		}

		protected virtual void ResolvePlacement(Vector2I topLeft, Vector2I bottomRight) {
			// The corner is at least the parent's bottom-right and at least Lower; only an axis
			// anchored on both sides is capped by Upper.
			var minimum = Vector2I.Max(bottomRight, Lower);
			var upperBounds = Vector2I.Min(Vector2I.Max(bottomRight, Lower), Upper);
			var upper = minimum;
			if (AnchorLeft && AnchorRight) {
				upper.X = upperBounds.X;
			}
			if (AnchorTop && AnchorBottom) {
				upper.Y = upperBounds.Y;
			}
			
			var actualTopLeft = topLeft + RelativePosition;
			// Right-only anchoring moves the left edge by the gap between the capped and uncapped
			// corner, which is zero or negative.
			if (AnchorRight && !AnchorLeft) {
				actualTopLeft.X += upperBounds.X - upper.X;
			}
			if (AnchorBottom && !AnchorTop) {
				actualTopLeft.Y += upperBounds.Y - upper.Y;
			}
			RealizedPositionTopLeft = actualTopLeft;
			RealizedPositionBottomRight = upper;
			RealizedRect = new Rectangle(RealizedPositionTopLeft.X, RealizedPositionTopLeft.Y, RealizedPositionBottomRight.X - RealizedPositionTopLeft.X, RealizedPositionBottomRight.Y - RealizedPositionTopLeft.Y);
			
			foreach (var part in Parts) {
				part.ResolvePlacement(actualTopLeft, upper);
			}

			foreach (var child in Children) {
				child.ResolvePlacement(actualTopLeft, upper);
			}
		}

		protected virtual void ResolveMinimum(Vector2I topLeft) {
			var actualMaximum = Vector2I.Max(MinimumSize, MaximumSize);
			var actualPosition = topLeft + RelativePosition;
			// For example topLeft (0,0), RelativePosition (10,20) and MinimumSize (64,32) give
			// Lower (74,52).
			Lower = actualPosition + MinimumSize;
			// An int.MaxValue axis means unbounded and stays int.MaxValue rather than being offset
			// by the position, which would overflow.
			if (actualMaximum == Vector2I.MaxValue) {
				Upper = Vector2I.MaxValue;
			} else {
				Upper = new Vector2I(actualMaximum.X == int.MaxValue ? int.MaxValue : actualPosition.X + actualMaximum.X, actualMaximum.Y == int.MaxValue ? int.MaxValue : actualPosition.Y + actualMaximum.Y);
			}

			// Descendants can only enlarge these extents, so a widget always covers what its parts
			// and children need.
			foreach (var part in Parts) {
				part.ResolveMinimum(actualPosition);
				Lower = Vector2I.Max(Lower, part.Lower);
				Upper = Vector2I.Max(Upper, part.Upper);
			}
			
			foreach (var child in Children) {
				child.ResolveMinimum(actualPosition);
				Lower = Vector2I.Max(Lower, child.Lower);
				Upper = Vector2I.Max(Upper, child.Upper);
			}
			
			Upper = Vector2I.Max(Lower, Upper);
		}

		
		public void Build(DeviceContext context, Blob config, WidgetLoader widgetLoader) {
			if (IsDisposed) {
				throw new ObjectDisposedException("Widget");
			}
			
			// The anchor flags come from substring tests on one string, so "top left" sets two
			// flags and "all" sets all four.
			RelativePosition = new Vector2I((int)config.GetLong("left", 0), (int)config.GetLong("top", 0));
			AnchorTop = config.GetString("anchor", "").Contains("top");
			AnchorBottom = config.GetString("anchor", "").Contains("bottom");
			AnchorLeft = config.GetString("anchor", "").Contains("left");
			AnchorRight = config.GetString("anchor", "").Contains("right");
			
			if (config.GetString("anchor", "") == "all") {
				AnchorLeft = AnchorRight = AnchorTop = AnchorBottom = true;
			}
			MinimumSize = Vector2I.Zero;
			// Anchored axes default to an unbounded maximum and others to zero, so an unanchored
			// widget grows only to its minimum.
			MaximumSize = new Vector2I(AnchorLeft || AnchorRight ? int.MaxValue : 0, AnchorTop || AnchorBottom ? int.MaxValue : 0);

			if (config.Contains("texture")) {
				Background = config.GetString("texture");
				var texture = context.GetTexture(Background);
				MinimumSize = Vector2I.Max(MinimumSize, new Vector2I(texture.Width, texture.Height));
			}

			if (config.Contains("textureMode")) {
				if(!Enum.TryParse(config.GetString("textureMode"), true, out TextureMode textureMode)) {
					throw new Exception("Failed to parse textureMode: " + config.GetString("textureMode"));
				}
				TextureMode = textureMode;
			}
			// width and height fix both limits, then the min and max keys override single bounds;
			// a 64x32 texture with anchor "left right" and no size keys ends with minimum (64,32)
			// and maximum (int.MaxValue,32).
			MinimumSize = new Vector2I((int)config.GetLong("width", MinimumSize.X), (int)config.GetLong("height", MinimumSize.Y));
			MaximumSize = new Vector2I((int)config.GetLong("width", MaximumSize.X), (int)config.GetLong("height", MaximumSize.Y));
			
			MinimumSize = new Vector2I((int)config.GetLong("minWidth", MinimumSize.X), (int)config.GetLong("minHeight", MinimumSize.Y));
			MaximumSize = new Vector2I((int)config.GetLong("maxWidth", MaximumSize.X), (int)config.GetLong("maxHeight", MaximumSize.Y));
			
			MaximumSize = Vector2I.Max(MaximumSize, MinimumSize);
		}

		public void Dispose() {
			// A second call throws, and afterwards Parts and the child list are null.
			if (IsDisposed) {
				throw new ObjectDisposedException("Widget");
			}
			if (Parts != null) {
				foreach (var part in Parts) {
					part.Dispose();
				}
				Parts = null;
			}
			if (_children != null) {
				foreach (var child in _children) {
					child.Dispose();
				}
				_children = null;
			}
			IsDisposed = true;
		}
		
		public void Draw(DeviceContext context, SpriteBatch spriteBatch, Rectangle scissor) {
			if (Background != null) {
				var texture = context.GetTexture(Background);
				var source = new Rectangle(0, 0, texture.Width, texture.Height);
				var realRect = RealizedRect;
				// Crops the source to the element's aspect ratio around the texture center; a
				// 200x100 texture in a 100x100 rect gives newWidth 100, x 50, source
				// (50,0,100,100).
				if (TextureMode == TextureMode.CenteredFit) {
					if (realRect.Height > 0 && realRect.Width > 0 && texture.Width > 0 && texture.Height > 0) {
						var textureRatio = (double)texture.Width / texture.Height;
						var elementRatio = (double)RealizedRect.Width / RealizedRect.Height;
						if (textureRatio > elementRatio) {
							var newWidth = (int)Math.Ceiling(elementRatio * texture.Height);
							var x = (texture.Width - newWidth) / 2;
							source = new Rectangle(x, 0, newWidth, texture.Height);
						} else {
							var newHeight = (int)Math.Ceiling(texture.Width / elementRatio);
							var y = (texture.Height - newHeight) / 2;
							source = new Rectangle(0, y, texture.Width, newHeight);
						}
					}
				}
				spriteBatch.Draw(texture, realRect, source, Color.White);
			}
			
			// Children are drawn before parts, so parts end up on top.
			foreach (var child in _children) {
				child.Draw(context, spriteBatch, scissor);
			}
			
			foreach (var part in Parts) {
				part.Draw(context, spriteBatch, scissor);
			}
		}
	}
}
