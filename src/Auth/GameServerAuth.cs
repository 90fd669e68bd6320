using System;
using System.IO;
using System.Security.Cryptography;
using Plukit.Base;

namespace Dornenor.Auth {
	/// <summary>
	/// The server's half of the sign-in handshake for one connection. Handshake2 checks that the
	/// announced uid belongs to the announced key and sends a fresh challenge; HandshakeFinal
	/// checks the client's signature over the transcript. Only a client holding the uid's private
	/// key gets valid credentials.
	/// </summary>
	public sealed class GameServerAuth : IDisposable {
		private string _username;
		private string _uid;
		private byte[] _publicKey;
		private byte[] _clientNonce;
		private byte[] _serverNonce;

		public MemoryStream Handshake2(MemoryStream hello) {
			if (_serverNonce != null) throw new InvalidOperationException("Handshake already started.");
			if (hello == null) throw new InvalidDataException("Empty handshake.");
			using (var reader = new BinaryReader(hello)) {
				HandshakeMessages.CheckVersion(reader.ReadByte());
				_username = HandshakeMessages.ReadString(reader);
				_uid = HandshakeMessages.ReadString(reader);
				_publicKey = HandshakeMessages.ReadBytes(reader);
				_clientNonce = HandshakeMessages.ReadBytes(reader);
			}
			if (_clientNonce.Length != HandshakeMessages.NonceLength) throw new InvalidDataException("Bad handshake nonce.");

			_serverNonce = new byte[HandshakeMessages.NonceLength];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(_serverNonce);

			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
				writer.Write(HandshakeMessages.Version);
				HandshakeMessages.WriteBytes(writer, _serverNonce);
			}
			return HandshakeMessages.Finish(stream);
		}

		/// <summary>
		/// Credentials that are Valid only when the signature proves the uid; a malformed or
		/// wrong answer gives invalid credentials rather than an exception.
		/// </summary>
		public PublicCredentials HandshakeFinal(MemoryStream response) {
			if (_serverNonce == null) throw new InvalidOperationException("HandshakeFinal before Handshake2.");
			var valid = false;
			try {
				if (response != null && !string.IsNullOrWhiteSpace(_username) && StoredCredentials.UidOf(_publicKey) == _uid) {
					byte[] signature;
					using (var reader = new BinaryReader(response)) {
						HandshakeMessages.CheckVersion(reader.ReadByte());
						signature = HandshakeMessages.ReadBytes(reader);
					}
					using (var key = new RSACryptoServiceProvider()) {
						key.ImportCspBlob(_publicKey);
						var transcript = HandshakeMessages.Transcript(_username, _uid, _publicKey, _clientNonce, _serverNonce);
						valid = key.VerifyData(transcript, new SHA256CryptoServiceProvider(), signature);
					}
				}
			} catch (Exception e) {
				Logger.LogUnimportantException("Malformed handshake response.", e);
				valid = false;
			}
			// One challenge answers once.
			_serverNonce = null;
			return new PublicCredentials(_username ?? "", _uid ?? "", valid);
		}

		public void Dispose() {
			_publicKey = null;
			_clientNonce = null;
			_serverNonce = null;
		}
	}
}
