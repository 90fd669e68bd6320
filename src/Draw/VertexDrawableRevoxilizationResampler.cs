/*
 * Rebuilds a quad mesh on a coarser voxel grid, and derives per-face average colours from quad
 * meshes. Process unpacks vertex positions to find bounds and scatters every source quad into
 * per-face, per-cell sample lists on a grid of cells downScale units wide. It then walks each face
 * block; for each non-empty cell whose neighbour in the facing direction holds no samples,
 * ResampledVoxelFace.Process blends the cell's samples into one new quad sized by postScale. The
 * grid, the quad buffers, the sample lists and the output list are pooled allocations taken and
 * released in a fixed order, and the sample lists must outlive the meshing phase. FaceColors
 * averages colours per face in linear space and fills faces that have no quads from the mean of
 * the others.
 */
namespace Dornenor.Draw {
    using System;
    using Plukit.Base;
    using Dornenor.Core;
    
    public sealed class VertexDrawableRevoxilizationResampler {
        /// <summary>
        /// Returns the shared NullVertexDrawable for an empty source; otherwise it returns a newly
        /// converted drawable built from the meshed cells. downScale is source units per grid cell
        /// and postScale is output units per cell, so Process(d, 128, 128) keeps the source scale
        /// while using cells 128 units wide.
        /// </summary>
        public static VertexDrawable Process(VertexDrawable source, int downScale, int postScale) {
            if (source.VerticesCount == 0) return DefaultDrawableAllocator.NullVertexDrawable;
            
            // resampledFaces holds one block of cells per face, and block k starts at k *
            // safLength. Both phases address a block by (int)face, so a quad and its meshing pass
            // meet in the same block.
            var faces = AxisHelper.Values;
            
            // Figure out the size of the resulting resampled space
            
            var min = new Vector3I(1000000000);
            var max = new Vector3I(-1000000000);
            
            for(var quad = 0; quad < source.VerticesCount; quad++) {
                // Only the low three bytes of the packed position are read, one per axis, each 0
                // to 255. A packed value of 0x030201 gives x = 1, y = 2, z = 3.
                var pos = source.Vertices[source.VerticesOffset + quad].Position.PackedValue;
                
                var x = (int)(pos) & 0xFF;
                var y = (int)(pos >> 8) & 0xFF;
                var z = (int)(pos >> 16) & 0xFF;
                
                if(x < min.X) min.X = x;
                if(y < min.Y) min.Y = y;
                if(z < min.Z) min.Z = z;
                
                if(x > max.X) max.X = x;
                if(y > max.Y) max.Y = y;
                if(z > max.Z) max.Z = z;
            }
            
            // Bounds in grid cells, as floats. With downScale 128, a max of 255 maps to about
            // 1.99.
            var minf = min.ToVector3F() / downScale;
            var maxf = max.ToVector3F() / downScale;
            
            // Stops with all six scaled bounds in the message if any min exceeds its max.
            if(minf.X > maxf.X || minf.Y > maxf.Y || minf.Z > maxf.Z) throw new Exception("bounds assertion " + minf.X + " " + maxf.X + " " + minf.Y + " " + maxf.Y + " " + minf.Z + " " + maxf.Z);
            
            // The pre range is the cell grid: the scaled bounds widened by one cell on each side.
            var preRangeMin = Vector3I.QhFloor(minf - Vector3F.One);
            var preRangeMax = Vector3I.QhCeil(maxf + Vector3F.One);
            
            // The post range is the source bounds in output units, computed in doubles.
            // ResampledVoxelFace.Process clips each emitted cell box to it, so border quads stop
            // at the scaled source extent; with postScale equal to downScale it comes from min and
            // max themselves.
            var postRangeMin = Vector3I.QhFloor(min.ToVector3D() * (double)postScale / (double)downScale);
            var postRangeMax = Vector3I.QhCeil(max.ToVector3D() * (double)postScale / (double)downScale);
            
            // Inclusive size: a pre range from -1 to 2 on X gives 4 cells.
            var resampleSize = preRangeMax - preRangeMin + Vector3I.One;
            
            // toIdx flattens a cell position into an offset within one face block, with X varying
            // fastest, then Y, then Z. With resampleSize (4, 3, 2) and preRangeMin (-1, 0, 0),
            // cell (1, 2, 1) maps to 2 + 2*4 + 1*12 = 22.
            Func<Vector3I, int> toIdx = pos => (pos.X - preRangeMin.X) +
                                              (pos.Y - preRangeMin.Y) * resampleSize.X +
                                              (pos.Z - preRangeMin.Z) * (resampleSize.X * resampleSize.Y);
            
            // fromIdx inverts toIdx. For 22: z = 22 / 12 = 1 with 10 left, y = 10 / 4 = 2 with 2
            // left, x = 2. Adding preRangeMin then restores (1, 2, 1).
            Func<int, Vector3I> fromIdx = idx => {
                var z = idx / (resampleSize.X * resampleSize.Y);
                idx = idx % (resampleSize.X * resampleSize.Y);

                var y = idx / resampleSize.X;
                idx = idx % resampleSize.X;

                var x = idx;
                
                return new Vector3I(x, y, z) + preRangeMin;
            };
            
            // minQuad and maxQuad give the lowest and highest cell a quad covers. Positive-face
            // quads are first moved back one unit along their own axis, so a face lying on a
            // cell's upper boundary is placed in that cell. With downScale 128, a PosX quad at x =
            // 128 is scaled as 127 / 128 instead of 128 / 128.
            Func<Quad, Vector3I> minQuad = quad => {
                var minVector = quad.A.Position.Min(quad.B.Position, quad.C.Position, quad.D.Position);
                switch(quad.Face) {
                    case Axis.PosX: minVector -= new Vector3I(1, 0, 0); break;
                    case Axis.PosY: minVector -= new Vector3I(0, 1, 0); break;
                    case Axis.PosZ: minVector -= new Vector3I(0, 0, 1); break;
                }
                return Vector3I.QhFloor(minVector.ToVector3D() / (double)downScale);
            };
            
            // The same one-unit shift applies to the upper corner, so both ends of a positive-face
            // quad move together.
            Func<Quad, Vector3I> maxQuad = quad => {
                var maxVector = quad.A.Position.Max(quad.B.Position, quad.C.Position, quad.D.Position);
                switch(quad.Face) {
                    case Axis.PosX: maxVector -= new Vector3I(1, 0, 0); break;
                    case Axis.PosY: maxVector -= new Vector3I(0, 1, 0); break;
                    case Axis.PosZ: maxVector -= new Vector3I(0, 0, 1); break;
                }
                return Vector3I.QhCeil(maxVector.ToVector3D() / (double)downScale);
            };
            
            // Resampling phase
            // We go from our vertexdrawable quad space with faces and positions,
            // into a voxelized space which will store all the faces
            
            var quadCount = source.VerticesCount / 4;
            // The quads buffer is taken dirty and then filled by ConvertToQuads. samplesAlf is
            // constructed with quadCount * 4 and stores the per-cell sample lists used by both
            // phases.
            var quads = Allocator.QuadAllocator.AllocateDirty(quadCount);
            var samplesAlf = new QuadAllocatorList(quadCount * 4);
            
            QuadConverter.ConvertToQuads(source, quads);
            
            var safLength = resampleSize.X * resampleSize.Y * resampleSize.Z;
            // One block of safLength cells per face, taken cleared so that untouched cells read as
            // IsEnd. The meshing loop relies on this to skip cells that received no quad.
            var resampledFaces = Allocator.ResampledVoxelFaceAllocator.AllocateCleared(faces.Length * safLength);
            
            for(var index = 0; index < quadCount; index++) {
                var quad = quads[index];
                
                var lower = minQuad(quad);
                var upper = maxQuad(quad);
                
                int faceOff = (int)(quad.Face) * safLength;
                
                // A flat quad has equal lower and upper on its normal axis. Widening each such
                // axis by one keeps the half-open loops below from running zero times, so every
                // quad lands in at least one cell.
                upper += new Vector3I(upper.X == lower.X ? 1 : 0, upper.Y == lower.Y ? 1 : 0, upper.Z == lower.Z ? 1 : 0);
                
                for(var y = lower.Y; y < upper.Y; y++)
                for(var z = lower.Z; z < upper.Z; z++)
                for(var x = lower.X; x < upper.X; x++) {
                    var idx = faceOff + toIdx(new Vector3I(x, y, z));
                    
                    // Add takes the cell's current list entry and returns the new one. That entry
                    // must be stored back into the cell, or the sample is lost from the cell.
                    var alfList = resampledFaces[idx].Samples;
                    alfList = samplesAlf.Add(quad, alfList);
                    resampledFaces[idx].Samples = alfList;
                }
            }
            
            // The source quad buffer is returned here. From this point the meshing phase reads
            // sample quads only through samplesAlf.
            Allocator.QuadAllocator.Release(ref quads);
            
            // Meshing phase
            // We take the resampled voxel faces and generate a new set of quads for the voxelized data
            
            var output = Allocator.PartedQuadList.Allocate();
            // Prepared with the source quad count as a starting size; the number of quads actually
            // emitted depends on how many cells pass the checks below.
            output.Prepare(quadCount);
            
            for(var faceIndex = 0; faceIndex < faces.Length; faceIndex++) {
                var face = faces[faceIndex];
                var faceOff = (int)(face) * safLength;
                
                for(var posIdx = 0; posIdx < safLength; posIdx++) {
                    
                    // Cells with no samples for this face produce nothing.
                    if(resampledFaces[faceOff + posIdx].Samples.IsEnd()) continue;
                    
                    var postIdxPos = fromIdx(posIdx);
                    // Cell corner in output units: cell (1, 2, 1) at postScale 128 starts at (128,
                    // 256, 128).
                    var postIdxPosScaled = postIdxPos * postScale;
                    
                    var neibourPos = postIdxPos;
                    
                    // The neighbour is the next cell in the direction the face points, for example
                    // +X for PosX.
                    switch(face) {
                        case Axis.PosX: neibourPos += new Vector3I(+1,  0,  0); break;
                        case Axis.NegX: neibourPos += new Vector3I(-1,  0,  0); break;
                        case Axis.PosY: neibourPos += new Vector3I( 0, +1,  0); break;
                        case Axis.NegY: neibourPos += new Vector3I( 0, -1,  0); break;
                        case Axis.PosZ: neibourPos += new Vector3I( 0,  0, +1); break;
                        case Axis.NegZ: neibourPos += new Vector3I( 0,  0, -1); break;
                        default: throw new ArgumentOutOfRangeException("face " + face);
                    }
                    
                    bool hasNeibour = false;
                    
                    var neibourIdx = toIdx(neibourPos);
                    
                    // The face is hidden when the neighbouring cell holds samples for any of the
                    // six faces. Only faces whose facing neighbour is fully empty become output
                    // quads.
                    for(var i = 0; i < 6; i++) {
                        if(!resampledFaces[i * safLength + neibourIdx].Samples.IsEnd())
                            hasNeibour = true;
                    }
                    
                    if(hasNeibour) continue;
                    
                    // Blends this cell's samples into one quad and appends it to output.
                    resampledFaces[faceOff + posIdx].Process(
                        face,
                        postIdxPosScaled,
                        downScale,
                        postScale,
                        postRangeMin,
                        postRangeMax,
                        output,
                        samplesAlf
                    );
                }
            }
            
            // Disposed only after meshing, because every ResampledVoxelFace.Process call iterates
            // these lists.
            samplesAlf.Dispose();
            
            int count;
            
            // The quads variable was released after resampling; ToQuads refills it here, and count
            // gives the number of valid entries.
            output.ToQuads(ref quads, out count);
            
            Allocator.PartedQuadList.Release(ref output);
            
            // The buffers are released after conversion, and the cell grid is released last.
            var dst = QuadConverter.ConvertFromQuads(quads, count);
            if(quads != null) Allocator.QuadAllocator.Release(ref quads);
            Allocator.ResampledVoxelFaceAllocator.Release(ref resampledFaces);
            
            return dst;
        }
        
