/*
 * Pooled network packet that carries a kind, an optional serialized blob stream and an optional
 * data stream. Each Initialize overload requires a recycled packet and marks it live. It fills the
 * streams by serializing, by cloning or by taking over the caller's stream, then sets Blob, read
 * back from the blob stream when there is one and otherwise new and empty. Recycle releases the
 * blob and streams and returns the packet to DataPacketAllocator. Afterwards Blob, CopyData,
 * TakeData, ApplyData and Clone throw.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Data {
	using static Dornenor.Allocator;

	public sealed class DataPacket {

		internal MemoryStream BlobStream;
		internal MemoryStream DataStream;
		private Blob _blob;
	
		/// <summary>
		/// True while the packet is pooled; a new packet starts recycled, so it must be initialized
		/// before use.
		/// </summary>
		public bool Recycled;
		public DataPacketKind Kind;

		public DataPacket() {
			this.Recycled = true;
		}

		public DataPacket Initialize(DataPacketKind kind, Blob blob, Blob data = null, bool writeDataFull = true) {
			// Initializing a live packet throws, so a packet cannot be reused without Recycle.
			if (!this.Recycled) throw new Exception();
			this.Recycled = false;
			this.Kind = kind;

			if (blob != null) {
				this.BlobStream = MemoryStreamAllocator.Allocate(1048576);
				blob.WriteFull(this.BlobStream);
				this.BlobStream.Seek(0L, SeekOrigin.Begin);
				// A stream of at most one byte is released, leaving the field null; longer streams
				// are compacted.
				if (!(this.BlobStream.Length > 1L)) { MemoryStreamAllocator.Release(ref this.BlobStream); } else MemoryStreamAllocator.CompactMemoryStream(ref this.BlobStream);
			}
			if (data != null) {
				this.DataStream = MemoryStreamAllocator.Allocate(1048576);
				// writeDataFull chooses between WriteFull and Write for the data blob.
				if (writeDataFull) data.WriteFull(this.DataStream); else data.Write(this.DataStream);
				this.DataStream.Seek(0L, SeekOrigin.Begin);
				if (!(this.DataStream.Length > 1L)) { MemoryStreamAllocator.Release(ref this.DataStream); } else MemoryStreamAllocator.CompactMemoryStream(ref this.DataStream);
			}
			var allocator = BlobAllocator.AcquireAllocator();
			try {
				// Blob is rebuilt from the serialized stream, so it is independent of the blob
				// passed in; without a stream it is a new empty blob.
				if (this.BlobStream != null && this.BlobStream.Length > 0L) {
					this.Blob = allocator.NewBlob(full: true);
					this.Blob.ReadConstructionStream(this.BlobStream, allocator);
					// Reading moved the position, so the stream is rewound for whoever reads it
					// next.
					this.BlobStream.Seek(0L, SeekOrigin.Begin);
				} else this.Blob = allocator.NewBlob(full: true);
			} finally {
				BlobAllocator.ReleaseAllocator(ref allocator);
			}
			return this;
		}

		public DataPacket Initialize(DataPacketKind kind, Blob blob, MemoryStream dataStream, bool giveStream) {
			if (!this.Recycled) throw new Exception();
			this.Recycled = false;
			this.Kind = kind;

			this.BlobStream = MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
			blob.WriteFull(this.BlobStream);
			this.BlobStream.Seek(0L, SeekOrigin.Begin);
			if (!(this.BlobStream.Length > 1L)) { MemoryStreamAllocator.Release(ref this.BlobStream); } else MemoryStreamAllocator.CompactMemoryStream(ref this.BlobStream);

			// With giveStream the packet takes the stream and releases it on Recycle; otherwise it
			// keeps a clone and the caller keeps the original.
			if (giveStream) this.DataStream = dataStream; else {
				if (dataStream != null) {
					this.DataStream = MemoryStreamAllocator.CloneMemoryStream(dataStream);
				}
			}
			{
				var allocator = BlobAllocator.AcquireAllocator();
				try {
					if (this.BlobStream != null && this.BlobStream.Length > 0L) {
						this.Blob = allocator.NewBlob(full: true);
						this.Blob.ReadConstructionStream(this.BlobStream, allocator);
						this.BlobStream.Seek(0L, SeekOrigin.Begin);
					} else this.Blob = allocator.NewBlob(full: true);
				} finally {
					BlobAllocator.ReleaseAllocator(ref allocator);
				}
			}
			return this;
		}

		internal DataPacket Initialize(DataPacketKind kind, MemoryStream blob, MemoryStream data, bool giveStreams) {
			if (!Recycled) throw new Exception();
			Recycled = false;
			Kind = kind;

			// With giveStreams the packet owns the given streams; otherwise it clones each
			// non-null one.
			if (giveStreams) {
				this.BlobStream = blob;
				this.DataStream = data;
			} else {
				if (blob != null) {
					this.BlobStream = MemoryStreamAllocator.CloneMemoryStream(blob);
				}
				if (data != null) {
					this.DataStream = MemoryStreamAllocator.CloneMemoryStream(data);
				}
			}
			var allocator = BlobAllocator.AcquireAllocator();
			try {
				if (this.BlobStream != null && this.BlobStream.Length > 0L) {
					this.Blob = allocator.NewBlob(full: true);
					this.Blob.ReadConstructionStream(this.BlobStream, allocator);
					this.BlobStream.Seek(0L, SeekOrigin.Begin);
				} else this.Blob = allocator.NewBlob(full: true);
			} finally {
				BlobAllocator.ReleaseAllocator(ref allocator);
			}
			return this;
		}

		public DataPacket Initialize(DataPacketKind kind, MemoryStream data, bool giveStream = false) {
			if (!Recycled) throw new Exception();
			Recycled = false;
			Kind = kind;

			if (giveStream) {
				DataStream = data;
			} else {
				if (data != null) {
					DataStream = MemoryStreamAllocator.CloneMemoryStream(data);
				}
			}
			if (DataStream != null) DataStream.Seek(0L, SeekOrigin.Begin);
			// This overload has no blob stream, so Blob is a new empty one.
			this.BlobStream = null;
			Blob = BlobAllocator.Blob(true);
			return this;
		}

		public DataPacket Initialize(DataPacketKind kind) {
			if (!this.Recycled) throw new Exception();
			this.Recycled = false;
			this.Kind = kind;
			this.DataStream = null;
			this.BlobStream = null;
			this.Blob = BlobAllocator.Blob(true);
			return this;
		}

		public Blob Blob {
			get {
				// Reading the blob of a pooled packet throws.
				if (this.Recycled) throw new Exception();
				return this._blob;
			}
			private set {
				this._blob = value;
			}
		}

		public void Recycle() {
			// Recycling twice throws, so the packet is not handed back to the pool twice.
			if (Recycled) throw new Exception();
			Kind = DataPacketKind.Invalid;
			Recycled = true;
			if (_blob != null) {
				Blob.Deallocate(ref _blob);
			}
			if (this.BlobStream != null) {
				MemoryStreamAllocator.Release(ref this.BlobStream);
			}
			if (this.DataStream != null) {
				MemoryStreamAllocator.Release(ref this.DataStream);
			}
			var self = this;
			// Release takes its argument by ref, so a local copy of this reference is passed.
			Dornenor.Allocator.DataPacketAllocator.Release(ref self);
		}

		public MemoryStream CopyData() {
			if (this.Recycled) throw new Exception();
			if (this.DataStream == null) return null;
			else return MemoryStreamAllocator.CloneMemoryStream(this.DataStream);
		}

		/// <summary>
		/// The stream is detached, so Recycle no longer releases it and the caller becomes its
		/// owner.
		/// </summary>
		public MemoryStream TakeData() {
			if (this.Recycled) throw new Exception();
			var data = this.DataStream;
			this.DataStream = null;
			return data;
		}

		public void ApplyData(Blob data) {
			if (this.Recycled) throw new Exception();
			// An absent or empty data stream leaves the target blob untouched.
			if (this.DataStream == null || this.DataStream.Length == 0L) return;
			data.Read(this.DataStream);
			// Rewound so the same data can be applied again.
			this.DataStream.Seek(0L, SeekOrigin.Begin);
		}

		public DataPacket Clone() {
			if (this.Recycled) throw new Exception();
			var packet = Dornenor.Allocator.DataPacketAllocator.Allocate();
			// Streams are cloned, not shared, so each packet can be recycled on its own.
			packet.Initialize(Kind, BlobStream, DataStream, false);
			// This packet's streams are rewound so it reads from the start again.
			if (this.BlobStream != null) this.BlobStream.Seek(0L, SeekOrigin.Begin);
			if (this.DataStream != null) this.DataStream.Seek(0L, SeekOrigin.Begin);
			return packet;
		}
	}

}
