using System;
using System.Collections.Generic;

namespace Dornenor.Draw {

    public sealed partial class VertexDrawableMinifier {

        private static readonly IComparer<Quad> FaceOrder = new FaceComparer();

        /// <summary>
        /// Orders the merged quads by face, then by depth along that face, then by the position
        /// of their first corner, so equal input always gives the same vertex order.
        /// </summary>
        private static void SortFaces(Quad[] quads, int quadsCount) {
            Array.Sort(quads, 0, quadsCount, FaceOrder);
        }

        private sealed class FaceComparer : IComparer<Quad> {
            public int Compare(Quad a, Quad b) {
                var result = ((int)a.Face).CompareTo((int)b.Face);
                if (result != 0)
                    return result;
                result = a.FaceDepth.CompareTo(b.FaceDepth);
                if (result != 0)
                    return result;
                result = a.A.Position.Y.CompareTo(b.A.Position.Y);
                if (result != 0)
                    return result;
                result = a.A.Position.Z.CompareTo(b.A.Position.Z);
                if (result != 0)
                    return result;
                return a.A.Position.X.CompareTo(b.A.Position.X);
            }
        }
    }
}
