/*
 * Holds one level-of-detail chunk's mesh as a VertexDrawable, as a compressed memory stream, or as
 * neither when empty, with a reference count that disposes both on the last Release. Compress
 * fills the stream from the drawable and Uncompress rebuilds the drawable from the stream; each
 * returns early when its target already exists or the chunk is empty. WriteStream, StreamLength,
 * Same and WriteFilteredStream read the stream, so a non-empty chunk built from a drawable needs
 * Compress before them. Stream access locks on the instance, and every public method but the
 * constructors throws ObjectDisposedException once disposed.
 */
using System;
using System.IO;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Lod {

	public sealed class LodChunk {
		/// <summary>
		/// True when there is no mesh data; set by the constructors, and later by a failed decode.
		/// </summary>
		public bool Empty;
		public VertexDrawable Drawable;
		public LodChunkKey Key;
		private MemoryStream _stream;
		private bool _disposed;
		/// <summary>
		/// Starts at 1 for the creator; Acquire adds a holder and Release drops one, disposing at
		/// zero.
		/// </summary>
		private int _refcount;

		/// <summary>
		/// Nulls the caller's reference before decrementing so that holder cannot use the chunk
		/// again; a count below zero throws, and reaching zero disposes.
		/// </summary>
		public static void Release(ref LodChunk chunk) {
			LodChunk chunkSafe = chunk;
			chunk = null;
			if (chunkSafe._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			int count = Interlocked.Decrement(ref chunkSafe._refcount);

			if (count < 0) {
				throw new Exception();
			} 

			if (count == 0) {
				chunkSafe.Dispose();
			}
		}

		/// <summary>
		/// Only adds a reference to a chunk that is still held: if the incremented count is 1 or
		/// less, the count had been 0 or below and this throws.
		/// </summary>
		public void Acquire() {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			int count = Interlocked.Increment(ref this._refcount);

			if (count <= 1) {
				throw new Exception();
			}
		}

		public LodChunk(LodChunkKey key) {
			this.Key = key;
			this._stream = null;
			this.Drawable = null;
			this.Empty = true;
			this._refcount = 1;
		}

		/// <summary>
		/// A zero-length stream is handed back to the allocator and the chunk is marked empty.
		/// </summary>
		public LodChunk(LodChunkKey key, MemoryStream stream) {
			this.Key = key;
			this.Empty = stream.Length == 0;

			if (this.Empty) {
				Allocator.MemoryStreamAllocator.Release(ref stream);
			}

			this._stream = stream;
			this._refcount = 1;
		}

		/// <summary>
		/// A null drawable, or one with no vertices, makes the chunk empty, and Drawable is left
		/// null.
		/// </summary>
		public LodChunk(LodChunkKey key, VertexDrawable vertexDrawable) {
			this.Key = key;
			this.Drawable = vertexDrawable;

			if (this.Drawable == null) {
				this.Empty = true;
			} else {
				this.Empty = this.Drawable.VerticesCount == 0;
				if (this.Empty) {
					this.Drawable = null;
				}
			}
			this._refcount = 1;
		}

		/// <summary>
		/// Clamps the position into the box running from the key corner to corner plus side length,
		/// so the result is 0 inside the box and the straight distance to the nearest face, edge or
		/// corner outside it.
		/// </summary>
		public double DistanceToChunk(Vector3D position) {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			int sideLength = this.Key.SideLength();
			Vector3D chunk = this.Key.Key.Vector3D();
			// size is added only for the max vector => coordinates are exclusive max.
			Vector3D chunkMax = chunk + new Vector3D(sideLength);
			Vector3D nearest = Vector3D.Min(chunkMax, Vector3D.Max(chunk, position));
			double distance = (position - nearest).Length();

			return distance;
		}

		/// <summary>
		/// The stream is decoded from its current position to its end, so the position must be at
		/// the data start. On corrupt data the key is logged, the chunk is marked empty and
		/// Drawable stays null.
		/// </summary>
		public void Uncompress() {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this.Drawable != null || this.Empty) {
				return;
			}

			if (this._stream.Length == 0) {
				this.Drawable = null;
				this.Empty = true;
			} else {
				lock (this) {
					try {
						byte[] data = this._stream.GetBuffer();
						int offset = (int)this._stream.Seek(0, SeekOrigin.Current);
						int length = (int)this._stream.Remainder();

						this.Drawable = VertexDrawable.InstanceFromCompressedStream(data, offset, length);

					} catch (Exception e) {
						Logger.LogException("Corrupted data for lodchunk: " + this.Key, e);
						this.Empty = true;
					}
				}
			}
		}

		/// <summary>
		/// Encodes into a large pooled work stream, rewinds it, and keeps a copy as the stored
		/// stream; the work stream goes back to the pool. The drawable is kept.
		/// </summary>
		public void Compress() {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this._stream != null || this.Empty) {
				return;
			}

			lock (this) {
				MemoryStream workStream = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
				this.Drawable.CompressedWriteToStream(workStream, true);
				workStream.Seek(0, SeekOrigin.Begin);

				this._stream = Allocator.MemoryStreamAllocator.CloneMemoryStream(workStream);
				Allocator.MemoryStreamAllocator.Release(ref workStream);
			}
		}

		/// <summary>
		/// Releases whichever of the drawable and the stream exist; a second call throws.
		/// </summary>
		public void Dispose() {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this.Drawable != null) {
				VertexDrawable.Release(ref this.Drawable);
			}
			if (this._stream != null) {
				Allocator.MemoryStreamAllocator.Release(ref this._stream);
			}

			this._disposed = true;
		}

		/// <summary>
		/// Copies the stored bytes, then rewinds the stored stream to 0 so later reads start at the
		/// data again.
		/// </summary>
		public void WriteStream(MemoryStream stream) {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this.Empty) {
				return;
			}

			lock (this) {
				this._stream.CopyToMemoryStream(stream);
				this._stream.Seek(0, SeekOrigin.Begin);
			}
		}

		public long StreamLength() {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this.Empty) {
				return 0;
			}

			lock (this) {
				return this._stream.Length;
			}
		}

		/// <summary>
		/// Two empty chunks with the same key count as the same; non-empty ones also need equal
		/// bytes.
		/// </summary>
		public bool Same(LodChunk oldValue) {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (!this.Key.Equals(oldValue.Key)) {
				return false;
			}

			if (this.StreamLength() != oldValue.StreamLength()) {
				return false;
			}

			if (this.StreamLength() > 0) {
				return this._stream.EqualContent(oldValue._stream);
			}

			return true;
		}

		/// <summary>
		/// Writes one record: VLQ count 1, the packed chunk key, VLQ depth, an int byte length and
		/// that many compressed bytes. activeFaceFilter reports the filter the written data
		/// reflects, and an empty chunk reports 63.
		/// </summary>
		public void WriteFilteredStream(MemoryStream stream, int faceFilter, out int activeFaceFilter) {
			if (this._disposed) {
				throw new ObjectDisposedException("LodChunk");
			}

			if (this.Empty) {
				activeFaceFilter = 63;
			} else {
				activeFaceFilter = faceFilter;
			}

			// An empty chunk or a zero filter writes a record of length 0.
			if (this.Empty || faceFilter == 0) {
				stream.WriteVlq(1);
				stream.WriteULong(Key.Key.ToPacked());
				stream.WriteVlq(Key.Depth);
				stream.WriteInt(0);
			} else if(faceFilter == 63) {
				stream.WriteVlq(1);
				stream.WriteULong(Key.Key.ToPacked());
				stream.WriteVlq(Key.Depth);

				lock (this) {
					stream.WriteInt((int)this._stream.Length);
					this._stream.CopyToMemoryStream(stream);
					this._stream.Seek(0, SeekOrigin.Begin);
				}
			} else {
				// Any other filter decodes a temporary drawable and filters its faces, which also
				// sets activeFaceFilter.
				VertexDrawable filteredDrawable;
				try {
					lock (this) {
						byte[] data = this._stream.GetBuffer();
						int offset = (int) this._stream.Seek(0, SeekOrigin.Current);
						int length = (int)this._stream.Remainder();

						filteredDrawable = VertexDrawable.InstanceFromCompressedStream(data, offset, length);
					}
				} catch (Exception e) {
					Logger.LogException("Corrupted data for lodchunk: " + Key, e);
					this.Empty = true;
					// Marking the chunk empty first makes the retry take the empty branch, writing
					// a zero-length record and reporting 63.
					this.WriteFilteredStream(stream, faceFilter, out activeFaceFilter);
					return;
				}

				VertexDrawableFaceFilter.Filter(faceFilter, filteredDrawable, out activeFaceFilter);

				stream.WriteVlq(1);
				stream.WriteULong(Key.Key.ToPacked());
				stream.WriteVlq(Key.Depth);

				if (filteredDrawable.VerticesCount == 0) {
					// All filtered out.
					stream.WriteInt(0);
				} else {
					// If filtering leaves the active filter at 63, the stored bytes are reused
					// instead of re-encoding.
					if (activeFaceFilter == 63) {
						// Unchanged
						lock (this) {
							stream.WriteInt((int) this._stream.Length);
							this._stream.CopyToMemoryStream(stream);
							this._stream.Seek(0, SeekOrigin.Begin);
						}
					} else {
						// Filtered, recompress.

						long lengthStreamPosition = stream.Position;
						// Writes a placeholder length, encodes after it, then seeks back to
						// overwrite it with the encoded byte count and returns to the end.
						stream.WriteInt(0);
						long dataStreamPosition = stream.Position;;

						filteredDrawable.CompressedWriteToStream(stream, false);

						long endStreamPosition = stream.Position;
						int lengthWritten = (int) (endStreamPosition - dataStreamPosition);

						stream.Position = lengthStreamPosition;
						stream.WriteInt(lengthWritten);
						stream.Position = endStreamPosition;
					}
				}

				// The temporary drawable is disposed on every path that wrote a record here.
				filteredDrawable.Dispose();
			}
		}
	}
}
