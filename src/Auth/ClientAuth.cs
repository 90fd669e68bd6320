/*
 * Loads the player's stored credentials and builds the two client messages of the sign-in
 * handshake. The constructor catches any failure while loading and leaves the object signed out
 * instead of throwing. Handshake1 must run first: it draws the client nonce and exports the public
 * key, and both are kept so that Handshake3 can later sign them, together with the server's nonce,
 * as one transcript. Both messages start with the protocol version and are closed by
 * HandshakeMessages.Finish.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Plukit.Base;

namespace Dornenor.Auth {
	/// <summary>
	/// The client's half of the sign-in handshake, with the credentials stored in the data folder.
	/// Handshake1 announces the player and a nonce; Handshake3 answers the server's challenge by
	/// signing the transcript with the player's key.
	/// </summary>
	public sealed class ClientAuth : IDisposable {
		/// <summary>
		/// Null means signed out. Every member that needs credentials goes through Credentials(),
		/// which throws AuthException in that case.
		/// </summary>
		private StoredCredentials _credentials;
		/// <summary>
		/// Set by Handshake1 and read by Handshake3. Handshake3 throws while it is still null.
		/// </summary>
		private byte[] _clientNonce;
		private byte[] _publicKey;

		public ClientAuth(string dataDir) {
			try {
				// A missing or unreadable store only logs and leaves _credentials null, so callers
				// check ValidCredentials rather than catching an exception.
				_credentials = LocalAccountService.SignIn(dataDir);
			} catch (Exception e) {
				Logger.LogUnimportantException("Failed to read the stored credentials.", e);
				_credentials = null;
			}
		}

		public bool ValidCredentials() {
			return _credentials != null;
		}

		public string Username {
			get {
				return Credentials().Username;
			}
		}

		public string Uid {
			get {
				return Credentials().Uid;
			}
		}

		private StoredCredentials Credentials() {
			if (_credentials == null) throw new AuthException("Not logged in.");
			return _credentials;
		}

		public MemoryStream Handshake1() {
			var credentials = Credentials();
			// Each call draws a new nonce and replaces the last one, so Handshake3 must answer the
			// challenge to the most recent Handshake1.
			_clientNonce = new byte[HandshakeMessages.NonceLength];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(_clientNonce);
			// With false, ExportCspBlob exports only the public parameters of the key.
			_publicKey = credentials.Key.ExportCspBlob(false);

			var stream = new MemoryStream();
			// The final true keeps the stream open after the writer is disposed, so Finish can
			// still use it.
			using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
				writer.Write(HandshakeMessages.Version);
				HandshakeMessages.WriteString(writer, credentials.Username);
				HandshakeMessages.WriteString(writer, credentials.Uid);
				HandshakeMessages.WriteBytes(writer, _publicKey);
				HandshakeMessages.WriteBytes(writer, _clientNonce);
			}
			return HandshakeMessages.Finish(stream);
		}

		public MemoryStream Handshake3(MemoryStream challenge) {
			var credentials = Credentials();
			if (_clientNonce == null) throw new InvalidOperationException("Handshake3 before Handshake1.");
			if (challenge == null) throw new InvalidDataException("Empty handshake challenge.");
			byte[] serverNonce;
			// Disposing the BinaryReader also closes the caller's challenge stream.
			using (var reader = new BinaryReader(challenge)) {
				HandshakeMessages.CheckVersion(reader.ReadByte());
				serverNonce = HandshakeMessages.ReadBytes(reader);
			}
			// The server nonce must have the same length as the client nonce. A short or long one
			// is rejected before anything is signed.
			if (serverNonce.Length != HandshakeMessages.NonceLength) throw new InvalidDataException("Bad handshake challenge.");

			// The transcript is built from the same username, uid, public key and client nonce
			// that Handshake1 sent, plus the server nonce. If any of them differed, the signature
			// would cover different data from what the server holds.
			var transcript = HandshakeMessages.Transcript(credentials.Username, credentials.Uid, _publicKey, _clientNonce, serverNonce);
			// Signs the transcript with the player's private key over a SHA-256 digest.
			var signature = credentials.Key.SignData(transcript, new SHA256CryptoServiceProvider());

			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
				writer.Write(HandshakeMessages.Version);
				HandshakeMessages.WriteBytes(writer, signature);
			}
			return HandshakeMessages.Finish(stream);
		}

		public void Dispose() {
			// Sets the field to null after disposal, so a second Dispose does nothing and
			// ValidCredentials turns false.
			if (_credentials != null) {
				_credentials.Dispose();
				_credentials = null;
			}
		}
	}
}
