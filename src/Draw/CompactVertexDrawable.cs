/*
 * Holds voxel vertices in 8-byte compact form (byte position plus color) and uploads them to the
 * GPU when first needed. Render calls RenderPrepare on first use, which allocates a GPU vertex
 * reference from the vertex range, passing Lighting and Emissive along, and may then drop the CPU
 * array. The same range can be copied or transformed into new drawables, serialized raw or
 * LZ4-compressed, or expanded into full VoxelVertex values. A VerticesCount of -1 marks a disposed
 * instance, checked by RenderPrepare and the compile and serialize methods.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using LZ4Net;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using static Dornenor.Allocator;
using Dornenor.Rendering.VertexStorage;
using Color = Microsoft.Xna.Framework.Color;
using Matrix = Microsoft.Xna.Framework.Matrix;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Vector4 = Microsoft.Xna.Framework.Vector4;

namespace Dornenor.Draw
{
	public sealed class CompactVertexDrawable : Drawable
	{
		/// <summary>
		/// Read only when the GPU buffer is allocated and by CompileToVoxelVertexArray, which
		/// copies both values into every vertex.
		/// </summary>
		public RootedColor Lighting = RootedColor.White;
		public RootedColor Emissive = RootedColor.Black;
		internal CompactVoxelVertex[] Vertices;
		internal int VerticesCount;
		internal int VerticesOffset;
		/// <summary>
		/// Null until RenderPrepare allocates it, and null again after ResetContext. While it is
		/// set, Render draws from it and ignores Vertices.
		/// </summary>
		internal VertexReference VertexBuffer;
		/// <summary>
		/// When set, the CPU array is dropped right after a successful upload.
		/// </summary>
		public bool MoveToGpu;
		/// <summary>
		/// True when Vertices came from CompactVoxelVertexAllocator and must be released back to
		/// it.
		/// </summary>
		public bool CompactVertexDrawableAllocator;
		/// <summary>
		/// Selects the AllocateSkipDynamic path and makes RenderPrepare report false until every
		/// long-lived heap in the buffer chain is Ready.
		/// </summary>
		public bool SkipDynamic;
		public bool LineList;

		/// <summary>
		/// A null array passes only when offset and count are both zero, as for the shared empty
		/// instance; otherwise offset + count must fit inside the array.
		/// </summary>
		internal CompactVertexDrawable(CompactVoxelVertex[] vertices, int offset, int verticesCount)
		{
			if (verticesCount < 0)
				throw new ArgumentOutOfRangeException("verticesCount");
			if (offset < 0)
				throw new ArgumentOutOfRangeException("offset");
			if (offset + verticesCount > (vertices == null ? 0 : vertices.Length))
				throw new ArgumentOutOfRangeException("vertices");

			Vertices = vertices;
			VerticesOffset = offset;
			VerticesCount = verticesCount;
		}

		/// <summary>
		/// Takes the whole array without checks, so vertices must not be null.
		/// </summary>
		internal CompactVertexDrawable(CompactVoxelVertex[] vertices)
		{
			Vertices = vertices;
			VerticesOffset = 0;
			VerticesCount = vertices.Length;
		}

		/// <summary>
		/// Without a GPU buffer, a non-empty drawable is prepared first. Once prepare succeeds
		/// VertexBuffer is set, so the recursive call draws from it and goes no deeper. If prepare
		/// fails, nothing is drawn this time, and empty drawables never draw.
		/// </summary>
		public override void Render(DeviceContext context, ref Matrix4F matrix)
		{
			if (VertexBuffer != null)
			{
				if(LineList)
					context.DrawVertexReferenceLineList(ref matrix, VertexBuffer);
				else
					context.DrawVertexReference(ref matrix, VertexBuffer);
			}
			else
			{
				if (VerticesCount != 0 && RenderPrepare(context))
					Render(context, ref matrix);
			}
		}

		/// <summary>
		/// Returns false when the GPU allocation comes back null, so a later call tries again, and
		/// also while a SkipDynamic buffer's heaps are still not ready.
		/// </summary>
		public override bool RenderPrepare(DeviceContext context)
		{
			if (VerticesCount == -1)
			{
				throw new ObjectDisposedException("CompactVertexDrawable");
			}

			if (VerticesCount == 0)
			{
				return true;
			}

			if (VertexBuffer == null)
			{
                if (SkipDynamic)
                    VertexBuffer = ClientContext.GpuResources.AllocateSkipDynamic(context.Graphics.GraphicsDevice, Vertices, VerticesOffset, VerticesCount, Lighting, Emissive);
                else
                    VertexBuffer = ClientContext.GpuResources.Allocate(context.Graphics.GraphicsDevice, Vertices, VerticesOffset, VerticesCount, Lighting, Emissive);

				if (VertexBuffer == null)
				{
					return false;
				}

				// From here on Vertices is null while VerticesCount keeps its value, so only the
				// GPU buffer holds the geometry.
				if (MoveToGpu)
				{
					if (CompactVertexDrawableAllocator)
					{
						CompactVoxelVertexAllocator.Release(ref Vertices);
						CompactVertexDrawableAllocator = false;
					}
					Vertices = null;
				}
			}

            if (SkipDynamic)
            {
                for (var i = VertexBuffer; i != null; i = i.Chain)
                {
                    if (i.LongLivedVertexStorageHeap != null && !i.LongLivedVertexStorageHeap.Ready)
                    {
                        return false;
                    }
                }
            }

		    return true;
		}

		/// <summary>
		/// Treats the range as quads of four vertices. Throws if the count is not a multiple of
		/// four or if any two corners of one quad share a position.
		/// </summary>
		private void EnsureNonEmpty()
		{
			if ((VerticesCount % 4) != 0)
			{
				throw new Exception();
			}
			for (var i = 0; i < VerticesCount; i += 4)
			{
				if (Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 1].Position ||
				    Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 2].Position ||
				    Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 3].Position ||
				    Vertices[i + VerticesOffset + 1].Position == Vertices[i + VerticesOffset + 2].Position ||
				    Vertices[i + VerticesOffset + 1].Position == Vertices[i + VerticesOffset + 3].Position ||
				    Vertices[i + VerticesOffset + 2].Position == Vertices[i + VerticesOffset + 3].Position)
				{
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Writes the constant 9, then the vertex count, then the raw 8-byte image of each vertex;
		/// an empty drawable writes only the two numbers. CompactVertexDrawableFromStream begins
		/// reading at the count, not at the 9.
		/// </summary>
		public override unsafe void WriteToStream(MemoryStream stream)
		{
			if (VerticesCount == -1)
			{
				throw new ObjectDisposedException("CompactVertexDrawable");
			}
			stream.WriteVlq(9);
			stream.WriteVlq(VerticesCount);

			if (VerticesCount == 0)
			{
				return;
			}

			fixed (CompactVoxelVertex* p = &Vertices[VerticesOffset])
			{
				stream.WriteBinary(p, VerticesCount * sizeof(CompactVoxelVertex));
			}
		}

		/// <summary>
		/// Frees only the GPU buffer. Vertices is kept, so if it is still present the next
		/// RenderPrepare uploads it again.
		/// </summary>
		public override void ResetContext()
		{
			if (VertexBuffer != null)
				ClientContext.GpuResources.Release(ref VertexBuffer);

			VertexBuffer = null;
		}

		private void ValidateGarbage()
		{
			if (VertexBuffer != null)
			{
				throw new Exception();
			}
		}

		/// <summary>
		/// With disposing false, a GPU buffer that is still attached throws, so ResetContext must
		/// run before the object is abandoned. With disposing true, a pooled array goes back to its
		/// allocator and the count becomes -1. When Vertices is already null, as after a MoveToGpu
		/// upload, the count and offset are left as they were.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposing)
				ValidateGarbage();
			if (disposing)
			{
				ResetContext();

				if (Vertices != null)
				{
					if (CompactVertexDrawableAllocator)
					{
						CompactVoxelVertexAllocator.Release(ref Vertices);
					}

					Vertices = null;
					VerticesCount = -1;
					VerticesOffset = -1;
					VertexBuffer = null;
					CompactVertexDrawableAllocator = false;
				}
			}
		}

		/// <summary>
		/// Copies only the live range into a new, unpooled array that starts at offset 0.
		/// </summary>
		public override Drawable Compile()
		{
			if (VerticesCount == -1)
				throw new ObjectDisposedException("VertexDrawable");
			var newverts = new CompactVoxelVertex[VerticesCount];
			for (var i = 0; i != VerticesCount; i++)
				newverts[i] = Vertices[VerticesOffset + i];
			return new CompactVertexDrawable(newverts, 0, VerticesCount);
		}

		/// <summary>
		/// Applies the matrix as an affine transform on row vectors (x*M11 + y*M21 + z*M31 + M41,
		/// and likewise for y and z), keeping W and the color. Each coordinate is packed back into
		/// a byte through Byte4, so transformed positions must stay within a byte's range.
		/// </summary>
		public Drawable Compile(Matrix4F matrix)
		{
			if (VerticesCount == -1)
				throw new ObjectDisposedException("VertexDrawable");
			var newverts = new CompactVoxelVertex[VerticesCount];
			for (var i = 0; i != VerticesCount; i++)
			{
				var original = Vertices[VerticesOffset + i];
				Vector4 pos = original.Position.ToVector4();
				float posAx = pos.X * matrix.M11 +
				              pos.Y * matrix.M21 +
				              pos.Z * matrix.M31 + matrix.M41;
				float posAy = pos.X * matrix.M12 +
				              pos.Y * matrix.M22 +
				              pos.Z * matrix.M32 + matrix.M42;
				float posAz = pos.X * matrix.M13 +
				              pos.Y * matrix.M23 +
				              pos.Z * matrix.M33 + matrix.M43;
				newverts[i] = new CompactVoxelVertex(
					new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(posAx, posAy, posAz, pos.W),
					original.Color);
			}
			return new CompactVertexDrawable(newverts, 0, VerticesCount);
		}

		public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff)
		{
			if (VerticesCount == -1)
				throw new ObjectDisposedException("VertexDrawable");
			builder.Append(this, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
		}

		/// <summary>
		/// Reads what CompressedWriteToStream writes: a 4-byte native-order int giving the
		/// uncompressed size, then the LZ4 data. A length of 0 returns the shared empty instance.
		/// The size must be a positive multiple of 8; for example, 80 gives 10 vertices.
		/// </summary>
		public static unsafe CompactVertexDrawable InstanceFromCompressedStream(byte[] compressedData, int offset, int length)
		{
		    if (length == 0)
		    {
                return DefaultDrawableAllocator.NullCompactVertexDrawable;
            }

			if (length < 4)
				throw new Exception();
			if (compressedData == null || offset < 0 || offset > compressedData.Length - length)
				throw new ArgumentOutOfRangeException("offset");
			int uncompressedLength;
			fixed (byte* a = &compressedData[offset])
				uncompressedLength = *((int*)a);
			if (uncompressedLength <= 0 || uncompressedLength % sizeof (CompactVoxelVertex) != 0)
				throw new Exception();
			length -= 4;
			offset += 4;
			var count = uncompressedLength/sizeof (CompactVoxelVertex);
			var result = new CompactVoxelVertex[count];
			fixed (byte* a = &compressedData[offset])
			fixed (CompactVoxelVertex* target = result)
				LZ4Codec.Decode32(a, length, (byte*)target, uncompressedLength);
			return new CompactVertexDrawable(result, 0, count);
		}

		/// <summary>
		/// Appends a 4-byte uncompressed size and the LZ4 data at the current position and leaves
		/// the position just past them. An empty drawable writes nothing, which
		/// InstanceFromCompressedStream reads back as length 0. The stream is first grown to the
		/// worst-case size so the encoder can write straight into the array from GetBuffer, then
		/// cut to the real size, so anything past the starting position is lost.
		/// </summary>
		public unsafe void CompressedWriteToStream(MemoryStream stream, bool highCompression)
		{
			if (VerticesCount == -1)
				throw new ObjectDisposedException("CompactVertexDrawable");
			if (VerticesCount == 0)
				return;
			var bytes = VerticesCount*sizeof (CompactVoxelVertex);
			var maximumCompressedLength = LZ4Codec.MaximumOutputLength(bytes);
			stream.SetLength(stream.Position + maximumCompressedLength + 4);
			var data = stream.GetBuffer();
			var position = (int)stream.Seek(0, SeekOrigin.Current);
			fixed (byte* p = &data[position])
				*((int*)p) = bytes;
			int compressedLength;
			fixed (CompactVoxelVertex* source = &Vertices[VerticesOffset])
			fixed (byte* target = &data[position + 4])
			{
				// The encoder context comes from a pool and is released right after the call.
				var context = LZ4EncodeContextAllocator.Allocate();
				if (highCompression)
					compressedLength = LZ4Codec.Encode32HC(context, (byte*)source, target, bytes, maximumCompressedLength);
				else
					compressedLength = LZ4Codec.Encode32(context, (byte*) source, target, bytes, maximumCompressedLength);
				LZ4EncodeContextAllocator.Release(ref context);
			}
			stream.SetLength(stream.Position + compressedLength + 4);
			stream.Position += compressedLength + 4;
		}

		/// <summary>
		/// Expands each compact vertex into a VoxelVertex by copying a template that already holds
		/// Lighting and Emissive, after overwriting its position and color.
		/// </summary>
		public unsafe VoxelVertex[] CompileToVoxelVertexArray()
		{
			var result = new VoxelVertex[VerticesCount];
			fixed (CompactVoxelVertex* fp = &Vertices[VerticesOffset])
			fixed (VoxelVertex* tp = &result[0])
			{
				var source = fp;
				var target = tp;
				var skeleton = new VoxelVertex
				{
					Lighting = Lighting,
					Emissive = Emissive
				};
				var length = VerticesCount;
				while (length > 0)
				{
					skeleton.Position = source->Position;
					skeleton.Color = source->Color;
					*target = skeleton;
					length--;
					source++;
					target++;
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Exactly 8 bytes with no padding, with position at offset 0 and color at offset 4, matching
	/// the declaration built in the static constructor. The raw and compressed stream formats
	/// depend on this size.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
	public struct CompactVoxelVertex : IVertexType, IEquatable<CompactVoxelVertex>
	{
		[FieldOffset(0)]
		public Microsoft.Xna.Framework.Graphics.PackedVector.Byte4 Position;

		[FieldOffset(4)]
		public Color Color;

		public static readonly VertexDeclaration VertexDeclaration;

		public CompactVoxelVertex(Microsoft.Xna.Framework.Graphics.PackedVector.Byte4 position, Color color)
		{
			Position = position;
			Color = color;
		}

		VertexDeclaration IVertexType.VertexDeclaration
		{
			get { return VertexDeclaration; }
		}

		public static bool operator ==(CompactVoxelVertex left, CompactVoxelVertex right)
		{
			return left.Position == right.Position && left.Color == right.Color;
		}

		public static bool operator !=(CompactVoxelVertex left, CompactVoxelVertex right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Uses only Position, which agrees with Equals, since equal vertices always have equal
		/// positions.
		/// </summary>
		public override int GetHashCode()
		{
			return Position.GetHashCode();
		}

		public bool Equals(CompactVoxelVertex other)
		{
			return Position == other.Position && Color == other.Color;
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append("{Position:");
			sb.Append(Position);
			sb.Append(" Color:");
			sb.Append(Color);
			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// Requires the exact type, so a boxed value of any other type is never equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || obj.GetType() != typeof(CompactVoxelVertex))
				return false;
			return (CompactVoxelVertex)obj == this;
		}

		static CompactVoxelVertex()
		{
			VertexDeclaration = new VertexDeclaration(new[]
			{
				new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 0),
				new VertexElement(4, VertexElementFormat.Color, VertexElementUsage.Color, 0)
			})
				{
					Name = "CompactVoxelVertex.VertexDeclaration"
				};
		}
	}
}
