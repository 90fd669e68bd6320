using System;

namespace Dornenor.Auth {
	/// <summary>
	/// The local user has no valid stored credentials, so no server will take the player.
	/// </summary>
	public sealed class AuthException : Exception {
		public AuthException(string message) : base(message) {
		}
	}
}
