using System;
using System.IO;
using System.Text;

namespace Dornenor.Auth {
	/// <summary>
	/// Wire form of the sign-in handshake. Handshake1 (client): version, username, uid, public key,
	/// client nonce. Handshake2 (server): server nonce. Handshake3 (client): signature over the
	/// transcript. The transcript binds both nonces to the claimed identity, so a signature cannot
	/// be replayed against another server challenge.
	/// </summary>
	internal static class HandshakeMessages {
		public const byte Version = 1;
		public const int NonceLength = 32;
		private const int MaxField = 4096;

		public static void WriteBytes(BinaryWriter writer, byte[] bytes) {
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		public static byte[] ReadBytes(BinaryReader reader) {
			var length = reader.ReadInt32();
			if (length < 0 || length > MaxField) throw new InvalidDataException("Handshake field too long.");
			var bytes = reader.ReadBytes(length);
			if (bytes.Length != length) throw new EndOfStreamException();
			return bytes;
		}

		public static void WriteString(BinaryWriter writer, string text) {
			WriteBytes(writer, Encoding.UTF8.GetBytes(text));
		}

		public static string ReadString(BinaryReader reader) {
			return Encoding.UTF8.GetString(ReadBytes(reader));
		}

		public static byte[] Transcript(string username, string uid, byte[] publicKey, byte[] clientNonce, byte[] serverNonce) {
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream)) {
				WriteString(writer, "dornenor-handshake");
				writer.Write(Version);
				WriteString(writer, username);
				WriteString(writer, uid);
				WriteBytes(writer, publicKey);
				WriteBytes(writer, clientNonce);
				WriteBytes(writer, serverNonce);
				writer.Flush();
				return stream.ToArray();
			}
		}

		/// <summary>
		/// A stream positioned at its start, as packets expect.
		/// </summary>
		public static MemoryStream Finish(MemoryStream stream) {
			stream.Seek(0, SeekOrigin.Begin);
			return stream;
		}

		public static void CheckVersion(byte version) {
			if (version != Version) throw new InvalidDataException("Unknown handshake version " + version + ".");
		}
	}
}
