using System.IO;

namespace Dornenor.Data {
	/// <summary>
	/// CRC-64 (ECMA-182 polynomial, reflected, all bits set before and after) of a stream's bytes,
	/// used to check that a bundle arrived as the server sent it. Both ends compute it the same way.
	/// </summary>
	public static class Crc64 {
		private const ulong Polynomial = 0xC96C5795D7870F42UL;
		private static readonly ulong[] Table = BuildTable();

		private static ulong[] BuildTable() {
			var table = new ulong[256];
			for (ulong i = 0; i < 256; i++) {
				var crc = i;
				for (var bit = 0; bit < 8; bit++) {
					crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
				}
				table[i] = crc;
			}
			return table;
		}

		/// <summary>
		/// Checksums the bytes from start to the end of the stream. The stream's position is left
		/// where it was, so the caller can still read or send it from there.
		/// </summary>
		public static ulong Compute(Stream stream, long start = 0) {
			var position = stream.Position;
			var crc = ulong.MaxValue;
			try {
				stream.Position = start;
				var buffer = new byte[65536];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
					for (var i = 0; i < read; i++) {
						crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
					}
				}
			} finally {
				stream.Position = position;
			}
			return crc ^ ulong.MaxValue;
		}
	}
}
