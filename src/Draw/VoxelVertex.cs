/*
 * Defines the 16-byte voxel vertex: a packed byte position, a color, and lighting and emissive
 * values, exposed to the graphics device as one Byte4 and three colors. The Quad code reads the
 * position as integer coordinates and the color's alpha as the face code produced by
 * EncodeFaceAsAlpha. Equality compares all four fields, while hashing uses only the position.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Dornenor.Draw {
	/// <summary>
	/// Each field takes four bytes at the offsets the declaration below repeats; the two must be
	/// kept in step.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 16)]
	public struct VoxelVertex : IVertexType, IEquatable<VoxelVertex> {

		[FieldOffset(0)]
		public Byte4 Position;

		[FieldOffset(4)]
		public Color Color;

		[FieldOffset(8)]
		public RootedColor Lighting;

		[FieldOffset(12)]
		public RootedColor Emissive;

		/// <summary>
		/// Lighting and emissive are bound as color usages 1 and 2, alongside the base color at
		/// usage 0, so each reaches the vertex stage as its own color input.
		/// </summary>
		public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
			new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 0),
			new VertexElement(4, VertexElementFormat.Color, VertexElementUsage.Color, 0),
			new VertexElement(8, VertexElementFormat.Color, VertexElementUsage.Color, 1),
			new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 2)
		) {
			Name = "VoxelVertex.VertexDeclaration"
		};

		VertexDeclaration IVertexType.VertexDeclaration {
			get {
				return VertexDeclaration;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public VoxelVertex(Byte4 position, Color color, RootedColor lighting, RootedColor emissive) {
			this.Position = position;
			this.Color = color;
			this.Lighting = lighting;
			this.Emissive = emissive;
		}

		public static bool operator ==(VoxelVertex left, VoxelVertex right) {
			return left.Position == right.Position && left.Color == right.Color && left.Lighting == right.Lighting && left.Emissive == right.Emissive;
		}

		public static bool operator !=(VoxelVertex left, VoxelVertex right) {
			return !(left == right);
		}

		/// <summary>
		/// Position-only hashing agrees with equality; vertices at the same position but with
		/// different colors or lighting collide.
		/// </summary>
		public override int GetHashCode() {
			return this.Position.GetHashCode();
		}

		public bool Equals(VoxelVertex other) {
			return this.Position == other.Position && this.Color == other.Color && this.Lighting == other.Lighting && this.Emissive == other.Emissive;
		}

		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("{Position:");
			sb.Append(this.Position.ToString());
			sb.Append(" Color:");
			sb.Append(this.Color.ToString());
			sb.Append(" Lighting:");
			sb.Append(this.Lighting.ToString());
			sb.Append(" Emissive:");
			sb.Append(this.Emissive.ToString());
			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// Only a boxed VoxelVertex can compare equal; null or a value of any other type returns
		/// false.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj == null || obj.GetType() != typeof(VoxelVertex)) {
				return false;
			}
			return this == (VoxelVertex) obj;
		}

	}
}
