/*
 * Turns voxel vertex streams into Quad records and back, with per-quad helpers for merging,
 * sizing, neighbour tests and color sampling. ConvertToQuads reads vertices four at a time into a
 * caller-supplied Quad array. Each Quad constructor rotates its corners so that A is the
 * component-wise smallest corner, then derives the edge directions, face and depth.
 * ConvertFromQuads and CompactConvertFromQuads emit four vertices for each quad not flagged Done,
 * and choose per quad whether to rotate the vertex order by one. Record pools the uint lists used
 * as buckets, recycling list objects and returning their buffers to Allocator.UIntAllocator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Draw {
	
	public unsafe sealed partial class QuadConverter {

		/// <summary>
		/// Reusable bucket storage: six face buckets plus a map of depth buckets, each a
		/// Lyst&lt;uint&gt; bound to a buffer of MaxCapacity entries from Allocator.UIntAllocator.
		/// Prepare must run before AllocateLyst or ClearDepthBuckets, because it sets MaxCapacity
		/// and creates DepthBuckets. Teardown returns the face bucket buffers and the buffers of
		/// every list held in DepthBuckets.
		/// </summary>
		public class Record {
			/// <summary>
			/// Element count of every buffer bound by Prepare and AllocateLyst; each Prepare call
			/// resets it.
			/// </summary>
			public int MaxCapacity;

			public Int32Map<Lyst<uint>> DepthBuckets;

			public readonly Wrapper<Lyst<uint>>[] FaceBuckets = new Wrapper<Lyst<uint>>[6];
			/// <summary>
			/// Lists whose buffers ClearDepthBuckets has already released, kept so that
			/// AllocateLyst can rebind them instead of creating new ones.
			/// </summary>
			public readonly Queue<Lyst<uint>> _buffer = new Queue<Lyst<uint>>();

			public void Prepare(int bucketMaxCapacity) {
				this.MaxCapacity = bucketMaxCapacity;

				// The map is created on the first Prepare only, sized by that call's capacity;
				// later calls reuse it even when the capacity differs.
				if (this.DepthBuckets == null) {
					this.DepthBuckets = new Int32Map<Lyst<uint>>(bucketMaxCapacity);
				}

				for (var i = 0; i < FaceBuckets.Length; i++) {
					// A list object is created once per slot and kept across Prepare/Teardown
					// cycles; only its buffer is replaced.
					if (FaceBuckets[i].Value == null) {
						FaceBuckets[i] = new Wrapper<Lyst<uint>>(new Lyst<uint>());
					}
					FaceBuckets[i].Value.BindFixedBuffer(Allocator.UIntAllocator.AllocateDirty(MaxCapacity));
				}
			}

			public void Teardown() {
				this.ClearDepthBuckets();
				for (var i = 0; i < this.FaceBuckets.Length; i++) {
					// The list hands back its buffer, which goes to the allocator; the list object
					// itself stays in FaceBuckets for the next Prepare.
					var buffer = this.FaceBuckets[i].Value.ReleaseFixedBuffer();
					Allocator.UIntAllocator.Release(ref buffer);
				}
			}
			
			public void ClearDepthBuckets() {

				// Buffers go back to the allocator while their list objects move to _buffer. The
				// map is cleared only after the loop, so it is not changed while it is being
				// enumerated.
				foreach (var bucket in this.DepthBuckets) {
					var buffer = bucket.Value.ReleaseFixedBuffer();
					Allocator.UIntAllocator.Release(ref buffer);
					this._buffer.Enqueue(bucket.Value);
				}

				this.DepthBuckets.Clear();
			}

			public Lyst<uint> AllocateLyst() {
				Lyst<uint> result;
				// Reuses a recycled list when one exists and otherwise creates one; either way the
				// list gets a new buffer of MaxCapacity, so Prepare must have set that value
				// first.
				if (this._buffer.Count > 0) {
					result = this._buffer.Dequeue();
				} else {
					result = new Lyst<uint>();
				}
				result.BindFixedBuffer(Allocator.UIntAllocator.AllocateDirty(MaxCapacity));
				return result;
			}

		}

		/// <summary>
		/// Writes one Quad per group of four vertices, starting at VerticesOffset. Writes go
		/// through a pinned pointer without bounds checks, so quadsp must have room for every quad
		/// the loop produces.
		/// </summary>
		public static void ConvertToQuads(VertexDrawable input, Quad[] quadsp) {
			fixed (Quad* quads = quadsp) {
				var quadCount = input.VerticesCount / 4;
				var quadIndex = 0;
				for (var i = 0; i < input.VerticesCount; ) {
					var quad = new Quad(
						input.Vertices[input.VerticesOffset + i + 0],
						input.Vertices[input.VerticesOffset + i + 1],
						input.Vertices[input.VerticesOffset + i + 2],
						input.Vertices[input.VerticesOffset + i + 3]
					);
					quads[quadIndex++] = quad;
					i += 4;
				}

				// The counts match only when VerticesCount is a multiple of four. With 10 vertices
				// the loop builds quads at 0, 4 and 8, giving 3 quads against an expected 2, so
				// the method throws.
				if (quadIndex != quadCount) {
					throw new Exception(
						"Expected exactly " + quadCount.ToString(CultureInfo.InvariantCulture) +
						" quads, got " + quadIndex.ToString(CultureInfo.InvariantCulture)
					);
				}
			}
		}

		/// <summary>
		/// Same walk as the VertexDrawable overload, but each quad is built from compact vertices,
		/// whose corners get white lighting and black emissive.
		/// </summary>
		public static void ConvertToQuads(CompactVertexDrawable input, Quad[] quads) {
			fixed (Quad* qd = quads) {
				var quadCount = input.VerticesCount / 4;
				var quadIndex = 0;
				for (var i = 0; i < input.VerticesCount; ) {
					var quad = new Quad(
						input.Vertices[input.VerticesOffset + i + 0],
						input.Vertices[input.VerticesOffset + i + 1],
						input.Vertices[input.VerticesOffset + i + 2],
						input.Vertices[input.VerticesOffset + i + 3]
					);
					qd[quadIndex++] = quad;
					i += 4;
				}

				if (quadIndex != quadCount) {
					throw new Exception(
						"Expected exactly " + quadCount.ToString(CultureInfo.InvariantCulture) +
						" quads, got " + quadIndex.ToString(CultureInfo.InvariantCulture)
					);
				}
			}
		}

		/// <summary>
		/// Builds a VertexDrawable from the quads in quads[0..quadCount) that are not flagged Done,
		/// four vertices each in corner order A, B, C, D, then rotates some groups by one vertex
		/// according to their colors. It runs three passes: count, copy, rotate. The copy and
		/// rotate passes skip the same Done quads, so after addressIndex is reset, the rotate pass
		/// lands on the same four slots each quad was copied to.
		/// </summary>
		public static VertexDrawable ConvertFromQuads(Quad[] quads, int quadCount) {
			var addressCount = 0;
			// Counting first lets the vertex buffer be allocated at its exact size; when every
			// quad is Done, addressCount stays 0.
			for (var i = 0; i < quadCount; i++) {
				if (quads[i].Done) {
					continue;
				}
				addressCount += 4;
			}
			var addresses = Allocator.VoxelVertexAllocator.AllocateDirty(addressCount);
			var addressIndex = 0;
			for (var i = 0; i < quadCount; i++) {
				var quad = quads[i];
				if (quads[i].Done) {
					continue;
				}
				// If a corner shares A's position with B or D, the edge has collapsed, and the
				// conversion throws.
				if (quad.A.Vpct.Position == quad.B.Vpct.Position || quad.A.Vpct.Position == quad.D.Vpct.Position) {
					throw new Exception();
				}
				addresses[addressIndex++] = quad.A.Vpct;
				addresses[addressIndex++] = quad.B.Vpct;
				addresses[addressIndex++] = quad.C.Vpct;
				addresses[addressIndex++] = quad.D.Vpct;
			}
			addressIndex = 0;

			var index = false;
			for (var i = 0; i < quadCount; i++) {
				var quad = quads[i];
				if (quads[i].Done) {
					continue;
				}

				// m is the mean of the four corner colors, taken as the midpoint of the A–B and
				// C–D midpoints.
				var m = ColorMath.LerpSrgbColor(
					ColorMath.LerpSrgbColor(quad.A.Vpct.Color, quad.B.Vpct.Color, 0.5f),
					ColorMath.LerpSrgbColor(quad.C.Vpct.Color, quad.D.Vpct.Color, 0.5f),
					0.5f
				);
				var da = ColorMath.SrgbColorDistance(quad.A.Vpct.Color, m);
				var dbb = ColorMath.SrgbColorDistance(quad.B.Vpct.Color, m);
				var dc = ColorMath.SrgbColorDistance(quad.C.Vpct.Color, m);
				var dd = ColorMath.SrgbColorDistance(quad.D.Vpct.Color, m);
				// max is the color distance of whichever corner lies farthest from that mean.
				var max = Math.Max(Math.Max(da, dbb), Math.Max(dc, dd));

				// A quad is rotated when its farthest corner is B or D; a tie between A or C and B
				// or D also counts as B or D. When all four colors are equal, max is 0 and the
				// choice alternates instead: index starts false, so a run of flat quads goes
				// unrotated, rotated, unrotated, and so on.
				var flip = max > 0f ? (max == dbb || max == dd) : index;

				// Setting index to the opposite of this quad's choice makes the next flat quad
				// take the other option, including after a quad whose choice came from its colors.
				index = !flip;

				var ia = addressIndex++;
				var ib = addressIndex++;
				var ic = addressIndex++;
				var id = addressIndex++;
				// Rotation turns A, B, C, D into B, C, D, A; the group keeps the same four
				// vertices, and only its starting corner moves.
				if (flip) {
					var ra = addresses[ia];
					var rb = addresses[ib];
					var rc = addresses[ic];
					var rd = addresses[id];
					addresses[ia] = rb;
					addresses[ib] = rc;
					addresses[ic] = rd;
					addresses[id] = ra;
				}
			}

			var result = VertexDrawable.Allocate(
				addresses,
				0,
				addressCount,
				true
			);

			VertexDrawableFaceMarker.MarkFaces(result);

			return result;
		}

		/// <summary>
		/// Same three passes as ConvertFromQuads, but writes compact vertices built from each
		/// corner's position and color only, so lighting and emissive are dropped.
		/// </summary>
		public static CompactVertexDrawable CompactConvertFromQuads(Quad[] quads, int quadCount) {
			var addressCount = 0;
			for (var i = 0; i < quadCount; i++) {
				if (quads[i].Done) {
					continue;
				}
				addressCount += 4;
			}
			var addresses = Allocator.CompactVoxelVertexAllocator.AllocateDirty(addressCount);
			var addressIndex = 0;
			for (var i = 0; i < quadCount; i++) {
				var quad = quads[i];
				if (quads[i].Done) {
					continue;
				}
				if (quad.A.Vpct.Position == quad.B.Vpct.Position || quad.A.Vpct.Position == quad.D.Vpct.Position) {
					throw new Exception();
				}
				addresses[addressIndex++] = new CompactVoxelVertex(quad.A.Vpct.Position, quad.A.Vpct.Color);
				addresses[addressIndex++] = new CompactVoxelVertex(quad.B.Vpct.Position, quad.B.Vpct.Color);
				addresses[addressIndex++] = new CompactVoxelVertex(quad.C.Vpct.Position, quad.C.Vpct.Color);
				addresses[addressIndex++] = new CompactVoxelVertex(quad.D.Vpct.Position, quad.D.Vpct.Color);
			}
			addressIndex = 0;

			var index = false;
			for (var i = 0; i < quadCount; i++) {
				var quad = quads[i];
				if (quads[i].Done) {
					continue;
				}

				var m = ColorMath.LerpSrgbColor(
					ColorMath.LerpSrgbColor(quad.A.Vpct.Color, quad.B.Vpct.Color, 0.5f),
					ColorMath.LerpSrgbColor(quad.C.Vpct.Color, quad.D.Vpct.Color, 0.5f),
					0.5f
				);
				var da = ColorMath.SrgbColorDistance(quad.A.Vpct.Color, m);
				var dbb = ColorMath.SrgbColorDistance(quad.B.Vpct.Color, m);
				var dc = ColorMath.SrgbColorDistance(quad.C.Vpct.Color, m);
				var dd = ColorMath.SrgbColorDistance(quad.D.Vpct.Color, m);
				var max = Math.Max(Math.Max(da, dbb), Math.Max(dc, dd));

				var flip = max > 0f ? (max == dbb || max == dd) : index;

				index = !flip;

				var ia = addressIndex++;
				var ib = addressIndex++;
				var ic = addressIndex++;
				var id = addressIndex++;
				if (flip) {
					var ra = addresses[ia];
					var rb = addresses[ib];
					var rc = addresses[ic];
					var rd = addresses[id];
					addresses[ia] = rb;
					addresses[ib] = rc;
					addresses[ic] = rd;
					addresses[id] = ra;
				}
			}

			var result = new CompactVertexDrawable(
				addresses,
				0,
				addressCount
			);

			// Set after construction; the vertex buffer came from
			// Allocator.CompactVoxelVertexAllocator.
			result.CompactVertexDrawableAllocator = true;

			VertexDrawableFaceMarker.MarkFaces(result);

			return result;
		}

		/// <summary>
		/// Maps each of the six signed axes to a code from 0 to 5, in the order +X, −X, +Y, −Y, +Z,
		/// −Z. The Quad constructors compare this code with the alpha of the first vertex passed
		/// in, so that alpha carries the face a vertex belongs to. Any other Axis value throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public static byte EncodeFaceAsAlpha(Axis face) {
			switch(face) {
				case Axis.PositiveX:
					return 0;
				case Axis.NegativeX:
					return 1;
				case Axis.PositiveY:
					return 2;
				case Axis.NegativeY:
					return 3;
				case Axis.PositiveZ:
					return 4;
				case Axis.NegativeZ:
					return 5;
				default: 
					throw new ArgumentOutOfRangeException("face");
			}
		}

		/// <summary>
		/// Sets each quad's Size to the product of its A–B and A–D edge lengths, rounded up, which
		/// is its area for a rectangle: edges of 3 and 2 give 6. Because Quad is a struct, the
		/// changed copy must be written back to the array.
		/// </summary>
		public static void CalcSize(Quad[] quads, int quadsCount) {
			for (var i = 0; i < quadsCount; i++) {
				var quad = quads[i];
				quad.Size = (int)Math.Ceiling((quad.A.Position - quad.B.Position).Length() * (quad.A.Position - quad.D.Position).Length());
				quads[i] = quad;
			}
		}
		
	}


	/// <summary>
	/// Pairs a vertex with its position as integer coordinates, which the Quad code uses for
	/// sorting, edge directions and merging.
	/// </summary>
	public struct Corner : IEquatable<Corner> {
		public readonly VoxelVertex Vpct;
		public Vector3I Position;

		public Corner(VoxelVertex vertex) {
			this.Vpct = vertex;

			// needs to be done only once, unlike calling Corner.ToVector3I()
			this.Position = vertex.Position.ToVector3I();
		}

		/// <summary>
		/// Compact vertices carry only position and color, so lighting is filled with white and
		/// emissive with black.
		/// </summary>
		public Corner(CompactVoxelVertex vertex) {
			this.Vpct.Position = vertex.Position;
			this.Vpct.Color = vertex.Color;
			this.Vpct.Lighting = RootedColor.White;
			this.Vpct.Emissive = RootedColor.Black;
			
			// needs to be done only once, unlike calling Corner.ToVector3I()
			this.Position = vertex.Position.ToVector3I();
		}

		/// <summary>
		/// Equality ignores Emissive. Hashing uses only Position, which stays consistent with
		/// equality because equal corners share a position.
		/// </summary>
		public bool Equals(Corner other) {
			return this.Position == other.Position && this.Vpct.Color == other.Vpct.Color && this.Vpct.Lighting == other.Vpct.Lighting;
		}
		public override int GetHashCode() {
			return this.Position.GetHashCode();
		}

	}

	/// <summary>
	/// An axis-aligned rectangle facing one direction, with corners kept in cyclic order so that A
	/// is the component-wise smallest corner and C lies opposite A.
	/// </summary>
	public struct Quad {
		public Corner A;

		public Corner B;

		public Corner C;

		public Corner D;

		/// <summary>
		/// Du is the unit step from A toward B, and Dv the unit step from A toward D; Merge
		/// requires both to match.
		/// </summary>
		public Vector3I Du;

		public Vector3I Dv;

		/// <summary>
		/// Starts at 1 (or the value given to the private constructor) and Merge sums it; CalcSize
		/// can overwrite it with the rounded edge-length product.
		/// </summary>
		public int Size;

		/// <summary>
		/// Extent along Du and along Dv: Merge adds USize when joining along Du and VSize when
		/// joining along Dv.
		/// </summary>
		public readonly int USize;
		public readonly int VSize;

		/// <summary>
		/// A's coordinate along the face axis, as returned by DistanceAlongAxis.
		/// </summary>
		public int FaceDepth;

		/// <summary>
		/// Every constructor sets Un and Vn to -1.
		/// </summary>
		public int Un;

		public int Vn;

		public Axis Face;

		/// <summary>
		/// Quads flagged Done are skipped when converting back to vertices.
		/// </summary>
		public bool Done;

		public Quad(VoxelVertex a, VoxelVertex b, VoxelVertex c, VoxelVertex d) {
			// topological sorting, need to be ordered from closest corner first
			this.A = new Corner(a);
			this.B = new Corner(b);
			this.C = new Corner(c);
			this.D = new Corner(d);
			// Rotates the cycle until no coordinate of A exceeds the matching coordinate of B, C
			// or D. Example: (1,0,0), (1,1,0), (0,1,0), (0,0,0) takes three rotations to give A
			// (0,0,0), B (1,0,0), C (1,1,0), D (0,1,0), so Du is +X and Dv is +Y. Rotation keeps
			// the cyclic order and therefore the winding.
			while (this.A.Position.AnyFactorGreaterThan(this.B.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.C.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.D.Position)) {
				var tmp = this.A;
				this.A = this.B;
				this.B = this.C;
				this.C = this.D;
				this.D = tmp;
			}

			this.Du = Vector3I.NormalizedDelta(this.B.Position, this.A.Position);
			this.Dv = Vector3I.NormalizedDelta(this.D.Position, this.A.Position);

			this.Done = false;

			this.Size = 1;
			this.USize = 1;
			this.VSize = 1;

			this.Un = -1;
			this.Vn = -1;

			var du = this.Du.MajorFacingDirection();
			var dv = this.Dv.MajorFacingDirection();
			// The face is the direction perpendicular to the two major edge directions.
			this.Face = Vector3I.PerpendicularFacingDirection(du, dv);
			// The check reads the parameter a, the first vertex as given, not the corner that ends
			// up in A after sorting.
			if (a.Color.A != QuadConverter.EncodeFaceAsAlpha(Face)) {
				throw new Exception(
					"Face encoding problem: " +
					this.Face + " " +
					a.Color.A + " " +
					du + " " +
					dv + " " +
					this.A + " " +
					this.B + " " +
					this.C + " " +
					this.D
				);
			}
			this.FaceDepth = this.A.Position.DistanceAlongAxis(this.Face);
		}

		/// <summary>
		/// Same steps as the VoxelVertex constructor, except that the edge directions come from
		/// normalizing B−A and D−A, and the face check throws without a message.
		/// </summary>
		public Quad(CompactVoxelVertex a, CompactVoxelVertex b, CompactVoxelVertex c, CompactVoxelVertex d) {
			this.A = new Corner(a);
			this.B = new Corner(b);
			this.C = new Corner(c);
			this.D = new Corner(d);
			// topological sorting, need to be ordered from closest corner first
			while (this.A.Position.AnyFactorGreaterThan(this.B.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.C.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.D.Position)) {
				var tmp = this.A;
				this.A = this.B;
				this.B = this.C;
				this.C = this.D;
				this.D = tmp;
			}

			this.Du = (this.B.Position - this.A.Position).Normalized();
			this.Dv = (this.D.Position - this.A.Position).Normalized();

			this.Done = false;

			this.Size = 1;
			this.USize = 1;
			this.VSize = 1;

			this.Un = -1;
			this.Vn = -1;

			var du = this.Du.MajorFacingDirection();
			var dv = this.Dv.MajorFacingDirection();
			this.Face = Vector3I.PerpendicularFacingDirection(du, dv);
			if (a.Color.A != QuadConverter.EncodeFaceAsAlpha(Face)) {
				throw new Exception();
			}
			this.FaceDepth = this.A.Position.DistanceAlongAxis(this.Face);
		}

		/// <summary>
		/// Used by Merge: takes corners already combined from two quads plus the summed sizes, then
		/// re-sorts the corners and recomputes directions, face and depth as the public
		/// constructors do.
		/// </summary>
		private Quad(Corner a, Corner b, Corner c, Corner d, int size, int usize, int vsize) {
			this.A = a;
			this.B = b;
			this.C = c;
			this.D = d;
			// topological sorting, need to be ordered from closest corner first
			while (this.A.Position.AnyFactorGreaterThan(this.B.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.C.Position) ||
				this.A.Position.AnyFactorGreaterThan(this.D.Position)) {
				var tmp = this.A;
				this.A = this.B;
				this.B = this.C;
				this.C = this.D;
				this.D = tmp;
			}

			this.Du = (this.B.Position - this.A.Position).Normalized();
			this.Dv = (this.D.Position - this.A.Position).Normalized();

			this.Done = false;

			this.Size = size;
			this.USize = usize;
			this.VSize = vsize;

			this.Un = -1;
			this.Vn = -1;

			var du = this.Du.MajorFacingDirection();
			var dv = this.Dv.MajorFacingDirection();

			this.Face = Vector3I.PerpendicularFacingDirection(du, dv);
			// As in the public constructors, the face check reads the a parameter from before
			// sorting.
			var color = a.Vpct;
			if (color.Color.A != QuadConverter.EncodeFaceAsAlpha(Face)) {
				throw new Exception();
			}
			this.FaceDepth = this.A.Position.DistanceAlongAxis(this.Face);
		}

		/// <summary>
		/// Tests four corners in sequence against colorMargin. p1 and p2 must match in color and
		/// lighting, and the weighted change across p0–p1 must balance the change across p2–p3,
		/// first for color, then for lighting.
		/// </summary>
		internal static bool NeighbourCornerSequenceMatch(Corner p0, Corner p1, Corner p2, Corner p3, float colorMargin) {
			if (ColorMath.SrgbColorDistance(p1.Vpct.Color, p2.Vpct.Color) > colorMargin) {
				return false;
			}
			if (ColorMath.RootedColorDistance(p1.Vpct.Lighting, p2.Vpct.Lighting) > colorMargin) {
				return false;
			}
			// dp0d spans the whole run from p0 to p3; dp0p1 and dp2p3 are the two end segments.
			var dp0d = (float)(p0.Position - p3.Position).Length();
			var dp0p1 = (float)(p0.Position - p1.Position).Length();
			var dp2p3 = (float)(p2.Position - p3.Position).Length();

			var dp0 = ColorMath.FromSrgbColorToLinearVec3(p0.Vpct.Color) - ColorMath.FromSrgbColorToLinearVec3(p1.Vpct.Color);
			var dp1 = ColorMath.FromSrgbColorToLinearVec3(p2.Vpct.Color) - ColorMath.FromSrgbColorToLinearVec3(p3.Vpct.Color);
			// Each end's linear color step is weighted by its segment length, and the difference
			// is divided by the full span. Example: for p0 to p3 one unit apart, with color rising
			// by g per unit, the result is (−g·1 − (−g)·1)/3 = 0.
			var rate = (dp0 * dp0p1 - dp1 * dp2p3) / dp0d;

			// The summed absolute components give an L1 measure, compared against the same margin
			// as the color distances.
			var rateDistance = Math.Abs(rate.X) + Math.Abs(rate.Y) + Math.Abs(rate.Z);
			if (rateDistance > colorMargin) {
				return false;
			}

			// Same balance test on lighting, converted from the rooted encoding to linear.
			var da0 = ColorMath.FromRootedColorToLinearVec3(p0.Vpct.Lighting) - ColorMath.FromRootedColorToLinearVec3(p1.Vpct.Lighting);
			var da1 = ColorMath.FromRootedColorToLinearVec3(p2.Vpct.Lighting) - ColorMath.FromRootedColorToLinearVec3(p3.Vpct.Lighting);
			var arate = (da0 * dp0p1 - da1 * dp2p3) / dp0d;
			rateDistance = Math.Abs(arate.X) + Math.Abs(arate.Y) + Math.Abs(arate.Z);
			return rateDistance <= colorMargin;
		}

		/// <summary>
		/// Joins a neighbouring quad that has the same edge directions and shares a full edge with
		/// this one, summing Size and the extent in the joining direction; anything else throws.
		/// Example: this A(1,0,0) B(2,0,0) C(2,1,0) D(1,1,0) and quad A(0,0,0) B(1,0,0) C(1,1,0)
		/// D(0,1,0) meet where this A is quad B and this D is quad C. The result is (0,0,0),
		/// (2,0,0), (2,1,0), (0,1,0) with USize 2 and Size 2.
		/// </summary>
		public Quad Merge(Quad quad) {
			if (this.Du != quad.Du || this.Dv != quad.Dv) {
				throw new Exception("Tried to merge with non-neighbor.\nOur Du/Dv = " + this.Du.ToString() + " / " + this.Dv.ToString() + ", theirs = " + quad.Du.ToString() + " / " + quad.Dv.ToString());
			}

			// Here quad's D–C edge is this quad's A–B edge, so quad lies one step back along Dv,
			// and the result runs from quad's A and B to this quad's C and D.
			if (this.A.Position == quad.D.Position && this.B.Position == quad.C.Position) {
				// UV+ quad
				return new Quad(
					quad.A,  quad.B,
					this.C, this.D,
					this.Size + quad.Size, this.USize, this.VSize + quad.VSize
				);
			} else if (this.A.Position == quad.B.Position && this.D.Position == quad.C.Position) {
				// V+ quad
				return new Quad(
					quad.A,  this.B,
					this.C,  quad.D,
					this.Size + quad.Size, this.USize + quad.USize, this.VSize
				);
			} else {
				throw new Exception("Tried to merge with non-neighbor.\nOur Du/Dv = " + this.Du.ToString() + " / " + this.Dv.ToString() + ", theirs = " + quad.Du.ToString() + " / " + quad.Dv.ToString());
			}
		}

		/// <summary>
		/// Defined only for unmerged quads; any Size other than 1 throws.
		/// </summary>
		public bool FitsInBox() {
			if (this.Size != 1) {
				throw new Exception();
			}
			var p0 = this.A.Vpct.Position.ToVector3I();
			var p1 = this.B.Vpct.Position.ToVector3I();
			var p2 = this.D.Vpct.Position.ToVector3I();
			var boundMin = new Vector3I(16);
			var boundMax = new Vector3I(32);
			// Clamps A, B and D into the cube from 16 to 32 on every axis, then multiplies the
			// Manhattan lengths of the clamped A–B and A–D edges.
			var box = p0.Clamp(boundMin, boundMax);

			var factor = (box - p1.Clamp(boundMin, boundMax)).ManhattanDistance() * (box - p2.Clamp(boundMin, boundMax)).ManhattanDistance();
			// A product of 0 means an edge collapses once clamped; for example, A at x 40 and B at
			// x 41 both clamp to 32. Exactly 1, as for A (20,20,20), B (21,20,20), D (20,21,20),
			// returns true, and any other product throws.
			if (factor == 0) {
				return false;
			}
			if (factor != 1) {
				throw new Exception();
			}
			return true;
		}

		/// <summary>
		/// Adds this quad's color, lighting and emissive at a scaled position into running weighted
		/// sums. Values are bilinear within the A–C bounding box, weighted 1 inside it and 1/d² at
		/// the largest per-axis distance d outside it. weightSum gains the same weight, so dividing
		/// each sum by weightSum gives a weighted average.
		/// </summary>
		internal void Sample(Axis face, Vector3I position, int postScale, int scale, ref float weightSum, ref Vector4F color, ref Vector4F lighting, ref Vector4F emissive) {
			// apply a 32 cube's position to our shape's scale.
			var apos = (position * scale) / postScale;

			// A and C are opposite corners, so their per-axis minimum and maximum bound the quad.
			var min = Vector3I.Min(this.A.Position, this.C.Position);
			var max = Vector3I.Max(this.A.Position, this.C.Position);

			// outside ends up as the largest per-axis distance by which apos lies beyond that box,
			// and stays 0 inside it.
			var outside = 0;
			if (apos.X < min.X) {
				outside = Math.Max(min.X - apos.X, outside);
			}
			if (apos.Y < min.Y) {
				outside = Math.Max(min.Y - apos.Y, outside);
			}
			if (apos.Z < min.Z) {
				outside = Math.Max(min.Z - apos.Z, outside);
			}
			if (apos.X > max.X) {
				outside = Math.Max(apos.X - max.X, outside);
			}
			if (apos.Y > max.Y) {
				outside = Math.Max(apos.Y - max.Y, outside);
			}
			if (apos.Z > max.Z) {
				outside = Math.Max(apos.Z - max.Z, outside);
			}

			// From here on, max holds the box extent and apos is measured from min.
			max.X -= min.X;
			max.Y -= min.Y;
			max.Z -= min.Z;
			apos.X -= min.X;
			apos.Y -= min.Y;
			apos.Z -= min.Z;

			var dx = 0f;
			var dy = 0f;
			// Picks the two in-plane axes for the face and turns apos into fractions of the
			// extent; Axis.None throws, and any value not listed leaves both fractions at 0.
			switch (face) {
				case Axis.PositiveX:
				case Axis.NegativeX:
					dx = ((float)apos.Y) / max.Y;
					dy = ((float)apos.Z) / max.Z;
					break;
				case Axis.PositiveY:
				case Axis.NegativeY:
					dx = ((float)apos.X) / max.X;
					dy = ((float)apos.Z) / max.Z;
					break;
				case Axis.PositiveZ:
				case Axis.NegativeZ:
					dx = ((float)apos.X) / max.X;
					dy = ((float)apos.Y) / max.Y;
					break;
				case Axis.None:
					throw new Exception();
			}
			
			// Clamping pins points outside the box to its nearest edge for interpolation.
			dx = dx.Clamp(0f, 1f);
			dy = dy.Clamp(0f, 1f);

			var scaler = 1f;
			// Example: outside 2 gives a weight of 1/4; inside the box the weight stays 1.
			if (outside > 0) {
				scaler /= outside * outside;
			}
			
			// Corners are passed as A, B, D, C; with A at the origin, B lies along Du, D along Dv,
			// and C opposite A.
			color.MulAdd(
				ColorMath.LerpLinearQuad(
					ColorMath.FromSrgbColorToLinearVec4(A.Vpct.Color),
					ColorMath.FromSrgbColorToLinearVec4(B.Vpct.Color),
					ColorMath.FromSrgbColorToLinearVec4(D.Vpct.Color),
					ColorMath.FromSrgbColorToLinearVec4(C.Vpct.Color),
					dx, dy
				),
				scaler
			);
			lighting.MulAdd(
				ColorMath.LerpLinearQuad(
					ColorMath.FromRootedColorToLinearVec4(this.A.Vpct.Lighting),
					ColorMath.FromRootedColorToLinearVec4(this.B.Vpct.Lighting),
					ColorMath.FromRootedColorToLinearVec4(this.D.Vpct.Lighting),
					ColorMath.FromRootedColorToLinearVec4(this.C.Vpct.Lighting),
					dx, dy
				),
				scaler
			);
			emissive.MulAdd(
				ColorMath.LerpLinearQuad(
					ColorMath.FromRootedColorToLinearVec4(this.A.Vpct.Emissive),
					ColorMath.FromRootedColorToLinearVec4(this.B.Vpct.Emissive),
					ColorMath.FromRootedColorToLinearVec4(this.D.Vpct.Emissive),
					ColorMath.FromRootedColorToLinearVec4(this.C.Vpct.Emissive),
					dx, dy
				),
				scaler
			);
			weightSum += scaler;
		}
		
	}
}
