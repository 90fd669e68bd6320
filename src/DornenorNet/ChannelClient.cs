using System;
using System.Net.Sockets;
using Dornenor.Auth;
using Dornenor.Network;

namespace Dornenor.DornenorNet {
	/// <summary>
	/// Joins a server through its DornenorNet channel: asks the channel's relay to join the channel
	/// as the signed-in player, and once the relay answers "ok" the socket leads to the server.
	/// The server then runs the usual sign-in handshake over it.
	/// </summary>
	public sealed class ChannelClient {
		private readonly string _address;
		private readonly string _username;
		private readonly string _uid;
		private readonly string _accessCode;

		public ChannelClient(string address, ClientAuth auth, string accessCode = null) {
			if (auth == null) throw new ArgumentNullException("auth");
			if (!auth.ValidCredentials()) throw new AuthException("Not logged in.");
			_address = address;
			_username = auth.Username;
			_uid = auth.Uid;
			_accessCode = accessCode ?? "";
		}

		public TcpClient SetupConnection() {
			var client = DornenorNetHelper.ConnectToRelay(_address);
			try {
				var stream = client.GetStream();
				RelayProtocol.WriteMessage(stream, "join", DornenorNetHelper.Channel(_address), _accessCode, _username, _uid);
				RelayProtocol.ExpectOk(stream, "joining " + _address);
				return client;
			} catch {
				client.Close();
				throw;
			}
		}
	}
}