        /// <summary>
        /// Runs the same pipeline as the VertexDrawable overload, but for compact drawables. An
        /// empty source returns NullCompactVertexDrawable, and the result is built by
        /// CompactConvertFromQuads. Here the cell grid is allocated before the quad buffer, but
        /// resources are released in the same order as in the other overload.
        /// </summary>
        public static CompactVertexDrawable Process(CompactVertexDrawable source, int downScale, int postScale) {
            if(source.VerticesCount == 0) return DefaultDrawableAllocator.NullCompactVertexDrawable;
            
            var faces = AxisHelper.Values;
            
            // Figure out the size of the resulting resampled space
            
            var min = new Vector3I(1000000000);
            var max = new Vector3I(-1000000000);
            
            for(var quad = 0; quad < source.VerticesCount; quad++) {
                // Same three-byte unpacking as above: one byte per axis, each 0 to 255.
                var pos = source.Vertices[source.VerticesOffset + quad].Position.PackedValue;
                
                var x = (int)(pos) & 0xFF;
                var y = (int)(pos >> 8) & 0xFF;
                var z = (int)(pos >> 16) & 0xFF;
                
                if(x < min.X) min.X = x;
                if(y < min.Y) min.Y = y;
                if(z < min.Z) min.Z = z;
                
                if(x > max.X) max.X = x;
                if(y > max.Y) max.Y = y;
                if(z > max.Z) max.Z = z;
            }
            
            var minf = min.ToVector3F() / downScale;
            var maxf = max.ToVector3F() / downScale;
            
            if(minf.X > maxf.X || minf.Y > maxf.Y || minf.Z > maxf.Z) throw new Exception("bounds assertion " + minf.X + " " + maxf.X + " " + minf.Y + " " + maxf.Y + " " + minf.Z + " " + maxf.Z);
            
            // Grid bounds: scaled bounds padded by one cell per side, as in the other overload.
            var preRangeMin = Vector3I.QhFloor(minf - Vector3F.One);
            var preRangeMax = Vector3I.QhCeil(maxf + Vector3F.One);
            
            var postRangeMin = Vector3I.QhFloor(min.ToVector3D() * (double)postScale / (double)downScale);
            var postRangeMax = Vector3I.QhCeil(max.ToVector3D() * (double)postScale / (double)downScale);
            
            var resampleSize = preRangeMax - preRangeMin + Vector3I.One;
            
            Func<Vector3I, int> toIdx = pos => (pos.X - preRangeMin.X) +
                (pos.Y - preRangeMin.Y) * resampleSize.X +
                (pos.Z - preRangeMin.Z) * (resampleSize.X * resampleSize.Y);
            
            Func<int, Vector3I> fromIdx = idx => {
                var z = idx / (resampleSize.X * resampleSize.Y);
                idx = idx % (resampleSize.X * resampleSize.Y);
                
                var y = idx / resampleSize.X;
                idx = idx % resampleSize.X;
                
                var x = idx;
                
                return new Vector3I(x, y, z) + preRangeMin;
            };
            
            Func<Quad, Vector3I> minQuad = quad => {
                var minVector = quad.A.Position.Min(quad.B.Position, quad.C.Position, quad.D.Position);
                switch(quad.Face) {
                    case Axis.PosX: minVector -= new Vector3I(1, 0, 0); break;
                    case Axis.PosY: minVector -= new Vector3I(0, 1, 0); break;
                    case Axis.PosZ: minVector -= new Vector3I(0, 0, 1); break;
                }
                return Vector3I.QhFloor(minVector.ToVector3D() / (double)downScale);
            };
            
            Func<Quad, Vector3I> maxQuad = quad => {
                var maxVector = quad.A.Position.Max(quad.B.Position, quad.C.Position, quad.D.Position);
                switch(quad.Face) {
                    case Axis.PosX: maxVector -= new Vector3I(1, 0, 0); break;
                    case Axis.PosY: maxVector -= new Vector3I(0, 1, 0); break;
                    case Axis.PosZ: maxVector -= new Vector3I(0, 0, 1); break;
                }
                return Vector3I.QhCeil(maxVector.ToVector3D() / (double)downScale);
            };
            
            // Resampling phase
            // We go from our vertexdrawable quad space with faces and positions,
            // into a voxelized space which will store all the faces
            
            var safLength = resampleSize.X * resampleSize.Y * resampleSize.Z;
            var resampledFaces = Allocator.ResampledVoxelFaceAllocator.AllocateCleared(faces.Length * safLength);
            
            var quadCount = source.VerticesCount / 4;
            var quads = Allocator.QuadAllocator.AllocateDirty(quadCount);
            var samplesAlf = new QuadAllocatorList(quadCount * 4);
            
            QuadConverter.ConvertToQuads(source, quads);
            
            for(var index = 0; index < quadCount; index++) {
                var quad = quads[index];
                
                var lower = minQuad(quad);
                var upper = maxQuad(quad);
                
                int faceOff = (int)(quad.Face) * safLength;
                
                // Widening flat axes by one keeps every quad in at least one cell.
                upper += new Vector3I(upper.X == lower.X ? 1 : 0, upper.Y == lower.Y ? 1 : 0, upper.Z == lower.Z ? 1 : 0);
                
                for(var y = lower.Y; y < upper.Y; y++)
                for(var z = lower.Z; z < upper.Z; z++)
                for(var x = lower.X; x < upper.X; x++) {
                    var idx = faceOff + toIdx(new Vector3I(x, y, z));
                    
                    var alfList = resampledFaces[idx].Samples;
                    alfList = samplesAlf.Add(quad, alfList);
                    resampledFaces[idx].Samples = alfList;
                }
            }
            
            // Source quads are no longer needed; the samples live in samplesAlf.
            Allocator.QuadAllocator.Release(ref quads);
            
            // Meshing phase
            // We take the resampled voxel faces and generate a new set of quads for the voxelized data
            
            var output = Allocator.PartedQuadList.Allocate();
            output.Prepare(quadCount);
            
            for(var faceIndex = 0; faceIndex < faces.Length; faceIndex++) {
                var face = faces[faceIndex];
                var faceOff = (int)(face) * safLength;
                
                for(var posIdx = 0; posIdx < safLength; posIdx++) {
                    
                    if(resampledFaces[faceOff + posIdx].Samples.IsEnd()) continue;
                    
                    var postIdxPos = fromIdx(posIdx);
                    var postIdxPosScaled = postIdxPos * postScale;
                    
                    var neibourPos = postIdxPos;
                    
                    switch(face) {
                        case Axis.PosX: neibourPos += new Vector3I(+1, 0, 0); break;
                        case Axis.NegX: neibourPos += new Vector3I(-1, 0, 0); break;
                        case Axis.PosY: neibourPos += new Vector3I(0, +1, 0); break;
                        case Axis.NegY: neibourPos += new Vector3I(0, -1, 0); break;
                        case Axis.PosZ: neibourPos += new Vector3I(0, 0, +1); break;
                        case Axis.NegZ: neibourPos += new Vector3I(0, 0, -1); break;
                        default: throw new System.ArgumentOutOfRangeException();
                    }
                    
                    bool hasNeibour = false;
                    
                    var neibourIdx = toIdx(neibourPos);
                    
                    // The same hiding rule applies: any sample in the facing neighbour suppresses
                    // this face.
                    for(var i = 0; i < 6; i++) {
                        if(!resampledFaces[i * safLength + neibourIdx].Samples.IsEnd())
                            hasNeibour = true;
                    }
                    
                    if(hasNeibour) continue;
                    
                    resampledFaces[faceOff + posIdx].Process(
                        face,
                        postIdxPosScaled,
                        downScale,
                        postScale,
                        postRangeMin,
                        postRangeMax,
                        output,
                        samplesAlf
                    );
                }
            }
            
            // Kept alive through the whole meshing loop because Process iterates the lists.
            samplesAlf.Dispose();
            
            int count;
            
            output.ToQuads(ref quads, out count);
            
            Allocator.PartedQuadList.Release(ref output);
            
            var dst = QuadConverter.CompactConvertFromQuads(quads, count);
            if(quads != null) Allocator.QuadAllocator.Release(ref quads);
            Allocator.ResampledVoxelFaceAllocator.Release(ref resampledFaces);
            
            return dst;
        }

