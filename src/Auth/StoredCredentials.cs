using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Dornenor.Auth {
	/// <summary>
	/// The sign-in that an account gives this machine's user, kept in the game's data folder: user
	/// name, uid and the RSA key pair that proves the uid in a handshake. The uid is derived from
	/// the public key, so nobody can claim a uid without its private key.
	/// </summary>
	internal sealed class StoredCredentials : IDisposable {
		public const string FileName = "credentials.json";

		public readonly string Username;
		public readonly string Uid;
		public readonly RSACryptoServiceProvider Key;

		public StoredCredentials(string username, string uid, RSACryptoServiceProvider key) {
			Username = username;
			Uid = uid;
			Key = key;
		}

		public static string PathIn(string dataDir) {
			return Path.Combine(dataDir, FileName);
		}

		/// <summary>
		/// Uid of a public key: the first 16 bytes of the SHA-256 of its exported blob, in hex.
		/// </summary>
		public static string UidOf(byte[] publicKey) {
			using (var sha = SHA256.Create()) {
				var hash = sha.ComputeHash(publicKey);
				var uid = new StringBuilder(32);
				for (var i = 0; i < 16; i++) uid.Append(hash[i].ToString("x2"));
				return uid.ToString();
			}
		}

		/// <summary>
		/// Null when the file is missing or does not hold a consistent sign-in.
		/// </summary>
		public static StoredCredentials Load(string dataDir) {
			var path = PathIn(dataDir);
			if (!File.Exists(path)) return null;
			RSACryptoServiceProvider key = null;
			try {
				var json = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
				var username = (string)json["username"];
				var uid = (string)json["uid"];
				var keyBlob = Convert.FromBase64String((string)json["key"]);
				key = new RSACryptoServiceProvider();
				key.ImportCspBlob(keyBlob);
				if (string.IsNullOrEmpty(username) || key.PublicOnly || uid != UidOf(key.ExportCspBlob(false))) {
					key.Dispose();
					return null;
				}
				return new StoredCredentials(username, uid, key);
			} catch (Exception) {
				if (key != null) key.Dispose();
				return null;
			}
		}

		public void Save(string dataDir) {
			var json = new JObject {
				["username"] = Username,
				["uid"] = Uid,
				["key"] = Convert.ToBase64String(Key.ExportCspBlob(true))
			};
			Directory.CreateDirectory(dataDir);
			var path = PathIn(dataDir);
			var temp = path + ".tmp";
			File.WriteAllText(temp, json.ToString(), Encoding.UTF8);
			if (File.Exists(path)) File.Delete(path);
			File.Move(temp, path);
		}

		public void Dispose() {
			Key.Dispose();
		}
	}
}
