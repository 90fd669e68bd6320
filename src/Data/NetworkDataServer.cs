/*
 * Gathers incoming connections from up to three sources into one queue: a TCP listener that
 * accepts asynchronously, a DornenorNet ChannelHost and optional platform networking. Start opens
 * the sources, and Update polls the platform and DornenorNet sources on the caller's thread. The
 * accept callback runs on a thread pool thread, so every source shares _newConnections under
 * lock(this). FetchNewConnection hands out one connection per call, flagged true only for platform
 * sessions. Dispose stops the sources and disposes connections that were never fetched.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Platform;
using Dornenor.DornenorNet;

namespace Dornenor.Data {
	public sealed class NetworkDataServer {
		private TcpListener _listener;
		private bool _closing;
		private readonly bool _localHostOnly;

		private readonly bool _platformNetworking;
		private IPlatformNetworking _platformNetwork;
		private bool _disposed;

		private readonly string _dornenorNetAddress;
		private readonly string _dornenorNetAccessCode;
		private ChannelHost _dornenorNetHost;

		/// <summary>
		/// Each pair holds a connection and whether it came from platform networking.
		/// </summary>
		private readonly Queue<Pair<DataConnection, bool>> _newConnections = new Queue<Pair<DataConnection, bool>>();

		public NetworkDataServer(bool localHostOnly, bool platformNetworking, string dornenorNetAddress, string dornenorNetAccessCode) {
			_localHostOnly = localHostOnly;
			// Demand throws a SecurityException if the caller lacks permission to accept TCP on
			// any port.
			var sock = new System.Net.SocketPermission(System.Net.NetworkAccess.Accept, System.Net.TransportType.Tcp, "", System.Net.SocketPermission.AllPorts);
			sock.Demand();
			_platformNetworking = platformNetworking;
			_dornenorNetAddress = dornenorNetAddress;
			_dornenorNetAccessCode = dornenorNetAccessCode;
		}

		public DataConnection FetchNewConnection(out bool p2pConnection) {
			if (_disposed) {
				throw new ObjectDisposedException("NetworkDataServer");
			}
			lock (this) {
				if (_newConnections.Count > 0) {
					var pair = this._newConnections.Dequeue();
					p2pConnection = pair.B;
					return pair.A;
				}
			}
			p2pConnection = false;
			return null;
		}

		public void Start() {
			if (_disposed) {
				throw new ObjectDisposedException("NetworkDataServer");
			}
			// The default is IPv6 any; Mono uses IPv4 any, local-only mode uses IPv4 loopback, and
			// a non-empty Constants.IpInterface overrides all of these.
			var ipInterface = System.Net.IPAddress.IPv6Any;
			if (ClrDetection.IsMono()) {
				ipInterface = System.Net.IPAddress.Any;
			}
			if (_localHostOnly) {
				ipInterface = System.Net.IPAddress.Loopback;
			}
			if (!string.IsNullOrEmpty(Constants.IpInterface)) {
				ipInterface = System.Net.IPAddress.Parse(Constants.IpInterface);
			}
			_listener = new TcpListener(ipInterface, Constants.PortNumber);
			// Only a listener that is not local-only gets NAT traversal and dual-stack settings.
			if (!_localHostOnly) {
				NetworkDataServerMonoIsolation.AllowNatTraversal(_listener, true);
			}
			if (_localHostOnly) {
				_listener.Server.ReceiveTimeout = Constants.ConnectionTimeoutLocal;
				_listener.Server.SendTimeout = Constants.ConnectionTimeoutLocal;
			} else {
				_listener.Server.ReceiveTimeout = Constants.ConnectionTimeoutShort;
				_listener.Server.SendTimeout = Constants.ConnectionTimeoutShort;
			}
			_listener.ExclusiveAddressUse = true;
			_listener.Start();
			// Accepting continues through AcceptSocket, which re-arms itself after each socket.
			_listener.BeginAcceptSocket(AcceptSocket, null);
			Logger.WriteLine("Listening on : " + this._listener.LocalEndpoint);
			// A DornenorNet setup failure is only logged, so the TCP listener keeps working
			// without it.
			if (!this._dornenorNetAddress.IsNullOrEmpty()) {
				try {
					_dornenorNetHost = new ChannelHost(_dornenorNetAddress, _dornenorNetAccessCode);
				} catch (Exception e) {
					Logger.LogException("Failed to setup DornenorNet connection.", e);
				}
			}
			// _platformNetwork is created here, so Start must run before Update when platform
			// networking is on.
			if (_platformNetworking) {
				_platformNetwork = PlatformManager.CreateNetworking();
				this._platformNetwork.SetupNetworking();
				this._platformNetwork.PublishServer(this._dornenorNetAddress);
			}
		}

		private void AcceptSocket(IAsyncResult ar) {
			Socket newSocket = null;
			try {
				// Once Dispose has begun, a late callback ends the accept chain without re-arming.
				if (_closing || _disposed) return;
				try {
					newSocket = _listener.EndAcceptSocket(ar);
				} catch (SocketException se) {
					// A failed accept, such as a reset by the client, must not end listening.
					Logger.LogException(se);
					if (!_closing && !_disposed) _listener.BeginAcceptSocket(AcceptSocket, null);
					return;
				}
				if (_closing || _disposed) return;
				// The next accept is armed before this connection is built, so other clients can
				// connect meanwhile.
				_listener.BeginAcceptSocket(AcceptSocket, null);
				var connection = new NetworkDataConnection(newSocket, newSocket, _localHostOnly);
				// Checked again under the lock, so a connection accepted while Dispose drains the
				// queue is disposed here instead of being queued.
				lock (this) {
					if(_closing || _disposed)
						connection.Dispose();
					else
						_newConnections.Enqueue(new Pair<DataConnection, bool>(connection, false));
				}
			} catch (Exception e) {
				// Stopping the listener makes the pending accept end with ObjectDisposedException,
				// which is expected and not logged.
				if (!(e is ObjectDisposedException)) Logger.LogException(e);
				if (newSocket != null) newSocket.Dispose();
			}
		}

		public void Dispose() {
			if (_disposed) {
				throw new ObjectDisposedException("NetworkDataServer");
			}
			// _closing is set before Stop so a callback fired by stopping does not re-arm or
			// queue.
			_closing = true;
			_listener.Stop();
			if (_platformNetwork != null) {
				_platformNetwork.Dispose();
				_platformNetwork = null;
			}
			if (_dornenorNetHost != null) {
				_dornenorNetHost.Dispose();
				_dornenorNetHost = null;
			}
			// Drains and disposes connections that were accepted but never fetched.
			while (true) {
				bool b;
				var dataConnection = FetchNewConnection(out b);
				if (dataConnection == null) {
					break;
				}
				dataConnection.Dispose();
			}
			
			// Set last, since the drain above goes through FetchNewConnection, which throws once
			// disposed.
			_disposed = true;
		}

		public void Update() {
			if (_disposed) {
				throw new ObjectDisposedException("NetworkDataServer");
			}
			if (_platformNetworking) {
				_platformNetwork.PumpEvents();
				_platformNetwork.Update();
				while (true) {
					// Sessions are polled until none remain and queued with the platform flag set.
					DataConnection session = _platformNetwork.PollNewSession();
					if (session == null) {
						break;
					}
					lock (this) {
						this._newConnections.Enqueue(new Pair<DataConnection, bool>(session, true));
					}
				}
			}
			if (_dornenorNetHost != null) {
				while (true) {
					TcpClient client = _dornenorNetHost.PollNewConnection();
					if (client == null) {
						break;
					}
					// The client's socket and the client itself are both passed, and the
					// connection is never treated as local-only.
					NetworkDataConnection dataConnection = new NetworkDataConnection(client.Client, client, false);
					lock (this) {
						this._newConnections.Enqueue(new Pair<DataConnection, bool>(dataConnection, false));
					}
				}
			}
		}

		public void LobbyConnectCommandLineRequest(string lobby)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException("NetworkDataServer");
			}

			// Without platform networking the request is ignored.
			if (this._platformNetworking)
			{
				_platformNetwork.LobbyConnectCommandLineRequest(lobby);
			}
		}
	}

	internal class NetworkDataServerMonoIsolation {
		public static void AllowNatTraversal(TcpListener listener, bool allowed) {

				// On Mono the listener is left unchanged.
				if (ClrDetection.IsMono()) {
				return;
			}
			// The implementation is found by type name and invoked through reflection, so this
			// method holds no direct call to TcpListener.AllowNatTraversal or the IPv6 socket
			// option.
			Type.GetType("Dornenor.Data.NetworkDataServerMonoIsolationImpl").
				InvokeMember("AllowNatTraversal", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, null, new object[] { listener, allowed });
		}
	}

	internal class NetworkDataServerMonoIsolationImpl {
		public static void AllowNatTraversal(TcpListener listener, bool allowed) {
			listener.AllowNatTraversal(allowed);
			// Turning IPv6Only off lets a socket bound to IPv6 any also accept IPv4 clients.
			listener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IPv6, System.Net.Sockets.SocketOptionName.IPv6Only, false);
		}
	}
}
