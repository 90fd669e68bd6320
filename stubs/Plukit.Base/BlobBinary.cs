// Stands in for the binary construction stream of Plukit.Base's Blob (the maker's base library,
// outside this repository), as .bsdb files and network packets carry it. Written from the callers
// in src/; the byte layout is this replacement's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Plukit.Base {
	/// <summary>
	/// Layout (self-delimiting, so more data may follow it in the stream):
	///   blob   := header record*          header = unsigned VLQ of (recordCount * 2 + full)
	///   record := key kind value          key = string; kind = one byte
	///   string := unsigned VLQ of (byteCount + 1), then UTF-8 bytes (0 = null)
	///   values: Bool one byte; Long and BlobList zigzag VLQ; Double 8 bytes little-endian;
	///           String string; Blob a nested blob; List unsigned VLQ count then (kind value)*;
	///           Deleted nothing (the key is removed); Changes a nested blob of changes.
	/// A full blob replaces the target's contents; a blob of changes is applied over them.
	/// An empty full blob is the single byte 1.
	/// </summary>
	internal static class BlobBinary {
		private const byte KindNone = 0;
		private const byte KindBool = 1;
		private const byte KindLong = 2;
		private const byte KindDouble = 3;
		private const byte KindString = 4;
		private const byte KindBlob = 5;
		private const byte KindList = 6;
		private const byte KindBlobList = 7;
		private const byte KindDeleted = 8;
		private const byte KindChanges = 9;

		private const int MaxDepth = 512;

		public static void WriteFull(Blob blob, Stream stream) {
			WriteFull(blob, stream, 0);
		}

		private static void WriteFull(Blob blob, Stream stream, int depth) {
			if (depth > MaxDepth) throw new InvalidOperationException("Blob nested too deeply to write.");
			WriteVlqu(stream, ((ulong)blob.Count << 1) | 1UL);
			foreach (var pair in blob.OrderedEntries()) {
				WriteString(stream, pair.Key);
				WriteEntry(stream, pair.Value, depth);
			}
		}

		public static void WriteChanges(Blob blob, Stream stream) {
			WriteChanges(blob, stream, 0);
		}

		private static void WriteChanges(Blob blob, Stream stream, int depth) {
			if (depth > MaxDepth) throw new InvalidOperationException("Blob nested too deeply to write.");
			var deleted = blob.DeletedKeys;
			var changed = new List<KeyValuePair<string, BlobEntry>>();
			foreach (var pair in blob.OrderedEntries()) {
				if (pair.Value.HasChanges()) changed.Add(pair);
			}
			ulong count = (ulong)(deleted.Count + changed.Count);
			WriteVlqu(stream, count << 1);
			foreach (var key in deleted) {
				WriteString(stream, key);
				stream.WriteByte(KindDeleted);
			}
			foreach (var pair in changed) {
				WriteString(stream, pair.Key);
				var entry = pair.Value;
				if (!entry.Updated && entry.Kind == BlobEntryKind.Blob) {
					stream.WriteByte(KindChanges);
					WriteChanges(entry.Blob(), stream, depth + 1);
				} else {
					WriteEntry(stream, entry, depth);
				}
			}
		}

		private static void WriteEntry(Stream stream, BlobEntry entry, int depth) {
			switch (entry.Kind) {
				case BlobEntryKind.None:
					stream.WriteByte(KindNone);
					break;
				case BlobEntryKind.Bool:
					stream.WriteByte(KindBool);
					stream.WriteByte(entry.RawLong != 0 ? (byte)1 : (byte)0);
					break;
				case BlobEntryKind.Long:
					stream.WriteByte(KindLong);
					WriteVlq(stream, entry.RawLong);
					break;
				case BlobEntryKind.BlobList:
					stream.WriteByte(KindBlobList);
					WriteVlq(stream, entry.RawLong);
					break;
				case BlobEntryKind.Double:
					stream.WriteByte(KindDouble);
					var bits = BitConverter.DoubleToInt64Bits(entry.RawDouble);
					for (int i = 0; i < 8; i++) stream.WriteByte((byte)(bits >> (8 * i)));
					break;
				case BlobEntryKind.String:
					stream.WriteByte(KindString);
					WriteString(stream, entry.RawString);
					break;
				case BlobEntryKind.Blob:
					stream.WriteByte(KindBlob);
					WriteFull(entry.Blob(), stream, depth + 1);
					break;
				case BlobEntryKind.List:
					stream.WriteByte(KindList);
					var list = entry.List();
					WriteVlqu(stream, (ulong)list.Count);
					foreach (var item in list) {
						if (item == null) stream.WriteByte(KindNone);
						else WriteEntry(stream, item, depth + 1);
					}
					break;
				default:
					throw new InvalidOperationException("Unknown blob entry kind " + entry.Kind);
			}
		}

		public static void Read(Blob blob, Stream stream) {
			Read(blob, stream, 0);
		}

		private static void Read(Blob blob, Stream stream, int depth) {
			if (depth > MaxDepth) throw new InvalidDataException("Blob stream nested too deeply.");
			ulong header = ReadVlqu(stream);
			bool full = (header & 1UL) != 0;
			ulong count = header >> 1;
			// A full blob replaces the contents, but a sub-blob that stays is refilled in place:
			// callers keep references to sub-blobs (an entity's logic, physics and effects blobs).
			var kept = full ? new HashSet<string>(StringComparer.Ordinal) : null;
			for (ulong i = 0; i < count; i++) {
				string key = ReadString(stream);
				if (key == null) throw new InvalidDataException("Blob stream has an entry without a key.");
				if (kept != null) kept.Add(key);
				int kind = ReadByte(stream);
				if (kind == KindDeleted) {
					blob.Delete(key);
				} else if (kind == KindChanges || kind == KindBlob) {
					Read(blob.FetchBlob(key), stream, depth + 1);
				} else {
					ReadValue(blob.InternalFetchEntry(key), kind, stream, depth);
				}
			}
			if (kept != null) {
				foreach (var key in blob.KeyValueIteratable.Keys) {
					if (!kept.Contains(key)) blob.Delete(key);
				}
			}
		}

		private static void ReadValue(BlobEntry entry, int kind, Stream stream, int depth) {
			switch (kind) {
				case KindNone:
					break;
				case KindBool:
					entry.SetBool(ReadByte(stream) != 0);
					break;
				case KindLong:
					entry.SetLong(ReadVlq(stream));
					break;
				case KindBlobList:
					entry.SetListCount(ReadVlq(stream));
					break;
				case KindDouble:
					long bits = 0;
					for (int i = 0; i < 8; i++) bits |= (long)ReadByte(stream) << (8 * i);
					entry.SetDouble(BitConverter.Int64BitsToDouble(bits));
					break;
				case KindString:
					entry.SetString(ReadString(stream));
					break;
				case KindBlob:
					var nested = new Blob(true);
					Read(nested, stream, depth + 1);
					entry.SetBlob(nested);
					break;
				case KindList:
					ulong n = ReadVlqu(stream);
					if (n > int.MaxValue) throw new InvalidDataException("Blob list too long.");
					var list = new List<BlobEntry>((int)Math.Min(n, 1024UL));
					for (ulong i = 0; i < n; i++) {
						var item = new BlobEntry();
						ReadValue(item, ReadByte(stream), stream, depth + 1);
						list.Add(item);
					}
					entry.SetList(list);
					break;
				default:
					throw new InvalidDataException("Unknown blob entry kind " + kind + " in stream.");
			}
		}

		// ---- primitives ----------------------------------------------------------------------

		private static int ReadByte(Stream stream) {
			int b = stream.ReadByte();
			if (b < 0) throw new EndOfStreamException("Blob stream ended early.");
			return b;
		}

		private static void WriteVlqu(Stream stream, ulong value) {
			while (value >= 0x80) {
				stream.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}
			stream.WriteByte((byte)value);
		}

		private static ulong ReadVlqu(Stream stream) {
			ulong result = 0;
			int shift = 0;
			while (true) {
				int b = ReadByte(stream);
				if (shift > 63) throw new InvalidDataException("Blob stream has a number that is too long.");
				result |= (ulong)(b & 0x7F) << shift;
				if ((b & 0x80) == 0) return result;
				shift += 7;
			}
		}

		private static void WriteVlq(Stream stream, long value) {
			WriteVlqu(stream, (ulong)((value << 1) ^ (value >> 63)));
		}

		private static long ReadVlq(Stream stream) {
			ulong raw = ReadVlqu(stream);
			return (long)(raw >> 1) ^ -(long)(raw & 1);
		}

		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);

		private static void WriteString(Stream stream, string value) {
			if (value == null) {
				WriteVlqu(stream, 0);
				return;
			}
			var bytes = Utf8.GetBytes(value);
			WriteVlqu(stream, (ulong)bytes.Length + 1);
			stream.Write(bytes, 0, bytes.Length);
		}

		private static string ReadString(Stream stream) {
			ulong n = ReadVlqu(stream);
			if (n == 0) return null;
			n--;
			if (n > int.MaxValue) throw new InvalidDataException("Blob stream has a string that is too long.");
			var bytes = new byte[n];
			int read = 0;
			while (read < bytes.Length) {
				int r = stream.Read(bytes, read, bytes.Length - read);
				if (r <= 0) throw new EndOfStreamException("Blob stream ended early.");
				read += r;
			}
			return Utf8.GetString(bytes);
		}
	}
}
