// Stand-in for FNA's Microsoft.Xna.Framework.Graphics VertexElement, VertexDeclaration,
// IVertexType and VertexBufferBinding: vertex layouts with their real strides.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public interface IVertexType {
        VertexDeclaration VertexDeclaration { get; }
    }

    [Serializable]
    public struct VertexElement : IEquatable<VertexElement> {
        public int Offset { get; set; }
        public VertexElementFormat VertexElementFormat { get; set; }
        public VertexElementUsage VertexElementUsage { get; set; }
        public int UsageIndex { get; set; }

        public VertexElement(int offset, VertexElementFormat elementFormat, VertexElementUsage elementUsage, int usageIndex) : this() {
            Offset = offset;
            VertexElementFormat = elementFormat;
            VertexElementUsage = elementUsage;
            UsageIndex = usageIndex;
        }

        public static bool operator ==(VertexElement a, VertexElement b) {
            return a.Offset == b.Offset && a.VertexElementFormat == b.VertexElementFormat
                && a.VertexElementUsage == b.VertexElementUsage && a.UsageIndex == b.UsageIndex;
        }

        public static bool operator !=(VertexElement a, VertexElement b) {
            return !(a == b);
        }

        public bool Equals(VertexElement other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is VertexElement && Equals((VertexElement)obj);
        }

        public override int GetHashCode() {
            return Offset ^ ((int)VertexElementFormat << 8) ^ ((int)VertexElementUsage << 16) ^ (UsageIndex << 24);
        }

        public override string ToString() {
            return "{Offset:" + Offset + " Format:" + VertexElementFormat + " Usage:" + VertexElementUsage + " UsageIndex:" + UsageIndex + "}";
        }
    }

    public class VertexDeclaration : GraphicsResource {
        private readonly VertexElement[] elements;

        /// <summary>A layout whose stride is the end of its furthest element.</summary>
        public VertexDeclaration(params VertexElement[] elements) : this(GetStride(elements), elements) {
        }

        /// <summary>
        /// The elements are copied and kept but never handed back; FNA's VertexDeclaration returns
        /// them through GetVertexElements.
        /// </summary>
        public VertexDeclaration(int vertexStride, params VertexElement[] elements) {
            if (elements == null || elements.Length == 0) {
                throw new ArgumentNullException("elements", "Elements cannot be empty");
            }
            this.elements = (VertexElement[])elements.Clone();
            VertexStride = vertexStride;
        }

        public int VertexStride { get; private set; }

        private static int GetStride(VertexElement[] elements) {
            if (elements == null) {
                return 0;
            }
            int max = 0;
            foreach (VertexElement element in elements) {
                int end = element.Offset + ResourceData.VertexElementSize(element.VertexElementFormat);
                if (end > max) {
                    max = end;
                }
            }
            return max;
        }
    }

    public struct VertexBufferBinding {

        public VertexBuffer VertexBuffer { get; private set; }
        public int VertexOffset { get; private set; }
        public int InstanceFrequency { get; private set; }

        public VertexBufferBinding(VertexBuffer vertexBuffer) : this(vertexBuffer, 0, 0) {
        }

        public VertexBufferBinding(VertexBuffer vertexBuffer, int vertexOffset) : this(vertexBuffer, vertexOffset, 0) {
        }

        public VertexBufferBinding(VertexBuffer vertexBuffer, int vertexOffset, int instanceFrequency) : this() {
            VertexBuffer = vertexBuffer;
            VertexOffset = vertexOffset;
            InstanceFrequency = instanceFrequency;
        }

        public static implicit operator VertexBufferBinding(VertexBuffer buffer) {
            return new VertexBufferBinding(buffer);
        }
    }
}
