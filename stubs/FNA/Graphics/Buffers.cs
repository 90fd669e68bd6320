// Stand-in for FNA's Microsoft.Xna.Framework.Graphics VertexBuffer, DynamicVertexBuffer
// and IndexBuffer: each keeps its bytes in memory, so data set is data got back.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public class VertexBuffer : GraphicsResource {
        private readonly byte[] data;

        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage)
            : this(graphicsDevice, vertexDeclaration, vertexCount, bufferUsage, false) {
        }

        /// <summary>
        /// The dynamic flag is neither stored nor used, so a DynamicVertexBuffer keeps and returns
        /// its bytes exactly as a plain VertexBuffer does. In FNA this flag picks a driver buffer
        /// meant for frequent rewriting.
        /// </summary>
        protected VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage, bool dynamic) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            if (vertexDeclaration == null) {
                throw new ArgumentNullException("vertexDeclaration");
            }
            if (vertexCount < 0) {
                throw new ArgumentOutOfRangeException("vertexCount");
            }
            GraphicsDevice = graphicsDevice;
            VertexDeclaration = vertexDeclaration;
            VertexCount = vertexCount;
            BufferUsage = bufferUsage;
            data = new byte[vertexCount * vertexDeclaration.VertexStride];
        }

        public BufferUsage BufferUsage { get; private set; }
        public int VertexCount { get; private set; }
        public VertexDeclaration VertexDeclaration { get; private set; }

        public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct {
            SetData(0, data, startIndex, elementCount, 0);
        }

        /// <summary>
        /// Stores elementCount elements at offsetInBytes. A vertexStride of 0 means the size of T;
        /// a larger stride leaves the bytes between elements as they were.
        /// </summary>
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct {
            AssertNotDisposed();
            int size = ResourceData.SizeOf<T>();
            if (vertexStride == 0 || vertexStride == size) {
                ResourceData.CopyIn(this.data, offsetInBytes, data, startIndex, elementCount);
                return;
            }
            if (vertexStride < size) {
                throw new ArgumentOutOfRangeException("vertexStride", "The vertex stride is too small for the type of data requested.");
            }
            ResourceData.CheckRange(data, startIndex, elementCount);
            for (int i = 0; i < elementCount; i++) {
                ResourceData.CopyIn(this.data, offsetInBytes + i * vertexStride, data, startIndex + i, 1);
            }
        }

        /// <summary>Copies dataLength bytes from the pointer into the buffer at offsetInBytes.</summary>
        public void SetDataPointerEXT(int offsetInBytes, IntPtr data, int dataLength, SetDataOptions options) {
            AssertNotDisposed();
            // Discard here zeroes the whole array, so any bytes outside the range written next
            // read back as 0. On a real device, the contents after a discard are undefined.
            if (options == SetDataOptions.Discard) {
                Array.Clear(this.data, 0, this.data.Length);
            }
            ResourceData.CopyIn(this.data, offsetInBytes, data, dataLength);
        }
    }

    public class DynamicVertexBuffer : VertexBuffer {
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage)
            : base(graphicsDevice, vertexDeclaration, vertexCount, bufferUsage, true) {
        }

        /// <summary>Never true here: the buffer lives in main memory, which a device loss cannot take.</summary>
        public bool IsContentLost { get { return false; } }
    }

    public class IndexBuffer : GraphicsResource {
        private readonly byte[] data;

        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int indexCount, BufferUsage usage)
            : this(graphicsDevice, SizeForType(indexType), indexCount, usage, false) {
        }

        /// <summary>
        /// As with VertexBuffer, the dynamic flag is ignored here, so the index bytes are kept in
        /// the same plain array either way.
        /// </summary>
        protected IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage, bool dynamic) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            if (indexCount < 0) {
                throw new ArgumentOutOfRangeException("indexCount");
            }
            GraphicsDevice = graphicsDevice;
            IndexElementSize = indexElementSize;
            IndexCount = indexCount;
            BufferUsage = usage;
            data = new byte[indexCount * (indexElementSize == IndexElementSize.SixteenBits ? 2 : 4)];
        }

        public BufferUsage BufferUsage { get; private set; }
        public int IndexCount { get; private set; }
        public IndexElementSize IndexElementSize { get; private set; }

        public void SetData<T>(T[] data) where T : struct {
            SetData(0, data, 0, data == null ? 0 : data.Length);
        }

        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount) where T : struct {
            AssertNotDisposed();
            ResourceData.CopyIn(this.data, offsetInBytes, data, startIndex, elementCount);
        }

        private static IndexElementSize SizeForType(Type type) {
            if (type == typeof(short) || type == typeof(ushort)) {
                return IndexElementSize.SixteenBits;
            }
            if (type == typeof(int) || type == typeof(uint)) {
                return IndexElementSize.ThirtyTwoBits;
            }
            throw new ArgumentOutOfRangeException("indexType", "Index buffers can only be created for types that are sixteen or thirty two bits in length");
        }
    }
}