        public static Vector4F[] FaceColors(VertexDrawable drawable) {
            // Resamples with 128 units in and 128 units out, then averages the four vertex colours
            // of every resulting quad per face. The temporary drawable is released as soon as its
            // quads are extracted.
            var drawableReplaced = VertexDrawableRevoxilizationResampler.Process(drawable, 128, 128);
            
            var quadCount = drawableReplaced.VerticesCount / 4;
            var quads = Allocator.QuadAllocator.AllocateDirty(quadCount);
            
            QuadConverter.ConvertToQuads(drawableReplaced, quads);
            VertexDrawable.Release(ref drawableReplaced);
            
            var resultSum = new Vector4F[6];
            var resultCount = new int[6];
            
            for(var i = 0; i < quadCount; i++) {
                var quad = quads[i];
                
                // The face value indexes the six-entry arrays, so any face outside 0 to 5 would
                // throw here.
                var faceIndex = (int)(quad.Face);
                
                // Colours are summed in linear space with each vertex counted once, so resultCount
                // grows by four per quad.
                resultSum[faceIndex] +=
                    quad.A.Vpct.Color.FromSrgbColorToLinearVec4() +
                    quad.B.Vpct.Color.FromSrgbColorToLinearVec4() +
                    quad.C.Vpct.Color.FromSrgbColorToLinearVec4() +
                    quad.D.Vpct.Color.FromSrgbColorToLinearVec4();
                resultCount[faceIndex] += 4;
            }
            
            Allocator.QuadAllocator.Release(ref quads);
            
            var middle = default(Vector4F);
            var middleCount = 0;
 
            // Each face gets its own average, and middle accumulates the averages of faces that
            // had quads. If only PosX (average a) and NegX (average b) had quads, middle becomes
            // (a + b) / 2.
            for(var i = 0; i < 6; i++) {
                if(resultCount[i] > 0) {
                    resultSum[i] /= resultCount[i];
                    middle += resultSum[i];
                    middleCount++;
                }
            }
            
            if(middleCount > 0) middle /= middleCount;
            
            // Faces with no quads take middle; if no face had any quads, every entry is zero
            // colour. W is then forced to 1 on all six entries.
            for(var i = 0; i < 6; i++) {
                if(resultCount[i] == 0) resultSum[i] = middle;
                resultSum[i].W = 1;
            }
                
            return resultSum;
        }
        
