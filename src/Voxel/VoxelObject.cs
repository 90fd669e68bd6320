using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Voxel {
	/// <summary>
	/// A grid of voxel colours, laid out x fastest, then z, then y, of which the box Min..Max is
	/// the model. A voxel at p is drawn at p + Offset, or at p itself with UseModelBounds. A voxel
	/// whose alpha byte is zero is empty.
	/// </summary>
	public sealed class VoxelObject {
		public readonly Vector3I Dimensions;
		public readonly Vector3I Offset;
		public readonly Vector3I Min;
		public readonly Vector3I Max;
		public Color[] ColorData;

		private bool _ownsData;
		private bool _cutOffBorders;
		private bool _useModelBounds;
		private bool _minimizeVertices = true;
		private bool _ambientFloor;

		/// <summary>
		/// With ownsData the colour array came from Allocator.ColorAllocator and goes back to it
		/// on Dispose; otherwise it stays the caller's.
		/// </summary>
		public VoxelObject(Vector3I dimensions, Vector3I offset, Vector3I min, Vector3I max, Color[] colorData, bool ownsData) {
			if (dimensions.AnyFactorSmallerThan(Vector3I.Zero)) {
				throw new ArgumentOutOfRangeException("dimensions");
			}
			if (colorData == null || colorData.Length < dimensions.X * dimensions.Y * dimensions.Z) {
				throw new ArgumentOutOfRangeException("colorData");
			}
			Dimensions = dimensions;
			Offset = offset;
			// The model box is kept within the grid.
			Min = Vector3I.Max(Vector3I.Zero, Vector3I.Min(min, dimensions));
			Max = Vector3I.Max(Min, Vector3I.Min(max, dimensions));
			ColorData = colorData;
			_ownsData = ownsData;
		}

		public Vector3I Size {
			get { return Max - Min; }
		}

		public int Index(int x, int y, int z) {
			return x + z * Dimensions.X + y * Dimensions.X * Dimensions.Z;
		}

		/// <summary>
		/// Outside the grid reads as empty.
		/// </summary>
		public Color Read(int x, int y, int z) {
			if (x < 0 || y < 0 || z < 0 || x >= Dimensions.X || y >= Dimensions.Y || z >= Dimensions.Z) {
				return Color.Transparent;
			}
			return ColorData[Index(x, y, z)];
		}

		/// <summary>
		/// Voxels outside the model box but inside the grid hide the faces that touch them, so
		/// the data around the box shapes its borders. Without this, the box stands alone.
		/// </summary>
		public VoxelObject CutOffBorders() {
			_cutOffBorders = true;
			return this;
		}

		/// <summary>
		/// Vertices are placed at grid coordinates, ignoring Offset.
		/// </summary>
		public VoxelObject UseModelBounds() {
			_useModelBounds = true;
			return this;
		}

		/// <summary>
		/// BuildVertices keeps one quad per visible voxel face instead of merging them.
		/// </summary>
		public VoxelObject DisableVertexMinimization() {
			_minimizeVertices = false;
			return this;
		}

		/// <summary>
		/// The model is shaded as if it stood on a solid floor just below Min.Y.
		/// </summary>
		public VoxelObject HasAmbientFloor() {
			_ambientFloor = true;
			return this;
		}

		private bool Solid(int x, int y, int z) {
			if (x < 0 || y < 0 || z < 0 || x >= Dimensions.X || y >= Dimensions.Y || z >= Dimensions.Z) {
				return false;
			}
			return (ColorData[x + z * Dimensions.X + y * Dimensions.X * Dimensions.Z].PackedValue & 0xff000000) != 0;
		}

		private bool InBox(int x, int y, int z) {
			return x >= Min.X && y >= Min.Y && z >= Min.Z && x < Max.X && y < Max.Y && z < Max.Z;
		}

		/// <summary>
		/// Whether a neighbour hides a face, as BuildVertices sees it.
		/// </summary>
		private bool Covers(int x, int y, int z) {
			if (InBox(x, y, z) || _cutOffBorders) {
				return Solid(x, y, z);
			}
			return false;
		}

		private bool Occludes(int x, int y, int z) {
			if (_ambientFloor && y < Min.Y) {
				return true;
			}
			return Covers(x, y, z);
		}

		/// <summary>
		/// Empty voxels inside the model box that no path of empty voxels links to the outside
		/// of the box can never be seen: they are filled with the colour of a solid neighbour,
		/// so no faces are built around them.
		/// </summary>
		public void OptimizeInsides() {
			var size = Size;
			if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) {
				return;
			}
			var reached = new bool[size.X * size.Y * size.Z];
			var queue = new Queue<Vector3I>();
			Func<int, int, int, int> local = (x, y, z) => (x - Min.X) + (z - Min.Z) * size.X + (y - Min.Y) * size.X * size.Z;
			Action<int, int, int> visit = (x, y, z) => {
				if (!InBox(x, y, z) || Solid(x, y, z)) {
					return;
				}
				var i = local(x, y, z);
				if (reached[i]) {
					return;
				}
				reached[i] = true;
				queue.Enqueue(new Vector3I(x, y, z));
			};
			// Every empty voxel on the box's surface is open to the outside.
			for (var y = Min.Y; y < Max.Y; y++) {
				for (var z = Min.Z; z < Max.Z; z++) {
					for (var x = Min.X; x < Max.X; x++) {
						if (x == Min.X || y == Min.Y || z == Min.Z || x == Max.X - 1 || y == Max.Y - 1 || z == Max.Z - 1) {
							visit(x, y, z);
						}
					}
				}
			}
			while (queue.Count > 0) {
				var p = queue.Dequeue();
				visit(p.X + 1, p.Y, p.Z);
				visit(p.X - 1, p.Y, p.Z);
				visit(p.X, p.Y + 1, p.Z);
				visit(p.X, p.Y - 1, p.Z);
				visit(p.X, p.Y, p.Z + 1);
				visit(p.X, p.Y, p.Z - 1);
			}
			// Cavities are filled from their walls inwards, one layer per pass.
			bool changed;
			do {
				changed = false;
				for (var y = Min.Y; y < Max.Y; y++) {
					for (var z = Min.Z; z < Max.Z; z++) {
						for (var x = Min.X; x < Max.X; x++) {
							if (Solid(x, y, z) || reached[local(x, y, z)]) {
								continue;
							}
							Color fill;
							if (SolidNeighbourColor(x, y, z, out fill)) {
								ColorData[Index(x, y, z)] = fill;
								changed = true;
							}
						}
					}
				}
			} while (changed);
		}

		/// <summary>
		/// Fills every empty voxel of the model box whose six neighbours are all solid with the
		/// average of their colours.
		/// </summary>
		public void OptimizeHoles() {
			for (var y = Min.Y; y < Max.Y; y++) {
				for (var z = Min.Z; z < Max.Z; z++) {
					for (var x = Min.X; x < Max.X; x++) {
						if (Solid(x, y, z)) {
							continue;
						}
						if (!Solid(x + 1, y, z) || !Solid(x - 1, y, z) || !Solid(x, y + 1, z) || !Solid(x, y - 1, z) || !Solid(x, y, z + 1) || !Solid(x, y, z - 1)) {
							continue;
						}
						var sum = ColorMathSum(Read(x + 1, y, z), Read(x - 1, y, z), Read(x, y + 1, z), Read(x, y - 1, z), Read(x, y, z + 1), Read(x, y, z - 1));
						ColorData[Index(x, y, z)] = sum;
					}
				}
			}
		}

		private static Color ColorMathSum(Color a, Color b, Color c, Color d, Color e, Color f) {
			var sum = Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(a) + Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(b) +
			          Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(c) + Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(d) +
			          Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(e) + Dornenor.Core.ColorMath.FromSrgbColorToLinearVec3(f);
			var result = Dornenor.Core.ColorMath.FromLinearVec3ToSrgbColor(sum / 6f);
			result.A = 255;
			return result;
		}

		private bool SolidNeighbourColor(int x, int y, int z, out Color color) {
			if (Solid(x + 1, y, z)) { color = Read(x + 1, y, z); return true; }
			if (Solid(x - 1, y, z)) { color = Read(x - 1, y, z); return true; }
			if (Solid(x, y + 1, z)) { color = Read(x, y + 1, z); return true; }
			if (Solid(x, y - 1, z)) { color = Read(x, y - 1, z); return true; }
			if (Solid(x, y, z + 1)) { color = Read(x, y, z + 1); return true; }
			if (Solid(x, y, z - 1)) { color = Read(x, y, z - 1); return true; }
			color = Color.Transparent;
			return false;
		}

		/// <summary>
		/// The mean position of the solid voxels' centres, where they are drawn. An empty model
		/// gives the centre of its box.
		/// </summary>
		public Vector3F WeightedCenter() {
			double sx = 0, sy = 0, sz = 0;
			long count = 0;
			for (var y = Min.Y; y < Max.Y; y++) {
				for (var z = Min.Z; z < Max.Z; z++) {
					for (var x = Min.X; x < Max.X; x++) {
						if (!Solid(x, y, z)) {
							continue;
						}
						sx += x;
						sy += y;
						sz += z;
						count++;
					}
				}
			}
			var shift = _useModelBounds ? Vector3F.Zero : Offset.ToVector3F();
			if (count == 0) {
				return (Min + Max).ToVector3F() / 2f + shift;
			}
			return new Vector3F((float)(sx / count), (float)(sy / count), (float)(sz / count)) + new Vector3F(0.5f) + shift;
		}

		// Corner offsets of each face, in the winding the quad code expects: seen from outside,
		// the face normal is (v3 - v0) x (v1 - v0). Indexed by the Axis value.
		private static readonly int[][] FaceCorners = {
			new[] { 1, 0, 0, 1, 0, 1, 1, 1, 1, 1, 1, 0 }, // PositiveX
			new[] { 0, 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1 }, // NegativeX
			new[] { 0, 1, 0, 1, 1, 0, 1, 1, 1, 0, 1, 1 }, // PositiveY
			new[] { 0, 0, 0, 0, 0, 1, 1, 0, 1, 1, 0, 0 }, // NegativeY
			new[] { 0, 0, 1, 0, 1, 1, 1, 1, 1, 1, 0, 1 }, // PositiveZ
			new[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 }, // NegativeZ
		};

		private static readonly Vector3I[] FaceNormals = {
			new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0),
			new Vector3I(0, 1, 0), new Vector3I(0, -1, 0),
			new Vector3I(0, 0, 1), new Vector3I(0, 0, -1),
		};

		// Shade of a corner by how many of its three neighbours in front of the face are solid.
		private static readonly float[] AmbientOcclusion = { 1.0f, 0.86f, 0.74f, 0.62f };

		/// <summary>
		/// One quad for each face of a solid voxel in the model box that no covering neighbour
		/// hides, coloured by the voxel with corners darkened by ambient occlusion, and the face
		/// encoded in the alpha byte. Unless disabled, coplanar quads are then merged. Null when
		/// nothing is visible.
		/// </summary>
		public CompactVertexDrawable BuildVertices() {
			var shift = _useModelBounds ? Vector3I.Zero : Offset;
			var vertices = new List<CompactVoxelVertex>();
			for (var y = Min.Y; y < Max.Y; y++) {
				for (var z = Min.Z; z < Max.Z; z++) {
					for (var x = Min.X; x < Max.X; x++) {
						var color = ColorData[Index(x, y, z)];
						if ((color.PackedValue & 0xff000000) == 0) {
							continue;
						}
						for (var face = 0; face < 6; face++) {
							var n = FaceNormals[face];
							var fx = x + n.X;
							var fy = y + n.Y;
							var fz = z + n.Z;
							if (Covers(fx, fy, fz)) {
								continue;
							}
							var corners = FaceCorners[face];
							for (var c = 0; c < 4; c++) {
								var cx = corners[c * 3];
								var cy = corners[c * 3 + 1];
								var cz = corners[c * 3 + 2];
								// The two in-plane directions of this corner, away from the
								// voxel's centre; along the normal axis they are zero.
								var dx = n.X != 0 ? 0 : cx * 2 - 1;
								var dy = n.Y != 0 ? 0 : cy * 2 - 1;
								var dz = n.Z != 0 ? 0 : cz * 2 - 1;
								int side1, side2, corner;
								if (n.X != 0) {
									side1 = Occludes(fx, fy + dy, fz) ? 1 : 0;
									side2 = Occludes(fx, fy, fz + dz) ? 1 : 0;
								} else if (n.Y != 0) {
									side1 = Occludes(fx + dx, fy, fz) ? 1 : 0;
									side2 = Occludes(fx, fy, fz + dz) ? 1 : 0;
								} else {
									side1 = Occludes(fx + dx, fy, fz) ? 1 : 0;
									side2 = Occludes(fx, fy + dy, fz) ? 1 : 0;
								}
								corner = Occludes(fx + dx, fy + dy, fz + dz) ? 1 : 0;
								var occlusion = side1 == 1 && side2 == 1 ? 3 : side1 + side2 + corner;
								var shade = AmbientOcclusion[occlusion];
								var vertexColor = new Color(
									(int)(color.R * shade + 0.5f),
									(int)(color.G * shade + 0.5f),
									(int)(color.B * shade + 0.5f),
									(int)QuadConverter.EncodeFaceAsAlpha((Axis)face));
								vertices.Add(new CompactVoxelVertex(
									new Byte4(x + cx + shift.X, y + cy + shift.Y, z + cz + shift.Z, 0),
									vertexColor));
							}
						}
					}
				}
			}
			if (vertices.Count == 0) {
				return null;
			}
			var result = new CompactVertexDrawable(vertices.ToArray(), 0, vertices.Count);
			if (!_minimizeVertices) {
				return result;
			}
			var minimized = VertexDrawableMinifier.MinimizeFaces(result);
			result.Dispose();
			if (minimized.VerticesCount == 0) {
				return null;
			}
			return minimized;
		}

		public void Dispose() {
			if (ColorData != null && _ownsData) {
				Allocator.ColorAllocator.Release(ref ColorData);
			}
			ColorData = null;
			_ownsData = false;
		}

		/// <summary>
		/// Loads one model: a .qb file (every layer flattened), a .layered file (a blob whose
		/// "layers" name the .qb files that are stacked into one), a .sxl or a .csv. offset and
		/// size cut a box out of a .qb model.
		/// </summary>
		public static VoxelObject Load(string path, Func<string, MemoryStream> readStream, Vector3I offset, Vector3I size) {
			var extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
			if (extension == ".layered") {
				var streams = new List<MemoryStream>();
				try {
					foreach (var file in LayerFiles(path, readStream)) {
						streams.Add(readStream(file.Value));
					}
					return VoxelLoader.LoadMultQbToSingular(streams, path, offset, size);
				} finally {
					for (var i = 0; i < streams.Count; i++) {
						var stream = streams[i];
						Allocator.MemoryStreamAllocator.Release(ref stream);
					}
				}
			}
			var input = readStream(path);
			try {
				switch (extension) {
					case ".qb":
						return VoxelLoader.LoadQb(input, path, offset, size);
					case ".sxl":
						return VoxelLoader.LoadSxl(input);
					case ".csv":
						return VoxelLoader.LoadCsv(input);
					default:
						throw new Exception("Unknown voxel model format: " + path);
				}
			} finally {
				Allocator.MemoryStreamAllocator.Release(ref input);
			}
		}

		/// <summary>
		/// Loads a model by parts: each layer of a .qb file, or each file a .layered blob names,
		/// under its layer name.
		/// </summary>
		public static Dictionary<string, VoxelObject> LoadLayered(string path, Func<string, MemoryStream> readStream) {
			var extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
			if (extension == ".layered") {
				var result = new Dictionary<string, VoxelObject>();
				try {
					foreach (var file in LayerFiles(path, readStream)) {
						result.Add(file.Key, Load(file.Value, readStream, Vector3I.Zero, new Vector3I(int.MaxValue)));
					}
				} catch {
					foreach (var pair in result) {
						pair.Value.Dispose();
					}
					throw;
				}
				return result;
			}
			if (extension != ".qb") {
				throw new Exception("Layered voxel models must be .qb or .layered: " + path);
			}
			var input = readStream(path);
			try {
				return VoxelLoader.LoadLayeredQb(input, path);
			} finally {
				Allocator.MemoryStreamAllocator.Release(ref input);
			}
		}

		private static List<KeyValuePair<string, string>> LayerFiles(string path, Func<string, MemoryStream> readStream) {
			var result = new List<KeyValuePair<string, string>>();
			var stream = readStream(path);
			var blob = BlobAllocator.Blob(true);
			try {
				blob.LoadJsonStream(stream);
				foreach (var layer in blob.FetchBlob("layers").KeyValueIteratable) {
					result.Add(new KeyValuePair<string, string>(layer.Key, layer.Value.GetString()));
				}
			} finally {
				Blob.Deallocate(ref blob);
				Allocator.MemoryStreamAllocator.Release(ref stream);
			}
			return result;
		}
	}
}
