// Stands in for the stream compression helpers of Plukit.Base (the maker's base library):
// Compression and LZ4ToMemoryDecompressStream, as the cache file, the content loader, the server
// connection and the client loop call them. Written from those callers; the blocks are raw LZ4
// blocks made by LZ4Net.LZ4Codec. Layout: a sequence of blocks, each an int with the raw length,
// an int with the encoded length, then the encoded bytes, until the end of the input.
using System;
using System.IO;
using LZ4Net;

namespace Plukit.Base
{
	public static class Compression
	{
		private const int BlockSize = 1 << 20;

		/// <summary>Compresses the input from its current position to its end onto the output.</summary>
		public static void Compress(LZ4Codec.LZ4EncodeContext context, Stream input, Stream output)
		{
			var raw = new byte[BlockSize];
			var encoded = new byte[LZ4Codec.MaximumOutputLength(BlockSize)];
			var writer = new BinaryWriter(output);
			int read;
			while ((read = ReadBlock(input, raw)) > 0) {
				var length = LZ4Codec.Encode32(context, raw, 0, read, encoded, 0, encoded.Length);
				writer.Write(read);
				writer.Write(length);
				writer.Write(encoded, 0, length);
			}
			writer.Flush();
		}

		/// <summary>Decompresses the input from its current position to its end onto the output.</summary>
		public static void Decompress(Stream input, Stream output)
		{
			var header = new byte[8];
			byte[] encoded = null, raw = null;
			while (ReadBlock(input, header) == 8) {
				var rawLength = BitConverter.ToInt32(header, 0);
				var length = BitConverter.ToInt32(header, 4);
				if (rawLength < 0 || length < 0)
					throw new InvalidDataException("Damaged compressed block header");
				if (encoded == null || encoded.Length < length) encoded = new byte[length];
				if (raw == null || raw.Length < rawLength) raw = new byte[rawLength];
				if (ReadBlock(input, encoded, length) != length)
					throw new EndOfStreamException("Compressed block is cut short");
				LZ4Codec.Decode32(encoded, 0, length, raw, 0, rawLength);
				output.Write(raw, 0, rawLength);
			}
		}

		/// <summary>Decompresses <paramref name="count"/> bytes of a buffer onto the output.</summary>
		public static void Decompress(byte[] buffer, int offset, int count, Stream output)
		{
			using (var input = new MemoryStream(buffer, offset, count, false)) {
				Decompress(input, output);
			}
		}

		private static int ReadBlock(Stream input, byte[] buffer, int count = -1)
		{
			if (count < 0) count = buffer.Length;
			var total = 0;
			int read;
			while (total < count && (read = input.Read(buffer, total, count - total)) > 0)
				total += read;
			return total;
		}
	}

	public static class LZ4ToMemoryDecompressStream
	{
		public static void Decompress(Stream input, MemoryStream output)
		{
			Compression.Decompress(input, output);
		}
	}
}