        /// <summary>
        /// Works on the compact drawable directly, without resampling, and weights each quad by the
        /// Size that CalcSize fills in. With clampToTileBox set, only quads that pass FitsInBox
        /// contribute. The fallback for empty faces and the W handling match the other overload.
        /// </summary>
        public static Vector4F[] FaceColors(CompactVertexDrawable drawable, bool clampToTileBox) {
            var quadCount = drawable.VerticesCount / 4;
            var quads = Allocator.QuadAllocator.AllocateDirty(quadCount);
            
            QuadConverter.ConvertToQuads(drawable, quads);
            QuadConverter.CalcSize(quads, quadCount);
            
            var resultSum = new Vector4F[6];
            var resultCount = new int[6];
            
            for(var i = 0; i < quadCount; i++) {
                var quad = quads[i];
                
                var faceIndex = (int)(quad.Face);
                
                if(!clampToTileBox || quad.FitsInBox()) {
                    // Size multiplies all four colour terms, matching the count, which adds
                    // Size * 4.
                    resultSum[faceIndex] +=
                        quad.Size * (quad.A.Vpct.Color.FromSrgbColorToLinearVec4() +
                        quad.B.Vpct.Color.FromSrgbColorToLinearVec4() +
                        quad.C.Vpct.Color.FromSrgbColorToLinearVec4() +
                        quad.D.Vpct.Color.FromSrgbColorToLinearVec4());
                    resultCount[faceIndex] += quad.Size * 4;
                }
            }
            
            Allocator.QuadAllocator.Release(ref quads);
            
            var middle = default(Vector4F);
            var middleCount = 0;
 
            // A quad of Size 2 adds twice its colour sum and 8 to the count, so it weighs twice as
            // much as a Size 1 quad.
            for(var i = 0; i < 6; i++) {
                if(resultCount[i] > 0) {
                    resultSum[i] /= resultCount[i];
                    middle += resultSum[i];
                    middleCount++;
                }
            }
            
            if(middleCount > 0) middle /= middleCount;
            
            for(var i = 0; i < 6; i++) {
                if(resultCount[i] == 0) resultSum[i] = middle;
                resultSum[i].W = 1;
            }
                
            return resultSum;
        }
        
