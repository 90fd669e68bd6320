// Stands in for LZ4Net's LZ4Codec (raw LZ4 block encode and decode with a pooled encode context),
// as the drawables, chunks, cache file and server connection call it. Hands the work on to
// K4os.Compression.LZ4, which writes and reads the same raw LZ4 block format: what Encode32 or
// Encode32HC writes, Decode32 reads back to the same bytes.
using System;
using K4os.Compression.LZ4;

namespace LZ4Net
{
	public static class LZ4Codec
	{
		/// <summary>
		/// Scratch state that callers pool (Allocator.LZ4EncodeContextAllocator) and hand to every
		/// encode. K4os keeps its match tables inside each encode call, so the context carries no
		/// data here; it is still required, as the callers always pass one.
		/// </summary>
		public sealed class LZ4EncodeContext
		{
		}

		/// <summary>The largest block that encoding <paramref name="inputLength"/> bytes can
		/// produce: the size callers reserve before encoding.</summary>
		public static int MaximumOutputLength(int inputLength)
		{
			if (inputLength < 0)
				throw new ArgumentOutOfRangeException("inputLength");
			return K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);
		}

		/// <summary>Fast encode of <paramref name="inputLength"/> bytes; returns the block
		/// length written to <paramref name="output"/>.</summary>
		public static unsafe int Encode32(LZ4EncodeContext context, byte* input, byte* output, int inputLength, int outputLength)
		{
			return Encode(context, input, output, inputLength, outputLength, LZ4Level.L00_FAST);
		}

		/// <summary>High-compression encode: slower, smaller block, same format.</summary>
		public static unsafe int Encode32HC(LZ4EncodeContext context, byte* input, byte* output, int inputLength, int outputLength)
		{
			return Encode(context, input, output, inputLength, outputLength, LZ4Level.L09_HC);
		}

		public static unsafe int Encode32(LZ4EncodeContext context, byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
		{
			CheckRange(input, inputOffset, inputLength, "input");
			CheckRange(output, outputOffset, outputLength, "output");
			fixed (byte* source = input)
			fixed (byte* target = output)
				return Encode(context, source + inputOffset, target + outputOffset, inputLength, outputLength, LZ4Level.L00_FAST);
		}

		/// <summary>Decodes a block whose decoded length is known; returns that length. Throws when
		/// the block is corrupt or does not decode to exactly <paramref name="outputLength"/>
		/// bytes.</summary>
		public static unsafe int Decode32(byte* input, int inputLength, byte* output, int outputLength)
		{
			CheckPointer(input, inputLength, "input");
			CheckPointer(output, outputLength, "output");
			var decoded = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputLength, output, outputLength);
			if (decoded != outputLength)
				throw new ArgumentException("LZ4 block is corrupt or does not decode to " + outputLength + " bytes.");
			return decoded;
		}

		public static unsafe int Decode32(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
		{
			CheckRange(input, inputOffset, inputLength, "input");
			CheckRange(output, outputOffset, outputLength, "output");
			fixed (byte* source = input)
			fixed (byte* target = output)
				return Decode32(source + inputOffset, inputLength, target + outputOffset, outputLength);
		}

		private static unsafe int Encode(LZ4EncodeContext context, byte* input, byte* output, int inputLength, int outputLength, LZ4Level level)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			CheckPointer(input, inputLength, "input");
			CheckPointer(output, outputLength, "output");
			var written = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputLength, output, outputLength, level);
			// K4os writes no bytes at all for empty input; any other input gives a block.
			if (written < 0 || (written == 0 && inputLength > 0))
				throw new ArgumentException("Output buffer of " + outputLength + " bytes is too small for the LZ4 block.");
			return written;
		}

		private static unsafe void CheckPointer(byte* buffer, int length, string name)
		{
			if (length < 0)
				throw new ArgumentOutOfRangeException(name + "Length");
			// An empty buffer may be pinned as null; only a buffer with bytes must point somewhere.
			if (buffer == null && length > 0)
				throw new ArgumentNullException(name);
		}

		private static void CheckRange(byte[] buffer, int offset, int length, string name)
		{
			if (buffer == null)
				throw new ArgumentNullException(name);
			if (offset < 0 || length < 0 || offset > buffer.Length - length)
				throw new ArgumentOutOfRangeException(name);
		}
	}
}
