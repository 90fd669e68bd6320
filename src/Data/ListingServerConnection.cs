/*
 * Talks to the listing server over short TCP connections that each carry one request.
 * QueryServerList and BanServers each connect, send one length-prefixed request and read one
 * length-prefixed reply whose first string must be OK. An instance advertises a game server.
 * BroadcastGameServer stores the server details and may start a worker thread. On a backoff timer,
 * that thread sends a sync whenever WatchdogPing was called since the last cycle, and it sends a
 * logoff once Dispose stops it. UpdatePlayerCount and the sync step share _playerCount under a
 * lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Data {
	public class ListingServerConnection : IDisposable {
		/// <summary>
		/// Signalled by Dispose so the worker's timed wait returns early instead of sleeping out
		/// the backoff.
		/// </summary>
		private readonly Event _stopEvent = new Event();
		private string _branch;
		private string _name;
		private bool _passworded;
		private int _playerLimit;
		/// <summary>
		/// Makes the worker's first wait zero, so the first sync goes out immediately.
		/// </summary>
		private bool _firstRun = true;
		private Thread _worker;
		/// <summary>
		/// Set by Dispose before the event is signalled; the worker checks it right after each
		/// wait.
		/// </summary>
		private bool _stop;
		private int _playerCount;
		private string _bundleHash;
		private string _serverId;
		/// <summary>
		/// Set by BroadcastGameServer and WatchdogPing, and cleared by the worker when it sends a
		/// sync; a cycle in which nothing set it sends nothing.
		/// </summary>
		private bool _watchdogPing;

		/// <summary>
		/// Returns the servers the listing server reports for the branch and filter. Returns null
		/// when the connect fails or times out. Any later failure is logged, and the list built so
		/// far is returned, which may be empty or partial.
		/// </summary>
		public static List<MiniServerDefinition> QueryServerList(string branch, string filter) {
			var results = new List<MiniServerDefinition>();
			try {
				TcpClient clientSocket = null;
				try {
					Console.WriteLine(">> Connecting to Listing Server");
					try {
						clientSocket = new TcpClient {
							ReceiveBufferSize = Constants.ListingServerBufferSize,
							ReceiveTimeout = Constants.ListingServerTimeout,
							SendTimeout = Constants.ListingServerTimeout
						};
						// ConnectAsync with a bounded Wait gives the connect its own timeout,
						// since the send and receive timeouts set above don't cover connecting.
						Task res = clientSocket.ConnectAsync(Constants.ListingServerHostname, Constants.ListingServerPortNumber);
						if(!res.Wait(Constants.ListingServerTimeout)) {
							throw new Exception("Listing server connect timeout");
						}
					} catch(Exception e) {
						Logger.WriteLine("Listing Server Unreachable. Exception code: " + e.Message);
						return null;
					}
					NetworkStream stream = clientSocket.GetStream();

					var send = new MemoryStream();
					// Placeholder for the length prefix, overwritten once the body size is known.
					send.WriteInt(0);
					send.WriteString("query_v8");
					send.WriteString(branch);
					send.WriteString(Properties.ContentRootVersion);
					send.WriteString(filter);

					// The length counts the 4-byte prefix itself, so a 16-byte body gives 20;
					// ReadResponse subtracts the same 4 on the way back.
					int length = (int)send.Length;
					send.Seek(0, SeekOrigin.Begin);
					send.WriteInt(length);

					// GetBuffer returns the whole backing array, so the write is bounded by Length
					// and not by the array size.
					stream.Write(send.GetBuffer(), 0, (int)send.Length);
					stream.Flush();

					var lengthBuffer = new byte[4];
					var data = ReadResponse(stream, lengthBuffer);

					var response = data.BetterReadString();
					if(response != "OK") throw new Exception("Listing server gave error: " + response);

					// Each entry's fields are read in this fixed order, matching the order the
					// server writes them.
					var servers = data.ReadInt();
					for(var i = 0; i < servers; i++) {
						results.Add(new MiniServerDefinition {
							Name = data.BetterReadString(),
							HasPassword = data.ReadBool(),
							Ip = data.BetterReadString(),
							Port = data.ReadInt(),
							PlayerCount = data.ReadInt(),
							PlayerLimit = data.ReadInt(),
							BundleHash = data.BetterReadString(),
							ServerId = data.BetterReadString()
						});
					}
				} finally {
					if(clientSocket != null) clientSocket.Close();
				}
			} 
            catch(Exception e) {
				Logger.WriteLine(">> Listing Server connection failed with exception " + e.Message);
			}
			return results;
        }

		/// <summary>
		/// Sends the password and each key with its long value (as a VLQ) in one ban_v1 request.
		/// Failures are only logged, and the caller gets no result.
		/// </summary>
		public static void BanServers(List<KeyValuePair<string, long>> servers, string password) {
            try {
                TcpClient clientSocket = null;
                try {
                    Console.WriteLine(">> Connecting to Listing Server");
                    try {
                        clientSocket = new TcpClient {
							ReceiveBufferSize = Constants.ListingServerBufferSize,
							ReceiveTimeout = Constants.ListingServerTimeout,
							SendTimeout = Constants.ListingServerTimeout
						};
						Task res = clientSocket.ConnectAsync(Constants.ListingServerHostname, Constants.ListingServerPortNumber);
						if(!res.Wait(Constants.ListingServerTimeout)) {
							throw new Exception("Listing server connect timeout");
						}
                    } catch(Exception e) {
                        Logger.WriteLine("Listing Server Unreachable. Exception code: " + e.Message);
                        return;
                    }
                    NetworkStream stream = clientSocket.GetStream();

                    var send = new MemoryStream();
                    send.WriteInt(0);
                    send.WriteString("ban_v1");
                    send.WriteString(password);
                    
                    send.WriteInt(servers.Count);
                    foreach(KeyValuePair<string, long> entry in servers) {
						send.WriteString(entry.Key);
                        send.WriteVlq(entry.Value);
                    }

                    var length = (int)send.Length;
                    send.Seek(0, SeekOrigin.Begin);
                    send.WriteInt(length);

                    stream.Write(send.GetBuffer(), 0, (int)send.Length);
                    stream.Flush();

                    var lengthBuffer = new byte[4];
                    var data = ReadResponse(stream, lengthBuffer);

                    var response = data.BetterReadString();
                    if(response != "OK") throw new Exception("Listing server gave error: " + response);
                } finally {
                    if(clientSocket != null) clientSocket.Close();
                }
            } catch(Exception e) {
                Logger.WriteLine(">> Listing Server connection failed with exception " + e.Message);
            }
        }

		/// <summary>
		/// Sets _stop before signalling so the woken worker sees it, leaves its loop and sends a
		/// logoff; the worker goes through ThreadHelper.Dispose before the event it waits on is
		/// disposed.
		/// </summary>
		public void Dispose() {
			_stop = true;
			_stopEvent.Set();
			ThreadHelper.Dispose(ref _worker);
			_stopEvent.Dispose();
		}

		/// <summary>
		/// Stores the values that every sync and logoff sends, and sets _watchdogPing so the first
		/// cycle syncs. The worker starts only when enabled is true; otherwise nothing is ever
		/// sent.
		/// </summary>
		public void BroadcastGameServer(bool enabled, string branch, string name, string bundleHash, string serverId, bool passworded, int playerLimit) {
			_watchdogPing = true;

			_branch = branch;
			_name = name;
			_passworded = passworded;
			_playerLimit = playerLimit;
			_bundleHash = bundleHash;
			_serverId = serverId;

			if(enabled) {
				_worker = new Thread(BroadcastGameServerWorker);
				_worker.Start();
			}
		}

		public void WatchdogPing() {
			_watchdogPing = true;
		}

		private void BroadcastGameServerWorker() {
			// Invariant culture keeps culture-sensitive formatting on this thread independent of
			// machine settings.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

			try {
				var lengthBuffer = new byte[4];
                // Counts consecutive failed syncs; SendSyncCommand increments it on failure and
                // resets it to 0 on success.
                var quadraticStandoff = 0;
				TcpClient clientSocket = null;

				while(true) {
					// Backoff: the wait is 30000 at standoff 0, 60000 at 1 and 120000 at 2, capped
					// at 480000 from 4 onward. A Set on _stopEvent ends it early.
					_stopEvent.Wait(_firstRun ? 0 : 30000 * (int)Math.Pow(2, Math.Min(4, quadraticStandoff)));
					_firstRun = false;

					if(_stop) {
						break;
					}

					// A sync goes out only if a ping arrived since the last cycle, so a server
					// that stops calling WatchdogPing stops sending syncs.
					if(_watchdogPing) {
						_watchdogPing = false;
						SendSyncCommand(ref clientSocket, lengthBuffer, ref quadraticStandoff);
					}
				}
				// Reached only after _stop breaks the loop, so the logoff is sent once, at
				// shutdown.
				SendLogoffCommand(clientSocket, lengthBuffer);
				return;
			} catch(Exception e) {
				Logger.LogCriticalException("Exception in ListingServerConnection worker.", e);
			}
		}

		/// <summary>
		/// Opens its own connection and sends logoff_v2 with branch, name and port. Connect and
		/// reply failures are only logged, and the socket is closed in the finally.
		/// </summary>
		private void SendLogoffCommand(TcpClient clientSocket, byte[] lengthBuffer) {
			try {
				var failed = false;
				try {
					clientSocket = new TcpClient {
						ReceiveBufferSize = Constants.ListingServerBufferSize,
						ReceiveTimeout = Constants.ListingServerTimeout,
						SendTimeout = Constants.ListingServerTimeout
					};
					Task res = clientSocket.ConnectAsync(Constants.ListingServerHostname, Constants.ListingServerPortNumber);
					if(!res.Wait(Constants.ListingServerTimeout)) {
						throw new Exception("Listing server connect timeout");
					}
				} catch(Exception e) {
					Logger.WriteLine("Listing Server Unreachable." + e.Message);
					failed = true;
				}
				if(!failed) {
					try {
						NetworkStream stream = clientSocket.GetStream();

						var send = new MemoryStream();
						send.WriteInt(0);
						send.WriteString("logoff_v2");
						send.WriteString(_branch);
						send.WriteString(_name);
						send.WriteVlq(Constants.PortNumber);

						var length = (int)send.Length;
						send.Seek(0, SeekOrigin.Begin);
						send.WriteInt(length);

						stream.Write(send.GetBuffer(), 0, (int)send.Length);
						stream.Flush();

						var data = ReadResponse(stream, lengthBuffer);

						var response = data.BetterReadString();
						if(response != "OK") throw new Exception("Listing server gave error: " + response);
					} catch(Exception e) {
						Logger.WriteLine(">> Listing Server connection failed with exception " + e.Message);
					}  
				}
			} finally {
				if(clientSocket != null) {
					try{ clientSocket.Close(); } catch(Exception e) { Logger.WriteLine(">> Listing Server connection closing with exception " + e.Message); }
					clientSocket = null;
				}
			}
		}

		/// <summary>
		/// Sends one sync_v7 request with the stored details and the current player count. A
		/// connect failure or any send or reply failure increments quadraticStandoff, while an OK
		/// reply resets it to 0. The socket is always closed and clientSocket reset to null before
		/// returning.
		/// </summary>
		private void SendSyncCommand(ref TcpClient clientSocket, byte[] lengthBuffer, ref int quadraticStandoff) {
			try {
				try {
					clientSocket = new TcpClient {
						ReceiveBufferSize = Constants.ListingServerBufferSize,
						ReceiveTimeout = Constants.ListingServerTimeout,
						SendTimeout = Constants.ListingServerTimeout
					};

					Task res = clientSocket.ConnectAsync(Constants.ListingServerHostname, Constants.ListingServerPortNumber);
					if(!res.Wait(Constants.ListingServerTimeout)) throw new Exception("Listing server connect timeout");
				} catch(Exception e) {
					Logger.WriteLine("Listing Server Unreachable; will attempt to connect periodically." + e.Message);
					quadraticStandoff++;
					return;
				}

				try {
					NetworkStream stream = clientSocket.GetStream();

					var send = new MemoryStream();
					send.WriteInt(0);
					send.WriteString("sync_v7");
					send.WriteString(_branch);
					send.WriteString(_name);
					send.WriteBool(_passworded);
					send.WriteVlq(_playerLimit);
					send.WriteVlq(Constants.PortNumber);
					// Same lock as UpdatePlayerCount, so the count read here is the latest one
					// written.
					lock(this) {
						send.WriteVlq(_playerCount);
					}
					send.WriteString(_bundleHash);
					send.WriteString(Properties.ContentRootVersion);
					send.WriteString(_serverId);

					int length = (int)send.Length;
					send.Seek(0, SeekOrigin.Begin);
					send.WriteInt(length);

					stream.Write(send.GetBuffer(), 0, (int)send.Length);
					stream.Flush();

					var data = ReadResponse(stream, lengthBuffer);

					string response = data.BetterReadString();
					if(response != "OK") throw new Exception("Listing server gave error: " + response);

                } catch(Exception fullLengthException) {

                    Logger.WriteLine(">> Listing Server connection failed with exception " + fullLengthException.Message);

                    quadraticStandoff++;
                    return;

                }

				quadraticStandoff = 0;
				return;
			} finally {
				if(clientSocket != null) {
					try { clientSocket.Close(); } catch(Exception e) { Logger.WriteLine(">> Listing Server connection closing with exception " + e.Message); }
					clientSocket = null;
				}
			}
		}

		/// <summary>
		/// Reads a 4-byte length prefix that counts itself, then exactly length-4 body bytes into a
		/// MemoryStream rewound to 0; for example, a prefix of 20 reads 16 bytes. A prefix below 4
		/// throws, and a stream that ends early throws EndOfStreamException.
		/// </summary>
		private static MemoryStream ReadResponse(NetworkStream stream, byte[] lengthBuffer) {
			stream.ReadFull(lengthBuffer, 0, 4);
			// Widened to long before subtracting, so a prefix near int.MinValue can't wrap to a
			// large positive length.
			long length = (long)BitConverter.ToInt32(lengthBuffer, 0) - 4;
			if(length < 0) throw new Exception("Listing server gave invalid response length: " + length);

			var data = new MemoryStream();
			var chunk = new byte[4096];
			while(data.Length < length) {
				// Reads at most one chunk and never past the body's end.
				int count = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, length - data.Length));
				if(count <= 0) throw new EndOfStreamException();
				data.Write(chunk, 0, count);
			}
			data.Position = 0;
			return data;
		}

		public void UpdatePlayerCount(int playerCount) {
			lock(this) {
				_playerCount = playerCount;
			}
		}
	}
}