        /// <summary>
        /// One cell of one face. Samples heads this cell's list of scattered source quads, which is
        /// stored in the shared QuadAllocatorList.
        /// </summary>
        public struct ResampledVoxelFace {
            public QuadAllocatorList.Entry Samples;
            
            /// <summary>
            /// scale receives downScale, and position is the cell corner in output units. The cell
            /// box from position to position + postScale is clipped to minb and maxb, and four
            /// corners are placed on the face's plane. Each sample is weighed at each corner, and
            /// the weighted averages become one quad appended to output.
            /// </summary>
            public void Process(
                Axis face,
                Vector3I position,
                int scale,
                int postScale,
                Vector3I minb,
                Vector3I maxb,
                PartedQuadList output,
                QuadAllocatorList samplesAfList
            ) {
                if(Samples.IsEnd()) return;

                // Clipping example: position (256, 0, 0) with postScale 128 and maxb (300, 200,
                // 200) gives lower (256, 0, 0) and upper (300, 128, 128).
                var lower = Vector3I.Max(minb, position);
                var upper = Vector3I.Min(maxb, position + new Vector3I(postScale, postScale, postScale));
                
                Vector3I upperXLowerY, upperYUpperX, upperYLowerX, lowerYLowerX;
                
                // Positive faces take the upper plane of their axis and negative faces the lower
                // one. The corner order differs per face and becomes the vertex order of the
                // emitted quad.
                switch(face) {
                    case Axis.PosX:
                        upperXLowerY = new Vector3I(upper.X, lower.Y, lower.Z);
                        upperYUpperX = new Vector3I(upper.X, lower.Y, upper.Z);
                        upperYLowerX = new Vector3I(upper.X, upper.Y, upper.Z);
                        lowerYLowerX = new Vector3I(upper.X, upper.Y, lower.Z);
                        break;
                    case Axis.NegX:
                        upperXLowerY = new Vector3I(lower.X, lower.Y, lower.Z);
                        upperYUpperX = new Vector3I(lower.X, upper.Y, lower.Z);
                        upperYLowerX = new Vector3I(lower.X, upper.Y, upper.Z);
                        lowerYLowerX = new Vector3I(lower.X, lower.Y, upper.Z);
                        break;
                    case Axis.PosY:
                        upperXLowerY = new Vector3I(lower.X, upper.Y, lower.Z);
                        upperYUpperX = new Vector3I(upper.X, upper.Y, lower.Z);
                        upperYLowerX = new Vector3I(upper.X, upper.Y, upper.Z);
                        lowerYLowerX = new Vector3I(lower.X, upper.Y, upper.Z);
                        break;
                    case Axis.NegY:
                        upperXLowerY = new Vector3I(lower.X, lower.Y, lower.Z);
                        upperYUpperX = new Vector3I(lower.X, lower.Y, upper.Z);
                        upperYLowerX = new Vector3I(upper.X, lower.Y, upper.Z);
                        lowerYLowerX = new Vector3I(upper.X, lower.Y, lower.Z);
                        break;
                    case Axis.PosZ:
                        upperXLowerY = new Vector3I(lower.X, lower.Y, upper.Z);
                        upperYUpperX = new Vector3I(lower.X, upper.Y, upper.Z);
                        upperYLowerX = new Vector3I(upper.X, upper.Y, upper.Z);
                        lowerYLowerX = new Vector3I(upper.X, lower.Y, upper.Z);
                        break;
                    case Axis.NegZ:
                        upperXLowerY = new Vector3I(lower.X, lower.Y, lower.Z);
                        upperYUpperX = new Vector3I(upper.X, lower.Y, lower.Z);
                        upperYLowerX = new Vector3I(upper.X, upper.Y, lower.Z);
                        lowerYLowerX = new Vector3I(lower.X, upper.Y, lower.Z);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("face " + face);
                }
                
                // Per-corner accumulators for colour, lighting and emissive, plus the total weight
                // that Sample adds at each corner.
                var colorUpperXLowerY = Vector4F.Zero;
                var colorUpperYUpperX = Vector4F.Zero;
                var colorUpperYLowerX = Vector4F.Zero;
                var colorLowerYLowerX = Vector4F.Zero;
                
                var lightingUpperXLowerY = Vector4F.Zero;
                var lightingUpperYUpperX = Vector4F.Zero;
                var lightingUpperYLowerX = Vector4F.Zero;
                var lightingLowerYLowerX = Vector4F.Zero;
                
                var emissiveUpperXLowerY = Vector4F.Zero;
                var emissiveUpperYUpperX = Vector4F.Zero;
                var emissiveUpperYLowerX = Vector4F.Zero;
                var emissiveLowerYLowerX = Vector4F.Zero;
                
                var sumUpperXLowerY = 0f;
                var sumUpperYUpperX = 0f;
                var sumUpperYLowerX = 0f;
                var sumLowerYLowerX = 0f;

                // Colour alpha carries the face code. Every sample must carry this same code, and
                // the output vertices get it back after colour conversion.
                var enQCode = QuadConverter.EncodeFaceAsAlpha(face);
                
                var alfEnum = Samples;
                
                while(!alfEnum.IsEnd()) {
                    Quad quad;
                    
                    // Iterate yields the current quad and returns the next entry; the loop ends
                    // when that entry reads as IsEnd.
                    alfEnum = samplesAfList.Iterate(alfEnum, out quad);

                    if(quad.A.Vpct.Color.A != enQCode) throw new Exception("entry found with incorrect alpha encoded face " + quad.A.Vpct.Color.A + " " + enQCode);
                    
                    // Each sample is weighed once at each of the four corners, and each corner's
                    // weight goes into its own sum.
                    quad.Sample(face, upperXLowerY, postScale, scale, ref sumUpperXLowerY, ref colorUpperXLowerY, ref lightingUpperXLowerY, ref emissiveUpperXLowerY);
                    quad.Sample(face, upperYUpperX, postScale, scale, ref sumUpperYUpperX, ref colorUpperYUpperX, ref lightingUpperYUpperX, ref emissiveUpperYUpperX);
                    quad.Sample(face, upperYLowerX, postScale, scale, ref sumUpperYLowerX, ref colorUpperYLowerX, ref lightingUpperYLowerX, ref emissiveUpperYLowerX);
                    quad.Sample(face, lowerYLowerX, postScale, scale, ref sumLowerYLowerX, ref colorLowerYLowerX, ref lightingLowerYLowerX, ref emissiveLowerYLowerX);
                }
                
                // Every corner needs some weight before the divisions below. A corner that no
                // sample reached throws here rather than dividing by zero.
                if(sumUpperXLowerY == 0 || sumUpperYUpperX == 0 || sumUpperYLowerX == 0 || sumLowerYLowerX == 0)
                    throw new Exception("Unbalanced light sums " + sumUpperXLowerY + " " + sumUpperYUpperX + " " + sumUpperYLowerX + " " + sumLowerYLowerX);
                
                var outUpperXLowerY = default(VoxelVertex);
                var outUpperYUpperX = default(VoxelVertex);
                var outUpperYLowerX = default(VoxelVertex);
                var outLowerYLowerX = default(VoxelVertex);

                // Corners are packed with ToByte4. A first corner equal to the second or the
                // fourth would give a degenerate quad, which the check below throws on.
                outUpperXLowerY.Position = upperXLowerY.ToByte4(0);
                outUpperYUpperX.Position = upperYUpperX.ToByte4(0);
                outUpperYLowerX.Position = upperYLowerX.ToByte4(0);
                outLowerYLowerX.Position = lowerYLowerX.ToByte4(0);
                
                if(outUpperXLowerY.Position == outUpperYUpperX.Position || outUpperXLowerY.Position == outLowerYLowerX.Position)
                    throw new Exception("Position assert failure " + outUpperXLowerY.Position + " " + outUpperYUpperX.Position + " " + outUpperXLowerY.Position + " " + outLowerYLowerX.Position);
                
                // The weighted averages are converted back to sRGB. Alpha is then overwritten with
                // the face code, so the averaged alpha is not kept.
                outUpperXLowerY.Color = (colorUpperXLowerY / sumUpperXLowerY).FromLinearVec4ToSrgbColor();
                outUpperYUpperX.Color = (colorUpperYUpperX / sumUpperYUpperX).FromLinearVec4ToSrgbColor();
                outUpperYLowerX.Color = (colorUpperYLowerX / sumUpperYLowerX).FromLinearVec4ToSrgbColor();
                outLowerYLowerX.Color = (colorLowerYLowerX / sumLowerYLowerX).FromLinearVec4ToSrgbColor();
                
                outUpperXLowerY.Color.A = enQCode;
                outUpperYUpperX.Color.A = enQCode;
                outUpperYLowerX.Color.A = enQCode;
                outLowerYLowerX.Color.A = enQCode;
                
                // Lighting and emissive use the same weights but are converted with
                // FromLinearVec4ToRootedColor instead of to sRGB.
                outUpperXLowerY.Lighting = (lightingUpperXLowerY / sumUpperXLowerY).FromLinearVec4ToRootedColor();
                outUpperYUpperX.Lighting = (lightingUpperYUpperX / sumUpperYUpperX).FromLinearVec4ToRootedColor();
                outUpperYLowerX.Lighting = (lightingUpperYLowerX / sumUpperYLowerX).FromLinearVec4ToRootedColor();
                outLowerYLowerX.Lighting = (lightingLowerYLowerX / sumLowerYLowerX).FromLinearVec4ToRootedColor();
                
                outUpperXLowerY.Emissive = (emissiveUpperXLowerY / sumUpperXLowerY).FromLinearVec4ToRootedColor();
                outUpperYUpperX.Emissive = (emissiveUpperYUpperX / sumUpperYUpperX).FromLinearVec4ToRootedColor();
                outUpperYLowerX.Emissive = (emissiveUpperYLowerX / sumUpperYLowerX).FromLinearVec4ToRootedColor();
                outLowerYLowerX.Emissive = (emissiveLowerYLowerX / sumLowerYLowerX).FromLinearVec4ToRootedColor();
                
                // The vertices are passed in the corner order chosen by the face switch above.
                output.Add(new Quad(outUpperXLowerY, outUpperYUpperX, outUpperYLowerX, outLowerYLowerX));
            }
        }
    }
}
