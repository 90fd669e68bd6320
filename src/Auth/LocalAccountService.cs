// Stand-in for the account service that would sign a player in. That service is not part of this
// build: this stand-in signs in the local user of this machine by giving them stored credentials
// (the user's name, a new key pair and the uid it proves), so the game's own handshake runs. It
// reports no purchase and no licence.
using System;
using System.Security.Cryptography;

namespace Dornenor.Auth {
	internal static class LocalAccountService {
		private static readonly object Lock = new object();

		/// <summary>
		/// The stored sign-in of the data folder, created for the local user when there is none.
		/// Null when none can be stored.
		/// </summary>
		public static StoredCredentials SignIn(string dataDir) {
			lock (Lock) {
				var stored = StoredCredentials.Load(dataDir);
				if (stored != null) return stored;

				var key = new RSACryptoServiceProvider(2048);
				var username = Environment.UserName;
				if (string.IsNullOrWhiteSpace(username)) username = "Player";
				stored = new StoredCredentials(username, StoredCredentials.UidOf(key.ExportCspBlob(false)), key);
				try {
					stored.Save(dataDir);
				} catch (Exception) {
					stored.Dispose();
					return null;
				}
				return stored;
			}
		}
	}
}
