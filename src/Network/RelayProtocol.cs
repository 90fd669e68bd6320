using System;
using System.IO;
using System.Text;

namespace Dornenor.Network {
	/// <summary>
	/// Control messages between the game and a DornenorNet relay: a 4-byte little-endian length,
	/// then the UTF-8 fields of the message separated by line feeds. After a join or accept is
	/// answered "ok", the same socket carries the game's own packets unchanged.
	/// </summary>
	public static class RelayProtocol {
		private const int MaxMessageLength = 4096;

		public static void WriteMessage(Stream stream, params string[] fields) {
			foreach (var field in fields) {
				if (field != null && field.IndexOf('\n') >= 0) throw new ArgumentException("Relay message fields cannot hold line feeds.");
			}
			var body = Encoding.UTF8.GetBytes(string.Join("\n", fields));
			if (body.Length > MaxMessageLength) throw new ArgumentException("Relay message too long.");
			var message = new byte[4 + body.Length];
			message[0] = (byte)body.Length;
			message[1] = (byte)(body.Length >> 8);
			message[2] = (byte)(body.Length >> 16);
			message[3] = (byte)(body.Length >> 24);
			Buffer.BlockCopy(body, 0, message, 4, body.Length);
			stream.Write(message, 0, message.Length);
			stream.Flush();
		}

		public static string[] ReadMessage(Stream stream) {
			var header = ReadExactly(stream, 4);
			var length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
			if (length < 0 || length > MaxMessageLength) throw new InvalidDataException("Relay message length " + length + " out of range.");
			return Encoding.UTF8.GetString(ReadExactly(stream, length)).Split('\n');
		}

		/// <summary>
		/// Reads the relay's answer to a request and throws with its reason unless it is "ok".
		/// </summary>
		public static void ExpectOk(Stream stream, string what) {
			var answer = ReadMessage(stream);
			if (answer.Length > 0 && answer[0] == "ok") return;
			var reason = answer.Length > 1 ? answer[1] : string.Join(" ", answer);
			throw new IOException("DornenorNet relay refused " + what + ": " + reason);
		}

		private static byte[] ReadExactly(Stream stream, int count) {
			var buffer = new byte[count];
			var offset = 0;
			while (offset < count) {
				var read = stream.Read(buffer, offset, count - offset);
				if (read <= 0) throw new EndOfStreamException("The relay closed the connection.");
				offset += read;
			}
			return buffer;
		}
	}
}
