// Stands in for Plukit.Base.Crypto (the maker's base library, outside this repository): the
// bcrypt password hash the client sends when joining a server with a password, and the FIPS
// workaround called before hashing asset files. Written from the callers in src/.
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Plukit.Base.Crypto {
	/// <summary>
	/// The bcrypt password hash ("$2a$"), as other bcrypt libraries compute it. The Blowfish start
	/// values (the hex digits of pi) are computed once, on first use.
	/// </summary>
	public static class BCrypt {
		private const string Alphabet = "./ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
		private static readonly uint[] OrpheanBeholderScryDoubt = { 0x4f727068, 0x65616e42, 0x65686f6c, 0x64657253, 0x63727944, 0x6f756274 };
		private static uint[] _piWords;
		private static readonly object Sync = new object();

		/// <summary>Hashes password with salt ("$2a$NN$" and 22 salt characters).</summary>
		public static string HashPassword(string password, string salt) {
			if (password == null) throw new ArgumentNullException("password");
			if (salt == null) throw new ArgumentNullException("salt");
			if (salt.Length < 29 || salt[0] != '$' || salt[1] != '2') throw new ArgumentException("Invalid bcrypt salt.", "salt");
			int offset;
			char minor = '\0';
			if (salt[2] == '$') offset = 3;
			else {
				minor = salt[2];
				if ((minor != 'a' && minor != 'b' && minor != 'y') || salt[3] != '$') throw new ArgumentException("Invalid bcrypt salt revision.", "salt");
				offset = 4;
			}
			if (salt[offset + 2] != '$') throw new ArgumentException("Missing bcrypt salt rounds.", "salt");
			int cost = int.Parse(salt.Substring(offset, 2), System.Globalization.CultureInfo.InvariantCulture);
			if (cost < 4 || cost > 31) throw new ArgumentException("Invalid bcrypt cost.", "salt");
			var saltBytes = DecodeBase64(salt.Substring(offset + 3, 22), 16);
			var key = Encoding.UTF8.GetBytes(password + (minor >= 'a' ? "\0" : ""));
			if (key.Length > 72) Array.Resize(ref key, 72);

			var hash = Crypt(key, saltBytes, cost);

			var sb = new StringBuilder("$2");
			if (minor >= 'a') sb.Append(minor);
			sb.Append('$').Append(cost.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).Append('$');
			sb.Append(EncodeBase64(saltBytes, saltBytes.Length));
			sb.Append(EncodeBase64(hash, 23));
			return sb.ToString();
		}

		private static byte[] Crypt(byte[] key, byte[] salt, int cost) {
			var pi = PiWords();
			var p = new uint[18];
			var s = new uint[1024];
			Array.Copy(pi, 0, p, 0, 18);
			Array.Copy(pi, 18, s, 0, 1024);

			ExpandKey(p, s, salt, key);
			long rounds = 1L << cost;
			for (long i = 0; i < rounds; i++) {
				ExpandKey(p, s, null, key);
				ExpandKey(p, s, null, salt);
			}

			var text = (uint[])OrpheanBeholderScryDoubt.Clone();
			for (int i = 0; i < 64; i++) {
				for (int j = 0; j < text.Length; j += 2) Encipher(p, s, text, j);
			}
			var result = new byte[text.Length * 4];
			for (int i = 0; i < text.Length; i++) {
				result[4 * i] = (byte)(text[i] >> 24);
				result[4 * i + 1] = (byte)(text[i] >> 16);
				result[4 * i + 2] = (byte)(text[i] >> 8);
				result[4 * i + 3] = (byte)text[i];
			}
			return result;
		}

		private static uint StreamToWord(byte[] data, ref int position) {
			uint word = 0;
			for (int i = 0; i < 4; i++) {
				word = (word << 8) | data[position];
				position = (position + 1) % data.Length;
			}
			return word;
		}

		/// <summary>Blowfish key schedule; with a salt it is the "expensive" variant of bcrypt.</summary>
		private static void ExpandKey(uint[] p, uint[] s, byte[] salt, byte[] key) {
			int keyPosition = 0;
			for (int i = 0; i < p.Length; i++) p[i] ^= StreamToWord(key, ref keyPosition);
			var lr = new uint[2];
			int saltPosition = 0;
			for (int i = 0; i < p.Length; i += 2) {
				if (salt != null) {
					lr[0] ^= StreamToWord(salt, ref saltPosition);
					lr[1] ^= StreamToWord(salt, ref saltPosition);
				}
				Encipher(p, s, lr, 0);
				p[i] = lr[0];
				p[i + 1] = lr[1];
			}
			for (int i = 0; i < s.Length; i += 2) {
				if (salt != null) {
					lr[0] ^= StreamToWord(salt, ref saltPosition);
					lr[1] ^= StreamToWord(salt, ref saltPosition);
				}
				Encipher(p, s, lr, 0);
				s[i] = lr[0];
				s[i + 1] = lr[1];
			}
		}

		private static void Encipher(uint[] p, uint[] s, uint[] lr, int offset) {
			uint l = lr[offset] ^ p[0];
			uint r = lr[offset + 1];
			for (int i = 1; i <= 16; i += 2) {
				r ^= F(s, l) ^ p[i];
				l ^= F(s, r) ^ p[i + 1];
			}
			lr[offset] = r ^ p[17];
			lr[offset + 1] = l;
		}

		private static uint F(uint[] s, uint x) {
			return ((s[x >> 24] + s[0x100 | ((x >> 16) & 0xff)]) ^ s[0x200 | ((x >> 8) & 0xff)]) + s[0x300 | (x & 0xff)];
		}

		private static string EncodeBase64(byte[] data, int length) {
			var sb = new StringBuilder();
			int i = 0;
			while (i < length) {
				int c1 = data[i++];
				sb.Append(Alphabet[(c1 >> 2) & 0x3f]);
				c1 = (c1 & 0x03) << 4;
				if (i >= length) { sb.Append(Alphabet[c1 & 0x3f]); break; }
				int c2 = data[i++];
				c1 |= (c2 >> 4) & 0x0f;
				sb.Append(Alphabet[c1 & 0x3f]);
				c1 = (c2 & 0x0f) << 2;
				if (i >= length) { sb.Append(Alphabet[c1 & 0x3f]); break; }
				c2 = data[i++];
				c1 |= (c2 >> 6) & 0x03;
				sb.Append(Alphabet[c1 & 0x3f]);
				sb.Append(Alphabet[c2 & 0x3f]);
			}
			return sb.ToString();
		}

		private static int Value(char c) {
			int v = Alphabet.IndexOf(c);
			if (v < 0) throw new ArgumentException("Invalid bcrypt salt character '" + c + "'.");
			return v;
		}

		private static byte[] DecodeBase64(string text, int length) {
			var result = new byte[length];
			int position = 0, count = 0;
			while (position < text.Length - 1 && count < length) {
				int c1 = Value(text[position++]);
				int c2 = Value(text[position++]);
				result[count++] = (byte)((c1 << 2) | ((c2 & 0x30) >> 4));
				if (count >= length || position >= text.Length) break;
				int c3 = Value(text[position++]);
				result[count++] = (byte)(((c2 & 0x0f) << 4) | ((c3 & 0x3c) >> 2));
				if (count >= length || position >= text.Length) break;
				int c4 = Value(text[position++]);
				result[count++] = (byte)(((c3 & 0x03) << 6) | c4);
			}
			return result;
		}

		/// <summary>
		/// The first 1042 32-bit words of the fraction of pi (Blowfish's P-array then S-boxes),
		/// from Machin's formula pi = 16 atan(1/5) - 4 atan(1/239) in fixed point.
		/// </summary>
		private static uint[] PiWords() {
			lock (Sync) {
				if (_piWords != null) return _piWords;
				const int wanted = 18 + 1024;
				int n = wanted + 4;
				var a = Atan(5, n);
				var b = Atan(239, n);
				MultiplySmall(a, 16);
				MultiplySmall(b, 4);
				Subtract(a, b);
				var words = new uint[wanted];
				Array.Copy(a, 1, words, 0, wanted);
				_piWords = words;
				return words;
			}
		}

		/// <summary>atan(1/x) as a fixed-point number: word 0 the whole part, then n-1 fraction words.</summary>
		private static uint[] Atan(uint x, int n) {
			var term = new uint[n];
			term[0] = 1;
			DivideSmall(term, x);
			var sum = (uint[])term.Clone();
			var t = new uint[n];
			uint x2 = x * x;
			for (uint k = 1; !IsZero(term); k++) {
				DivideSmall(term, x2);
				Array.Copy(term, t, n);
				DivideSmall(t, 2 * k + 1);
				if ((k & 1) == 1) Subtract(sum, t);
				else Add(sum, t);
			}
			return sum;
		}

		private static bool IsZero(uint[] v) {
			foreach (var w in v) if (w != 0) return false;
			return true;
		}

		private static void DivideSmall(uint[] v, uint d) {
			ulong remainder = 0;
			for (int i = 0; i < v.Length; i++) {
				ulong current = (remainder << 32) | v[i];
				v[i] = (uint)(current / d);
				remainder = current % d;
			}
		}

		private static void MultiplySmall(uint[] v, uint m) {
			ulong carry = 0;
			for (int i = v.Length - 1; i >= 0; i--) {
				ulong current = (ulong)v[i] * m + carry;
				v[i] = (uint)current;
				carry = current >> 32;
			}
		}

		private static void Add(uint[] a, uint[] b) {
			ulong carry = 0;
			for (int i = a.Length - 1; i >= 0; i--) {
				ulong current = (ulong)a[i] + b[i] + carry;
				a[i] = (uint)current;
				carry = current >> 32;
			}
		}

		private static void Subtract(uint[] a, uint[] b) {
			long borrow = 0;
			for (int i = a.Length - 1; i >= 0; i--) {
				long current = (long)a[i] - b[i] - borrow;
				borrow = current < 0 ? 1 : 0;
				a[i] = (uint)(current + (borrow << 32));
			}
		}
	}

	/// <summary>
	/// Lets the managed SHA classes run on Windows systems that enforce FIPS-only algorithms,
	/// by turning off the framework's policy check. Elsewhere it does nothing.
	/// </summary>
	public static class FipsWorkaround {
		private static bool _applied;

		public static void Apply() {
			if (_applied) return;
			_applied = true;
			try {
				var type = typeof(CryptoConfig);
				var have = type.GetField("s_haveFipsAlgorithmPolicy", BindingFlags.NonPublic | BindingFlags.Static);
				var policy = type.GetField("s_fipsAlgorithmPolicy", BindingFlags.NonPublic | BindingFlags.Static);
				if (have != null && policy != null) {
					policy.SetValue(null, false);
					have.SetValue(null, true);
				}
			} catch {
				// not the .NET Framework's CryptoConfig: nothing to turn off
			}
		}
	}
}
