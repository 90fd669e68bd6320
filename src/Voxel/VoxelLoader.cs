/*
 * Loads voxel models into VoxelObject instances from three sources: a zipped image of slices, a
 * CSV grid of hex colors, and the binary Qb layout. It also writes a single-layer,
 * run-length-encoded Qb file. All readers fill a flat Color array indexed as x + z * width + y *
 * width * depth, so y is the outermost axis. Qb reading makes two passes over the same
 * MemoryStream: the first only measures a box enclosing the origin and every visible non-empty
 * layer, and the second rewinds and paints voxels into a QbLayer buffer of that size. QbLayer then
 * crops the buffer, applies orientation and alpha, and passes its array to the VoxelObject it
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Microsoft.Xna.Framework;
using Plukit.Base;

using static Dornenor.Allocator;
using Dornenor.Core;

namespace Dornenor.Voxel {
	public sealed class VoxelLoader {
		/// <summary>
		/// Treats the image width as width columns of size pixels each: one column per x, one pixel
		/// per z, and image rows give y. Example: a 64-pixel-wide image gives width ceil(sqrt(64))
		/// = 8 and size floor(64 / 8) = 8. For x 0 and z 3 the source column is (8 - 1 - 0) * 8 + 3
		/// = 59, so x runs mirrored across the image.
		/// </summary>
		public static VoxelObject LoadSxl(Stream stream) {
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false)) {

				// Only the entry named 0000.png is read; if it is absent, GetEntry returns null
				// and the Open call throws.
				using (var bitmap = BitmapLoader.LoadFromStream(archive.GetEntry("0000.png").Open())) {
					int height = bitmap.Size.Height;
					int width = (int)Math.Ceiling(Math.Sqrt(bitmap.Size.Width));
					int size = (int)Math.Floor((double)bitmap.Size.Width / width);
					var blockSize = new Vector3I(width, height, size);
					var data = ColorAllocator.AllocateDirty(height * width * size);
					for (int z = 0; z < size; ++z) {
						for (int y = 0; y < height; ++y) {
							for (int x = 0; x < width; ++x) {
								int dstIndex = x + z * width + y * width * size;
								int srcIndexX = (width - 1 - x) * size + z;
								// Image rows are flipped so the bottom row becomes y 0.
								int srcIndexY = bitmap.Size.Height - 1 - y;
								var pixel = bitmap.GetPixel(srcIndexX, srcIndexY);
								data[dstIndex] = new Color(pixel.R, pixel.G, pixel.B, pixel.A);
							}
						}
					}
					// The whole grid serves as both block size and visible cut, with a zero
					// origin.
					return new VoxelObject(blockSize, new Vector3I(0, 0, 0), new Vector3I(0, 0, 0), blockSize, data, true);
				}
			}
		}

		/// <summary>
		/// Expects a first line X,Y,Z, then one block of Z + 1 lines per y, starting with the
		/// highest y. Only the first Z lines of each block are read, each a row of X hex colors
		/// that may carry a leading #.
		/// </summary>
		public static VoxelObject LoadCsv(Stream stream) {
			var lines = new List<string>();
			using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8)) {
				string line; 
		        while ((line = reader.ReadLine()) != null) {
					lines.Add(line);
				}
			}

			var header = lines[0].Split(new[] { ',' }, 3);
			var size = new Vector3I(
				int.Parse(header[0], CultureInfo.InvariantCulture),
				int.Parse(header[1], CultureInfo.InvariantCulture),
				int.Parse(header[2], CultureInfo.InvariantCulture)
			);
			var data = ColorAllocator.AllocateDirty(size.X * size.Y * size.Z);
			for (int y = 0; y < size.Y; ++y) {
				for (int z = 0; z < size.Z; ++z) {
					int lineOffset = 1 + ((size.Y - 1 - y) * (size.Z + 1)) + z;	// Account for header and line and row header.
					// Splitting into at most X parts leaves any extra text attached to the last
					// value.
					var parts = lines[lineOffset].Split(new[] { ',' }, size.X);
					for (int x = 0; x < size.X; ++x) {
						// Values are parsed as hex and converted from ABGR order by
						// ColorMath.FromAbgr.
						uint abgrColor = uint.Parse(parts[x].Replace("#", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						int index = x + z * size.X + y * size.X * size.Z;
						data[index] = ColorMath.FromAbgr(abgrColor);
					}
				}
			}
			return new VoxelObject(size, new Vector3I(0, 0, 0), new Vector3I(0, 0, 0), size, data, true);
		}

		/// <summary>
		/// Flattens every visible layer of one Qb file into a single object and then crops it;
		/// InnerLoadQb stores that object under the empty-string key.
		/// </summary>
		public static VoxelObject LoadQb(MemoryStream stream, string resourceName, Vector3I offset, Vector3I sizeLimit) {
			return InnerLoadQb(stream, resourceName, true, offset, sizeLimit) [String.Empty];
		}

		/// <summary>
		/// Same as LoadQb, except the layers of all given streams are painted into one shared
		/// bounding box.
		/// </summary>
		public static VoxelObject LoadMultQbToSingular(List<MemoryStream> streams, string resourceName, Vector3I offset, Vector3I sizeLimit) {
			return InnerLoadMultQbToSingular(streams, resourceName, offset, sizeLimit) [String.Empty];
		}

		/// <summary>
		/// Keeps one object per layer, keyed by its name with any copied-layer number stripped. A
		/// zero offset and an int.MaxValue limit make the crop keep the whole box.
		/// </summary>
		public static Dictionary<string, VoxelObject> LoadLayeredQb(MemoryStream stream, string resourceName) {
			return InnerLoadQb(stream, resourceName, false, Vector3I.Zero, new Vector3I(int.MaxValue));
		}

		/// <summary>
		/// Holds one color buffer laid out as x + z * Width + y * Width * Depth. After
		/// ToVoxelObject or Dispose it holds no data and no size, and can be filled anew.
		/// </summary>
		private sealed class QbLayer {
			public Color[] Data;
			public int Depth;
			public int Width;
			private int _height;

			/// <summary>
			/// Grows each dimension to at least the requested size, copying existing voxels into a
			/// new array with the wider strides and releasing the old one; if nothing grows, it
			/// returns early and keeps the data. Example: growing Width from 2 to 4 with Depth 3
			/// moves voxel x 1, z 2, y 1 from 1 + 2 * 2 + 1 * 6 = 11 to 1 + 2 * 4 + 1 * 12 = 21.
			/// </summary>
			internal void Resize(int x, int y, int z) {
				int width = Width;
				if (x > width) {
					width = x;
				}
				int height = _height;
				if (y > height) {
					height = y;
				}
				int depth = Depth;
				if (z > depth) {
					depth = z;
				}

				if (width == Width && height == _height && depth == Depth) {
					return;
				}

				var newData = ColorAllocator.AllocateCleared(width * height * depth);
				for (int s = 0; s < Depth; s++) {
					for (int t = 0; t < _height; t++) {
						for (int u = 0; u < Width; u++) {
							int index = u + s * Width + t * Width * Depth;
							int index2 = u + s * width + t * width * depth;
							newData[index2] = Data[index];
						}
					}
				}
				// Data is null on the first call and after ToVoxelObject; in both cases all sizes
				// are zero, so the copy loop above ran zero times.
				if (Data != null) {
					ColorAllocator.Release(ref Data);
				}
				Data = newData;
				Width = width;
				_height = height;
				Depth = z;
			}

			/// <summary>
			/// Applies the z flip and the alpha rule in place, then crops. It passes Data to a new
			/// VoxelObject and zeroes its own fields, so a later Resize or Dispose starts fresh
			/// instead of touching the returned array.
			/// </summary>
			internal VoxelObject ToVoxelObject(bool zAxisOrientationFlipped, bool visibilityMaskEncoded, Vector3I offset, Vector3I sizeLimit) {
				if (zAxisOrientationFlipped) {
					// Swaps z slice i with slice Depth - 1 - i. Only the first half is walked so
					// each pair swaps once; the middle slice of an odd Depth stays put.
					for (int i = 0; i < Depth / 2; i++) {
						for (int j = 0; j < _height; j++) {
							for (int k = 0; k < Width; k++) {
								int index = k + i * Width + j * Width * Depth;
								int index2 = k + (Depth - 1 - i) * Width + j * Width * Depth;
								Color color = Data[index];
								Data[index] = Data[index2];
								Data[index2] = color;
							}
						}
					}
				}
				// When the mask is encoded, any nonzero alpha byte (the top byte of PackedValue)
				// is raised to full opacity, so only alpha 0 stays see-through.
				if (visibilityMaskEncoded) {
					for (int j = 0; j < Depth; j++) {
						for (int k = 0; k < _height; k++) {
							for (int l = 0; l < Width; l++) {
								int index = l + j * Width + k * Width * Depth;
								var color = Data[index];
								uint argb = color.PackedValue;
								if ((argb & 4278190080u) != 0u) {
									Data[index].PackedValue = (argb | 4278190080u);
								}
							}
						}
					}
				}

				var blockSize = new Vector3I(Width, _height, Depth);
				var min = Vector3I.Zero;
				var cutMin = Vector3I.Zero;
				var cutMax = blockSize;
				// The cut keeps at most sizeLimit voxels per axis, then the window and the origin
				// shift by offset. Example: block (10, 10, 10), limit (4, 4, 4) and offset (2, 0,
				// 0) give cutMin (2, 0, 0), cutMax (6, 4, 4) and min (-2, 0, 0).
				cutMax = cutMin + Vector3I.Min(cutMax - cutMin, sizeLimit);
				cutMin += offset;
				cutMax += offset;
				min -= offset;

				// Voxels outside [cutMin, cutMax) are made transparent while the buffer keeps its
				// full size. With a zero offset and a limit at least the block size, nothing is
				// touched.
				if (cutMin != Vector3I.Zero || cutMax != blockSize) {
					for (int j = 0; j < Depth; j++) {
						for (int k = 0; k < _height; k++) {
							for (int l = 0; l < Width; l++) {
								if (l < cutMin.X || l >= cutMax.X || k < cutMin.Y || k >= cutMax.Y || j < cutMin.Z || j >= cutMax.Z) {
									int index = l + j * Width + k * Width * Depth;
									Data[index] = Color.Transparent;
								}
							}
						}
					}
				}
				var obj = new VoxelObject(blockSize, min, cutMin, cutMax, Data, true);
				Width = 0;
				_height = 0;
				Depth = 0;
				Data = null;
				return obj;
			}

			public void Dispose() {
				if (Data != null) {
					ColorAllocator.Release(ref Data);
					Width = 0;
					_height = 0;
					Depth = 0;
				}
			}
		}

		/// <summary>
		/// Layers named exactly PAL or ___DO_NOT_DELETE are skipped in both passes: they neither
		/// widen the bounding box nor get painted.
		/// </summary>
		private static bool IgnorableLayersFilter(string layerName) {
			if (layerName == "PAL") {
				return true;
			}
			if (layerName == "___DO_NOT_DELETE") {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Drops a trailing _digits suffix, so Body_12 becomes Body. Names with no underscore, with
		/// it at index 0 (like _5), or with a non-digit after it stay unchanged. Body_, with
		/// nothing after the underscore, becomes Body.
		/// </summary>
		private static string StripCopiedLayerNumber(string layerName) {
			int locationOfLastUnderscore = layerName.LastIndexOf('_');
			if (locationOfLastUnderscore == -1) {
				return layerName;
			}
			if (locationOfLastUnderscore == 0) {
				return layerName;
			}

			for (int i = locationOfLastUnderscore + 1; i < layerName.Length; ++i) {
				if (layerName[i] < '0' || layerName[i] > '9') {
					return layerName;
				}
			}

			//we remove the number after the last underscore if we got this far. 
			return layerName.Substring(0, locationOfLastUnderscore);
		}

		/// <summary>
		/// Reads the dword at iterator and advances iterator. available is the number of whole
		/// dwords left from where the pointer was pinned, so a read past the buffer end throws
		/// here.
		/// </summary>
		private static unsafe uint ReadQbDword(uint* fileReader, ref int iterator, long available) {
			if (iterator < 0 || iterator >= available) {
				throw new Exception("Qb file corrupt, layer data exceeds file length");
			}
			return fileReader[iterator++];
		}

		/// <summary>
		/// Pass one reads only headers and skips voxel payloads to find min and max; pass two
		/// rewinds to the starting position and paints. With flatten, every visible layer lands in
		/// one buffer, and later layers overwrite earlier ones wherever their alpha is nonzero.
		/// Without flatten, each layer becomes its own VoxelObject sized to the shared box.
		/// </summary>
		public static unsafe Dictionary<string, VoxelObject> InnerLoadQb(MemoryStream stream, string resourceName, bool flatten, Vector3I offset, Vector3I sizeLimit) {
			QbLayer layer = new QbLayer();
			var result = new Dictionary<string, VoxelObject>();

			// Starting both corners at zero keeps the origin inside the box even when every layer
			// lies away from it.
			var min = new Vector3I(0);
			var max = new Vector3I(0);

			long initialPos = stream.Position;

			stream.ReadUInt(); // version
			stream.ReadUInt(); // color format
			// Header dwords are version, color format, z orientation, compression and visibility
			// mask, then the layer count; pass one needs only orientation and compression.
			bool zAxisOrientationBool = stream.ReadUInt() == 1;
			bool compressedBool = stream.ReadUInt() == 1; // is compressed
			stream.ReadUInt(); // visibility mask
			uint layers = stream.ReadUInt();

			for (int j = 0; j < (int)layers; j++) {
				string name = stream.ReadString();
				int sizeX = stream.ReadInt();
				int sizeY = stream.ReadInt();
				int sizeZ = stream.ReadInt();
				int posX = stream.ReadInt();
				int posY = stream.ReadInt();
				int posZ = stream.ReadInt();
				if (zAxisOrientationBool) {
					// With flipped z the layer's far edge becomes its start: posZ 2 with sizeZ 4
					// becomes -6.
					posZ = -posZ - sizeZ;
				}
				if (sizeX < 0 || sizeY < 0 || sizeZ < 0) {
					throw new Exception("Qb file " + "'" + resourceName + "' corrupt, negative layer size " +
					                    "(x: " + sizeX + " y: " + sizeY + " z: " + sizeZ + ")");
				}
				bool layerIgnorable = IgnorableLayersFilter(name);
				// Empty and ignorable layers do not widen the box.
				if (!layerIgnorable && sizeX != 0 && sizeY != 0 && sizeZ != 0) {
					min = Vector3I.Min(min, new Vector3I(posX, posY, posZ));
					max = Vector3I.Max(max, new Vector3I(posX, posY, posZ) + new Vector3I(sizeX, sizeY, sizeZ));
				}

				if (!compressedBool) {
					// An uncompressed payload is sizeX * sizeY * sizeZ dwords and is skipped
					// without reading.
					stream.Seek(sizeZ * sizeY * sizeX * 4, SeekOrigin.Current);
				} else {
					// A compressed payload has no stored length, so it is walked dword by dword. A
					// 6 ends a slice, a 2 is followed by a count and a color that are stepped
					// over, and any other value is one voxel. The walked length is then seeked
					// past.
					fixed (byte* memStreamPointer = &stream.GetBuffer() [stream.Seek(0, SeekOrigin.Current)]) {
						var fileReader = (uint*)memStreamPointer;
						long available = (stream.Length - stream.Position) / 4;
						int iterator = 0;
						for (int i = 0; i < sizeZ; ++i) {
							while (true) {
								uint dword = ReadQbDword(fileReader, ref iterator, available);
								if (dword == 6) { //next slice
									break;
								}
								if (dword == 2) { //skip
									iterator += 2;
								}
							}
						}
						stream.Seek(iterator * 4, SeekOrigin.Current);
					}
				}
			}
			stream.Position = initialPos;

			// Shifting by -min moves the lowest corner to zero. Example: one layer at x -3 with
			// sizeX 5 gives min x -3 and max x 2, so addedOffset x is 3 and the box is 5 wide.
			Vector3I addedOffset = min * -1;
			Vector3I boundingBox = max + addedOffset;

			stream.ReadUInt(); // version
			bool colorformatBool = stream.ReadUInt() == 1; // color format
			zAxisOrientationBool = stream.ReadUInt() == 1; // z-axis orientation
			bool compressedBool2 = stream.ReadUInt() == 1; // is compressed
			bool visibilityMaskEncodedBool = stream.ReadUInt() == 1; // visibility mask
			uint layers2 = stream.ReadUInt();
			for (int k = 0; k < (int)layers2; k++) {
				string name = stream.ReadString();
				int sizeX = stream.ReadInt();
				int sizeY = stream.ReadInt();
				int sizeZ = stream.ReadInt();
				int posX = stream.ReadInt() + addedOffset.X;
				int posY = stream.ReadInt() + addedOffset.Y;
				// Z is shifted only after the orientation flip, because pass one measured the box
				// on flipped values.
				int posZ = stream.ReadInt();
				if (zAxisOrientationBool) {
					posZ = -posZ - sizeZ;
				}
				posZ += addedOffset.Z;
				// Called for every layer. In layered mode, after ToVoxelObject empties the buffer,
				// the next layer gets a fresh full-size one; in flatten mode every call after the
				// first returns early.
				layer.Resize(boundingBox.X, boundingBox.Y, boundingBox.Z);

				bool layerIgnorable = IgnorableLayersFilter(name);
				string name2 = name;
				if (!flatten) {
					// Copied-layer names are folded to their base name, and the change is logged
					// with the original name.
					name = StripCopiedLayerNumber(name);
					if (name != name2) {
						Logger.WriteLine("Misnamed layer in qb file:" + resourceName + ". Layer Name:" + name2);
					}
				}
				if (!layerIgnorable) {
					fixed (byte* memStreamPointer = &stream.GetBuffer() [stream.Seek(0, SeekOrigin.Current)]) {
						var fileReader = (uint*)memStreamPointer;
						long available = (stream.Length - stream.Position) / 4;
						int iterator = 0;
						// Uncompressed voxels come x fastest, then y, then z. Colors with alpha 0
						// are not written, so earlier content shows through.
						if (!compressedBool2) {
							for (int z = 0; z < sizeZ; z++) {
								for (int y = 0; y < sizeY; y++) {
									for (int x = 0; x < sizeX; x++) {
										Color color;
										// A color format of 1 reads dwords as BGRA; any other
										// value reads them as RGBA.
										if (colorformatBool) {
											color = ColorMath.FromBgra(ReadQbDword(fileReader, ref iterator, available));
										} else {
											color = ColorMath.FromRgba(ReadQbDword(fileReader, ref iterator, available));
										}
										if ((color.PackedValue & 4278190080u) != 0u) {
											layer.Data[posX + x + (posZ + z) * layer.Width + (posY + y) * layer.Width * layer.Depth] = color;
										}
									}
								}
							}
						} else {
							// Each slice is one z plane. Inside it, indexInSlice counts voxels,
							// with x = indexInSlice % sizeX and y row = indexInSlice / sizeX.
							for (int y = 0; y < sizeZ; ++y) {
								int indexInSlice = 0;
								while (true) {
									uint dword = ReadQbDword(fileReader, ref iterator, available);
									if (dword == 6) { //next slice
										break;
									}
									if (dword == 2) {
										uint count = ReadQbDword(fileReader, ref iterator, available);
										dword = ReadQbDword(fileReader, ref iterator, available);
										Color color;
										if (colorformatBool) {
											color = ColorMath.FromBgra(dword);
										} else {
											color = ColorMath.FromRgba(dword);
										}
										long end = count + indexInSlice;
										int offsetBetweenZ = layer.Width * layer.Depth;
										int x = indexInSlice % sizeX;
										// offsetBetweenZ is Width * Depth, which is the stride of
										// one y row in this layout, so adding it moves the cursor
										// to the next y. Example: sizeX 4, indexInSlice 6 and
										// count 5 start at y row 1, x 2; the run writes x 2 and 3,
										// wraps to row 2, writes x 0 to 2, and leaves indexInSlice
										// at 11.
										int cursor = posX + (posY * offsetBetweenZ) + ((y + posZ) * layer.Width) + (indexInSlice / sizeX * offsetBetweenZ);
										if ((color.PackedValue & 4278190080u) != 0u) {
											while (indexInSlice < end) {
												layer.Data[cursor+x] = color;
												indexInSlice++;
												x++;
												if (x == sizeX) {
													x = 0;
													cursor += offsetBetweenZ;
												}
											}
										} else {
											// Transparent runs write nothing but still advance the
											// position.
											while (indexInSlice < end) {
												indexInSlice++;
												x++;
												if (x == sizeX) {
													x = 0;
													cursor += offsetBetweenZ;
												}
											}
										}
									} else {
										// A dword other than 2 or 6 is a single voxel color.
										int x = indexInSlice % sizeX;
										int z = indexInSlice / sizeX;
										indexInSlice++;
										Color color;
										if (colorformatBool) {
											color = ColorMath.FromBgra(dword);
										} else {
											color = ColorMath.FromRgba(dword);
										}
										if ((color.PackedValue & 4278190080u) != 0u) {
											layer.Data[x + posX + (y + posZ) * layer.Width + (z + posY) * layer.Width * layer.Depth] = color;
										}
									}
								}
							}
						}
						// iterator counted dwords from the pinned start, so the stream moves past
						// exactly the data just read.
						stream.Seek(iterator * 4, SeekOrigin.Current);
					}

					if (!flatten) {
						// Names must be unique after stripping; Body and Body_1 both map to Body,
						// so the second of them throws here.
						if (result.ContainsKey(name)) {
							throw new Exception("Qb has multiple layers named: " + name + ". (" + name2 + ") in File: " + resourceName);
						}
						result.Add(name, layer.ToVoxelObject(zAxisOrientationBool, visibilityMaskEncodedBool, offset, sizeLimit));
					}
				} else {
					// Ignorable layers are stepped over the same way as in pass one.
					if (!compressedBool2) {
						stream.Seek(sizeY * sizeX * sizeZ * 4, SeekOrigin.Current);
					} else {
						fixed (byte* memStreamPointer = &stream.GetBuffer() [stream.Seek(0, SeekOrigin.Current)]) {
							var fileReader = (uint*)memStreamPointer;
							long available = (stream.Length - stream.Position) / 4;
							int iterator = 0;
							for (int i = 0; i < sizeZ; ++i) {
								while (true) {
									uint dword = ReadQbDword(fileReader, ref iterator, available);
									if (dword == 6) { //next slice
										break;
									}
									if (dword == 2) { //skip
										iterator += 2;
									}
								}
							}
							stream.Seek(iterator * 4, SeekOrigin.Current);
						}
					}
				}
			}
			// LoadQb reads its result from this empty-string key.
			if (flatten) {
				result.Add(string.Empty, layer.ToVoxelObject(zAxisOrientationBool, visibilityMaskEncodedBool, offset, sizeLimit));
			}
			// Releases the buffer if one is still held. In layered mode this happens when the last
			// layer was ignorable, because Resize allocated a buffer that no ToVoxelObject took.
			layer.Dispose();
			return result;
		}

		/// <summary>
		/// Runs pass one over every stream, rewinding each to its start, to get one box spanning
		/// all their layers. It then paints all layers of all streams into a single buffer. The
		/// orientation and visibility flags used by the final ToVoxelObject come from the last
		/// stream's header.
		/// </summary>
		public static unsafe Dictionary<string, VoxelObject> InnerLoadMultQbToSingular(List<MemoryStream> streams, string resourceName, Vector3I offset, Vector3I sizeLimit) {
			QbLayer layer = new QbLayer();
			var result = new Dictionary<string, VoxelObject>();

			var min = new Vector3I(0);
			var max = new Vector3I(0);

			bool zAxisOrientationBool = false;
			bool visibilityMaskEncodedBool = false;
			foreach (var stream in streams) {
				long initialPos = stream.Position;

				stream.ReadUInt(); // version
				stream.ReadUInt(); // color format
				zAxisOrientationBool = stream.ReadUInt() == 1; // z-axis orientation
				bool compressedBool = stream.ReadUInt() == 1; // is compressed
				stream.ReadUInt(); // visibility mask
				uint layers = stream.ReadUInt();

				for (int j = 0; j < (int)layers; j++) {
					string name = stream.ReadString();
					int sizeX = stream.ReadInt();
					int sizeY = stream.ReadInt();
					int sizeZ = stream.ReadInt();
					int posX = stream.ReadInt();
					int posY = stream.ReadInt();
					int posZ = stream.ReadInt();
					if (zAxisOrientationBool) {
						posZ = -posZ - sizeZ;
					}
					if (sizeX < 0 || sizeY < 0 || sizeZ < 0) {
						throw new Exception("Qb file " + "'" + resourceName + "' corrupt, negative layer size " +
											"(x: " + sizeX + " y: " + sizeY + " z: " + sizeZ + ")");
					}
					bool layerIgnorable = IgnorableLayersFilter(name);
					if (!layerIgnorable && sizeX != 0 && sizeY != 0 && sizeZ != 0) {
						min = Vector3I.Min(min, new Vector3I(posX, posY, posZ));
						max = Vector3I.Max(max, new Vector3I(posX, posY, posZ) + new Vector3I(sizeX, sizeY, sizeZ));
					}

					if (!compressedBool) {
						stream.Seek(sizeZ * sizeY * sizeX * 4, SeekOrigin.Current);
					} else {
						fixed (byte* memStreamPointer = &stream.GetBuffer() [stream.Seek(0, SeekOrigin.Current)]) {
							var fileReader = (uint*)memStreamPointer;
							long available = (stream.Length - stream.Position) / 4;
							int iterator = 0;
							for (int i = 0; i < sizeZ; ++i) {
								while (true) {
									uint dword = ReadQbDword(fileReader, ref iterator, available);
									if (dword == 6) { //next slice
										break;
									}
									if (dword == 2) { //skip
										iterator += 2;
									}
								}
							}
							stream.Seek(iterator * 4, SeekOrigin.Current);
						}
					}
				}
				stream.Position = initialPos;
			}
			foreach (var stream in streams) {
				// The same shift and box apply to every stream, so layers from different files
				// keep their relative positions.
				Vector3I addedOffset = min * -1;
				Vector3I boundingBox = max + addedOffset;

				stream.ReadUInt(); // version
				bool colorformatBool = stream.ReadUInt() == 1; // color format
				zAxisOrientationBool = stream.ReadUInt() == 1; // z-axis orientation
				bool compressedBool2 = stream.ReadUInt() == 1; // is compressed
				visibilityMaskEncodedBool = stream.ReadUInt() == 1; // visibility mask
				uint layers2 = stream.ReadUInt();
				for (int k = 0; k < (int)layers2; k++) {
					string name = stream.ReadString();
					int sizeX = stream.ReadInt();
					int sizeY = stream.ReadInt();
					int sizeZ = stream.ReadInt();
					int posX = stream.ReadInt() + addedOffset.X;
					int posY = stream.ReadInt() + addedOffset.Y;
					int posZ = stream.ReadInt();
					if (zAxisOrientationBool) {
						posZ = -posZ - sizeZ;
					}
					posZ += addedOffset.Z;
					layer.Resize(boundingBox.X, boundingBox.Y, boundingBox.Z);

					bool layerIgnorable = IgnorableLayersFilter(name);
					string name2 = name;
					if (!layerIgnorable) {
						fixed (byte* memStreamPointer = &stream.GetBuffer() [stream.Seek(0, SeekOrigin.Current)]) {
							var fileReader = (uint*)memStreamPointer;
							long available = (stream.Length - stream.Position) / 4;
							int iterator = 0;
							if (!compressedBool2) {
								for (int z = 0; z < sizeZ; z++) {
									for (int y = 0; y < sizeY; y++) {
										for (int x = 0; x < sizeX; x++) {
											Color color;
											if (colorformatBool) {
												color = ColorMath.FromBgra(ReadQbDword(fileReader, ref iterator, available));
											} else {
												color = ColorMath.FromRgba(ReadQbDword(fileReader, ref iterator, available));
											}
											if ((color.PackedValue & 4278190080u) != 0u) {
												layer.Data[posX + x + (posZ + z) * layer.Width + (posY + y) * layer.Width * layer.Depth] = color;
											}
										}
									}
								}
							} else {
								for (int y = 0; y < sizeZ; ++y) {
									int indexInSlice = 0;
									while (true) {
										uint dword = ReadQbDword(fileReader, ref iterator, available);
										if (dword == 6) { //next slice
											break;
										}
										if (dword == 2) {
											uint count = ReadQbDword(fileReader, ref iterator, available);
											dword = ReadQbDword(fileReader, ref iterator, available);
											Color color;
											if (colorformatBool) {
												color = ColorMath.FromBgra(dword);
											} else {
												color = ColorMath.FromRgba(dword);
											}
											long end = count + indexInSlice;
											int offsetBetweenZ = layer.Width * layer.Depth;
											int x = indexInSlice % sizeX;
											int cursor = posX + (posY * offsetBetweenZ) + ((y + posZ) * layer.Width) + (indexInSlice / sizeX * offsetBetweenZ);
											if ((color.PackedValue & 4278190080u) != 0u) {
												while (indexInSlice < end) {
													layer.Data[cursor + x] = color;
													indexInSlice++;
													x++;
													if (x == sizeX) {
														x = 0;
														cursor += offsetBetweenZ;
													}
												}
											} else {
												while (indexInSlice < end) {
													indexInSlice++;
													x++;
													if (x == sizeX) {
														x = 0;
														cursor += offsetBetweenZ;
													}
												}
											}
										} else {
											int x = indexInSlice % sizeX;
											int z = indexInSlice / sizeX;
											indexInSlice++;
											Color color;
											if (colorformatBool) {
												color = ColorMath.FromBgra(dword);
											} else {
												color = ColorMath.FromRgba(dword);
											}
											if ((color.PackedValue & 4278190080u) != 0u) {
												layer.Data[x + posX + (y + posZ) * layer.Width + (z + posY) * layer.Width * layer.Depth] = color;
											}
										}
									}
								}
							}
							stream.Seek(iterator * 4, SeekOrigin.Current);
						}
					} else {
						if (!compressedBool2) {
							stream.Seek(sizeZ * sizeY * sizeX * 4, SeekOrigin.Current);
						} else {
							fixed (byte* memStreamPointer = &stream.GetBuffer()[stream.Seek(0, SeekOrigin.Current)]) {
								var fileReader = (uint*)memStreamPointer;
								long available = (stream.Length - stream.Position) / 4;
								int iterator = 0;
								for (int i = 0; i < sizeZ; ++i) {
									while (true) {
										uint dword = ReadQbDword(fileReader, ref iterator, available);
										if (dword == 6) { //next slice
											break;
										}
										if (dword == 2) { //skip
											iterator += 2;
										}
									}
								}
								stream.Seek(iterator * 4, SeekOrigin.Current);
							}
						}
					}
				}
			}
			result.Add(string.Empty, layer.ToVoxelObject(zAxisOrientationBool, visibilityMaskEncodedBool, offset, sizeLimit));
			layer.Dispose();
			return result;
		}

		/// <summary>
		/// Writes one layer at position zero in compressed form. For each z plane, voxels are
		/// walked x fastest then y; runs of three or more equal colors become 2, count, color,
		/// shorter runs are written as plain colors, and a 6 closes the plane.
		/// </summary>
		public static void SaveQb(Vector3I size, Color[] data, string layerName, string file) {
			// BinaryWriter.Write(string) prefixes the text with its byte length in 7-bit encoded
			// form, which is a single byte up to 127 bytes, so this limit keeps ASCII names to a
			// one-byte prefix.
			if (layerName.Length > 127) {
				throw new Exception("Layer name too long " + layerName);
			}
			if (size.AnyFactorSmallerThan(Vector3I.Zero)) {
				throw new Exception("size must not be negative " + size);
			}
			using (var qbStream = new BinaryWriter(new FileStream(file, FileMode.Create))) {
				// Header: four version bytes, then color format 0, z orientation 0, compressed 1,
				// visibility mask 0 and a layer count of 1.
				qbStream.Write((byte)1);
				qbStream.Write((byte)1);
				qbStream.Write((byte)0);
				qbStream.Write((byte)0);
				qbStream.Write(0u);
				qbStream.Write(0u);
				qbStream.Write(1u);
				qbStream.Write(0u);
				qbStream.Write(1u);
				qbStream.Write(layerName);
				qbStream.Write(size.X);
				qbStream.Write(size.Y);
				qbStream.Write(size.Z);
				// The layer position is written as zero on all three axes.
				qbStream.Write(0);
				qbStream.Write(0);
				qbStream.Write(0);

				// Example: five red voxels emit 2, 5, red; two red voxels emit red, red; a run of
				// 0 emits nothing.
				Action<Color, int> writeRun = (Color color, int run) => {
					if (run > 0) {
						int count = 1;
						if (run > 2) {
							qbStream.Write(2u);
							qbStream.Write((uint)run);
						} else {
							count = run;
						}
						for (int i = 0; i < count; i++) {
							qbStream.Write(color.PackedValue);
						}
					}
				};

				for (int z = 0; z < size.Z; ++z) {
					int i = 0;
					// previousColor starts as White with run 0, so the first change of color
					// flushes an empty run. If the first voxel is white, the run simply continues
					// from 0.
					Color previousColor = Color.White;
					int run = 0;
					while (i < size.X * size.Y) {
						int x = i % size.X;
						int y = i / size.X;
						var color = data[x + z * size.X + y * size.X * size.Z];
						// Colors are normalized before comparing so that runs match: alpha 0
						// becomes Transparent, and any other alpha becomes 255, which also drops
						// partial transparency.
						if ((color.PackedValue & 4278190080u) == 0u) {
							color = Color.Transparent;
						} else {
							color.PackedValue |= 4278190080u;
						}
						if (color != previousColor) {
							writeRun(previousColor, run);
							run = 0;
						}
						previousColor = color;
						++run;
						++i;
					}
					// The plane's last run is flushed before its 6 marker, so runs never cross
					// planes.
					writeRun(previousColor, run);
					run = 0;
					qbStream.Write(6u);
				}
			}
		}
	}
}
