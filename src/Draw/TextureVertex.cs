/*
 * Defines a 24-byte vertex made of position, packed color and texture coordinate, laid out
 * explicitly so its memory matches the VertexDeclaration the graphics device reads. Equality
 * compares all three fields, while hashing uses the position only.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;

namespace Dornenor.Draw {
	/// <summary>
	/// The offsets 0, 12 and 16 must stay in step with the VertexElement offsets below; changing
	/// one without the other makes the device read the wrong bytes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 24)]
	public struct TextureVertex : IVertexType, IEquatable<TextureVertex> {

		[FieldOffset(0)]
		public Vector3F Position;

		[FieldOffset(12)]
		public Color Color;

		[FieldOffset(16)]
		public Vector2F Texture;

		public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
			new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
		) {
			Name = "TextureVertex.VertexDeclaration"
		};

		VertexDeclaration IVertexType.VertexDeclaration {
			get {
				return VertexDeclaration;
			}
		}
		
		public TextureVertex(Vector3F position, Color color, Vector2F texture) {
			this.Position = position;
			this.Color = color;
			this.Texture = texture;
		}

		public static bool operator ==(TextureVertex left, TextureVertex right) {
			return left.Position == right.Position && left.Color == right.Color && left.Texture == right.Texture;
		}

		public static bool operator !=(TextureVertex left, TextureVertex right) {
			return !(left == right);
		}

		/// <summary>
		/// Hashing on position alone agrees with equality, since equal vertices have equal
		/// positions; vertices that differ only in color or texture share a hash.
		/// </summary>
		public override int GetHashCode() {
			return this.Position.GetHashCode();
		}

		public bool Equals(TextureVertex other) {
			return this.Position == other.Position && this.Color == other.Color && this.Texture == other.Texture;
		}

		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("{Position:");
			sb.Append(this.Position.ToString());
			sb.Append(" Color:");
			sb.Append(this.Color.ToString());
			sb.Append(" TextureCoordinate:");
			sb.Append(this.Texture.ToString());
			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// Only a boxed TextureVertex can compare equal; null or a value of any other type returns
		/// false.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj == null || obj.GetType() != typeof(TextureVertex)) {
				return false;
			}
			return this == (TextureVertex) obj;
		}

	}
}
