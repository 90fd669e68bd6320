using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Plukit.Base;
using Dornenor.Network;

namespace Dornenor.DornenorNet {
	/// <summary>
	/// Publishes a server under its DornenorNet channel. A control connection registers the channel
	/// with the relay; for each player who joins, the relay sends "incoming" with a token, and the
	/// host opens a new connection that accepts that token. Those connections wait in a queue for
	/// PollNewConnection.
	/// </summary>
	public sealed class ChannelHost : IDisposable {
		private readonly string _address;
		private readonly TcpClient _control;
		private readonly Queue<TcpClient> _accepted = new Queue<TcpClient>();
		private Thread _reader;
		private volatile bool _disposed;

		public ChannelHost(string address, string accessCode) {
			_address = address;
			_control = DornenorNetHelper.ConnectToRelay(address);
			try {
				var stream = _control.GetStream();
				RelayProtocol.WriteMessage(stream, "host", DornenorNetHelper.Channel(address), accessCode ?? "");
				RelayProtocol.ExpectOk(stream, "hosting " + address);
			} catch {
				_control.Close();
				throw;
			}
			_reader = new Thread(Reader) {Name = "ChannelHost", IsBackground = true};
			_reader.Start();
		}

		private void Reader() {
			try {
				var stream = _control.GetStream();
				while (!_disposed) {
					var message = RelayProtocol.ReadMessage(stream);
					if (message.Length >= 2 && message[0] == "incoming") {
						Accept(message[1]);
					}
				}
			} catch (Exception e) {
				if (!_disposed) Logger.LogException("DornenorNet channel " + _address + " lost its relay.", e);
			}
		}

		private void Accept(string token) {
			TcpClient client = null;
			try {
				client = DornenorNetHelper.ConnectToRelay(_address);
				var stream = client.GetStream();
				RelayProtocol.WriteMessage(stream, "accept", DornenorNetHelper.Channel(_address), token);
				RelayProtocol.ExpectOk(stream, "accepting a player on " + _address);
				lock (_accepted) {
					if (_disposed) {
						client.Close();
						return;
					}
					_accepted.Enqueue(client);
				}
			} catch (Exception e) {
				Logger.LogException("Failed to accept a DornenorNet player on " + _address + ".", e);
				if (client != null) client.Close();
			}
		}

		/// <summary>
		/// The next player connection, or null when none is waiting.
		/// </summary>
		public TcpClient PollNewConnection() {
			lock (_accepted) {
				return _accepted.Count > 0 ? _accepted.Dequeue() : null;
			}
		}

		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			_control.Close();
			lock (_accepted) {
				while (_accepted.Count > 0) _accepted.Dequeue().Close();
			}
			if (_reader != null) {
				_reader.Join(1000);
				_reader = null;
			}
		}
	}
}
