using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Dornenor.DornenorNet {
	/// <summary>
	/// DornenorNet addresses have the form "code!relay" (see DornenorNetRelays): a channel code and
	/// the id of the relay that carries it. The relay's network endpoint is a setting of this
	/// machine, the DORNENOR_NET_RELAY environment variable ("host:port"), and is the loopback
	/// address when unset.
	/// </summary>
	public static class DornenorNetHelper {
		public const string RelayEndpointVariable = "DORNENOR_NET_RELAY";
		public const int DefaultRelayPort = 38466;
		private static readonly Regex ChannelPattern = new Regex("^[a-z0-9]+![a-z0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		public static bool IsValidChannel(string address) {
			return !string.IsNullOrEmpty(address) && ChannelPattern.IsMatch(address);
		}

		public static string Relay(string address) {
			if (!IsValidChannel(address)) throw new ArgumentException("'" + address + "' is not a DornenorNet address.");
			return address.Substring(address.IndexOf('!') + 1).ToLowerInvariant();
		}

		public static string Channel(string address) {
			if (!IsValidChannel(address)) throw new ArgumentException("'" + address + "' is not a DornenorNet address.");
			return address.ToLowerInvariant();
		}

		/// <summary>
		/// A new TCP connection to the relay of the address.
		/// </summary>
		public static TcpClient ConnectToRelay(string address) {
			Relay(address);
			var endpoint = Environment.GetEnvironmentVariable(RelayEndpointVariable);
			var host = "127.0.0.1";
			var port = DefaultRelayPort;
			if (!string.IsNullOrWhiteSpace(endpoint)) {
				var colon = endpoint.LastIndexOf(':');
				if (colon < 0 || !int.TryParse(endpoint.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)) {
					throw new FormatException(RelayEndpointVariable + " must be host:port.");
				}
				host = endpoint.Substring(0, colon).Trim('[', ']');
			}
			var client = new TcpClient();
			client.NoDelay = true;
			client.Connect(host, port);
			return client;
		}
	}
}
