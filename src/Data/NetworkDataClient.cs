/*
 * Opens a TCP connection to a parsed address and wraps the socket in a NetworkDataConnection,
 * which takes the TcpClient as owner and disposes it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Data {
	public sealed class NetworkDataClient {
		public static DataConnection Connect(string address) {
            bool secure;
			string protocol;
			string hostname;
			int port;
            AddressFamily family;
			IPAddress ipAddress;

			SocketExtensions.ProcessAddress(address, Constants.DefaultPortNumber, out protocol, out hostname, out port, out secure, out family, out ipAddress);

			if(protocol != "tcp") throw new ArgumentException("Unknown protocol '" + protocol + "'");
			
			var clientSocket = new TcpClient(family);
			// DualMode lets an IPv6 socket also reach IPv4 addresses.
			if(family == AddressFamily.InterNetworkV6) clientSocket.Client.DualMode = true;

			NetworkDataConnection networkDataConnection;
			try {
				clientSocket.Connect(ipAddress, port);
			} catch(SocketException e) {
				Logger.WriteLine(e.ToString());
				// Socket errors become a JoinException with a translated message naming the
				// address and the error.
				throw new JoinException(string.Format(ClientContext.LanguageDatabase.GetTranslationString("error.failedToConnect"), address, e.Message));
			}
			// The parsed secure flag is passed as the third argument, which the connection treats
			// as local mode.
			networkDataConnection = new NetworkDataConnection(clientSocket.Client, clientSocket, secure);
			return networkDataConnection;
		}
	}
}
