/*
 * Binary serialization helpers on MemoryStream and Stream, built on the Plukit.Base read and write
 * extensions. A matrix is written and read as 16 consecutive floats in row order from M11 to M44,
 * so the two methods must keep the same order. A string is a ReadVlqu length prefix followed by
 * that many UTF-8 bytes. The MemoryStream overload decodes straight from the stream's buffer,
 * while the Stream overload reads through a pooled scratch array.
 */
using System;
using System.IO;
using System.Text;
using Plukit.Base;

namespace Dornenor.Core {
    public static class StreamExtensions2 {
        /// <summary>
        /// Taken by ref so the 16-float struct is not copied on each call.
        /// </summary>
        public static void WriteMatrix(this MemoryStream stream, ref Matrix4F value) {
            stream.WriteFloat(value.M11);
            stream.WriteFloat(value.M12);
            stream.WriteFloat(value.M13);
            stream.WriteFloat(value.M14);
            stream.WriteFloat(value.M21);
            stream.WriteFloat(value.M22);
            stream.WriteFloat(value.M23);
            stream.WriteFloat(value.M24);
            stream.WriteFloat(value.M31);
            stream.WriteFloat(value.M32);
            stream.WriteFloat(value.M33);
            stream.WriteFloat(value.M34);
            stream.WriteFloat(value.M41);
            stream.WriteFloat(value.M42);
            stream.WriteFloat(value.M43);
            stream.WriteFloat(value.M44);
        }

        public static Matrix4F ReadMatrix(this MemoryStream stream) {
            return new Matrix4F {
                M11 = stream.ReadFloat(),
                M12 = stream.ReadFloat(),
                M13 = stream.ReadFloat(),
                M14 = stream.ReadFloat(),
                M21 = stream.ReadFloat(),
                M22 = stream.ReadFloat(),
                M23 = stream.ReadFloat(),
                M24 = stream.ReadFloat(),
                M31 = stream.ReadFloat(),
                M32 = stream.ReadFloat(),
                M33 = stream.ReadFloat(),
                M34 = stream.ReadFloat(),
                M41 = stream.ReadFloat(),
                M42 = stream.ReadFloat(),
                M43 = stream.ReadFloat(),
                M44 = stream.ReadFloat()
            };
        }

        public static string BetterReadString(this MemoryStream stream) {
            // ReadVlqu yields an unsigned value; once cast to int, lengths above int.MaxValue turn
            // negative and are rejected below.
            var len = (int)stream.ReadVlqu();
            if (len == 0) return String.Empty;
            if (len < 0) {
                throw new InvalidDataException("String length " + len + " is out of range.");
            }
            if (len > stream.Length - stream.Position) {
                throw new EndOfStreamException();
            }
            // Seek skips the string and returns the new position, so its bytes sit at pos - len in
            // GetBuffer(). For example, position 10 and len 5 give pos 15 and decode bytes 10 to
            // 14. Buffer indices equal stream positions only when the buffer starts at index 0.
            var pos = (int)stream.Seek(len, SeekOrigin.Current);
            return Encoding.UTF8.GetString(stream.GetBuffer(), pos - len, len);
        }
    
        public static string BetterReadString(this Stream stream) {
            // Pooled scratch array. The code relies on tmp.Length rather than 256, and returns the
            // array to the pool before the two explicit throws and before returning.
            var tmp = Allocator.ByteAllocator.AllocateDirty(256);
            
            var len = (int)stream.ReadVlqu(tmp);
            if (len < 0) {
                Allocator.ByteAllocator.Release(ref tmp);
                throw new InvalidDataException("String length " + len + " is out of range.");
            }
            // The length bound is checked only when the stream can seek; otherwise this check is
            // skipped.
            if (stream.CanSeek && len > stream.Length - stream.Position) {
                Allocator.ByteAllocator.Release(ref tmp);
                throw new EndOfStreamException();
            }
            
            string ret;
            if (len > 0) {
                // A string that fits in the scratch array is read and decoded in one step.
                if (len <= tmp.Length) {
                    stream.ReadFull(tmp, 0, len);
                    ret = Encoding.UTF8.GetString(tmp, 0, len);
                } else {
                    // Longer strings are read in chunks of tmp.Length through one Decoder, which
                    // carries a UTF-8 sequence split across chunks into the next call. Flush is
                    // passed only on the final chunk. With 256-byte chunks, len 600 reads 256, 256
                    // and then 88 bytes.
                    var decoder = Encoding.UTF8.GetDecoder();
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(tmp.Length)];
                    var builder = new StringBuilder();
                    var remaining = len;
                    while (remaining > 0) {
                        var count = Math.Min(remaining, tmp.Length);
                        stream.ReadFull(tmp, 0, count);
                        remaining -= count;
                        var charCount = decoder.GetChars(tmp, 0, count, chars, 0, remaining == 0);
                        builder.Append(chars, 0, charCount);
                    }
                    ret = builder.ToString();
                }
            } else {
                ret = String.Empty;
            }

            Allocator.ByteAllocator.Release(ref tmp);
            return ret;
        }
    }
}
