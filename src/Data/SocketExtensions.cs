using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Dornenor.Data {
	/// <summary>
	/// Reads the server addresses that players type: "host", "host:port", "[v6 address]:port", a
	/// bare IPv6 address, each optionally led by "protocol://" (tcp when none is given).
	/// </summary>
	internal static class SocketExtensions {
		/// <summary>
		/// Splits the address and resolves the host. secure is true when the address is on this
		/// machine (loopback), where the connection runs in local mode.
		/// </summary>
		public static void ProcessAddress(string address, int defaultPort, out string protocol, out string hostname, out int port, out bool secure, out AddressFamily family, out IPAddress ipAddress) {
			if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("No address given.", "address");
			var rest = address.Trim();

			protocol = "tcp";
			var schemeEnd = rest.IndexOf("://", StringComparison.Ordinal);
			if (schemeEnd >= 0) {
				protocol = rest.Substring(0, schemeEnd).ToLowerInvariant();
				rest = rest.Substring(schemeEnd + 3);
			}
			rest = rest.TrimEnd('/');

			port = defaultPort;
			string portText = null;
			if (rest.StartsWith("[", StringComparison.Ordinal)) {
				var close = rest.IndexOf(']');
				if (close < 0) throw new ArgumentException("Address '" + address + "' has no closing ']'.");
				hostname = rest.Substring(1, close - 1);
				var after = rest.Substring(close + 1);
				if (after.StartsWith(":", StringComparison.Ordinal)) portText = after.Substring(1);
				else if (after.Length > 0) throw new ArgumentException("Unexpected text after the address '" + address + "'.");
			} else if (rest.Count(c => c == ':') == 1) {
				var colon = rest.IndexOf(':');
				hostname = rest.Substring(0, colon);
				portText = rest.Substring(colon + 1);
			} else {
				// No colon, or several: a host name or a bare IPv6 address without a port.
				hostname = rest;
			}
			if (portText != null) {
				if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > IPEndPoint.MaxPort) {
					throw new ArgumentException("Invalid port in address '" + address + "'.");
				}
			}
			if (hostname.Length == 0) throw new ArgumentException("No host in address '" + address + "'.");

			if (!IPAddress.TryParse(hostname, out ipAddress)) {
				var found = Dns.GetHostAddresses(hostname);
				// IPv4 first: "localhost" then reaches a server that listens on IPv4 loopback only.
				ipAddress = found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
				if (ipAddress == null) throw new SocketException((int)SocketError.HostNotFound);
			}
			family = ipAddress.AddressFamily;
			secure = IPAddress.IsLoopback(ipAddress);
		}
	}
}
