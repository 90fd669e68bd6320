/*
 * Provides platform networking over the Galaxy API. A server publishes a friends-only lobby. A
 * client gets a pending invite from a join request or from entering a lobby, and JoinPendingInvite
 * opens a session to that peer. Update reads peer-to-peer packets into a shared buffer and routes
 * them to sessions keyed by sender id, creating sessions only in server mode. It then flushes
 * sends, updates sessions, queues fresh ones for PollNewSession and disposes closed ones. Listener
 * callbacks arrive through PumpEvents and need SetupNetworking to have registered them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Galaxy.Api;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Logic;

namespace Dornenor.Platform.Galaxy {
	internal sealed class GalaxyNetwork : IPlatformNetworking {
		private readonly GalaxyApp _galaxyApp;
		/// <summary>
		/// Dispose releases _galaxyApp only when this instance created it.
		/// </summary>
		private readonly bool _appOwner;

		private readonly Dictionary<ulong, NetworkSession> _sessions = new Dictionary<ulong, NetworkSession>();
		/// <summary>
		/// Sessions reported fresh by Update, waiting for PollNewSession.
		/// </summary>
		private readonly Queue<NetworkSession> _newSessions = new Queue<NetworkSession>();

		private bool _serverMode;

		public bool Available { get; private set; }

		public GalaxyNetwork() {
			_galaxyApp = new GalaxyApp();
			_appOwner = true;
			this.Available = _galaxyApp.TryInitialise();
		}

		/// <summary>
		/// With disabled set, the app is never initialised and every public method returns early.
		/// </summary>
		internal GalaxyNetwork(GalaxyApp app, bool disabled) {
			_galaxyApp = app;
			if(disabled) {
				this.Available = false;
				return;
			}
			this.Available = _galaxyApp.TryInitialise();
		}

		public void Dispose() {
			GalaxyManager.UnregisterListener(LobbyCreatedListener.ListenerType, _lobbyCreatedListener);
			GalaxyManager.UnregisterListener(LobbyEnteredListener.ListenerType, _lobbyEnteredListener);
			GalaxyManager.UnregisterListener(LobbyMemberStateListener.ListenerType, _lobbyMemberStateListener);
			GalaxyManager.UnregisterListener(GameJoinRequestedListener.ListenerType, _gameJoinRequestedListener);

			if(_lobbyId != null) {
				GalaxyInstance.Matchmaking().LeaveLobby(_lobbyId);
			}

			if(_appOwner) {
				_galaxyApp.Dispose();
			}
		}

		public void SetupNetworking()
		{
			if(!this.Available) return;

			_lobbyCreatedListener = new LobbyCreatedListener(this);
			_lobbyEnteredListener = new LobbyEnteredListener(this);
			_lobbyMemberStateListener = new LobbyMemberStateListener(this);
			_gameJoinRequestedListener = new GameJoinRequestedListener(this);

			GalaxyManager.RegisterListener(LobbyCreatedListener.ListenerType, _lobbyCreatedListener);
			GalaxyManager.RegisterListener(LobbyEnteredListener.ListenerType, _lobbyEnteredListener);
			GalaxyManager.RegisterListener(LobbyMemberStateListener.ListenerType, _lobbyMemberStateListener);
			GalaxyManager.RegisterListener(GameJoinRequestedListener.ListenerType, _gameJoinRequestedListener);
		}

		public void PublishServer(string dornenorNetAddress)
		{
			if(!this.Available) 
				return;

			Console.WriteLine("Publishing lobby");

			// Creation is asynchronous; OnLobbyCreated stores the lobby id on success. The lobby
			// allows 16 members.
			GalaxyInstance.Matchmaking().CreateLobby(LobbyType.LOBBY_TYPE_FRIENDS_ONLY, 16,
				true,
				LobbyTopologyType.LOBBY_TOPOLOGY_TYPE_STAR);

			var error = GalaxyInstance.GetError();
			if(error != null) Console.WriteLine(GalaxyManager.GetErrorString(error));

			// Server mode makes Update read packets and create sessions for unknown senders.
			_serverMode = true;
		}

		public DataConnection PollNewSession()
		{
			while(true) {

				if(_newSessions.Count == 0) {
					return null;
				}

				var session = _newSessions.Dequeue();
				// Skips queued sessions that Update has since removed.
				if(!_sessions.ContainsKey(session.RemoteId.GalaxyId.GetRealID())) continue;

				return session.DataConnection;
			}
		}
			

		/// <summary>
		/// Drops every existing session and opens a client-side session (second argument false) to
		/// the pending peer. Clearing PendingInvite makes only one call per invite act.
		/// </summary>
		public DataConnection JoinPendingInvite() {
			if(!this.PendingInvite) {
				return null;
			}

			this.PendingInvite = false;

			foreach (var session in _sessions) {
				session.Value.Dispose();
			}
			_sessions.Clear();

			var newSession = new NetworkSession(new UserId(_pendingJoinFriend), false);
			_sessions.Add(_pendingJoinFriend.GetRealID(), newSession);

			return newSession.DataConnection;

		}

		GalaxyID _recieveId = new GalaxyID(GalaxyID.UNASSIGNED_VALUE);
		/// <summary>
		/// Packets larger than 4096 bytes are read into this buffer and discarded.
		/// </summary>
		readonly byte[] _receiveBuffer = new byte[4096];

		public bool PendingInvite { get; private set; }

		public void PumpEvents() {
			if(!this.Available) return;

			_galaxyApp.PumpEvents();
		}

		private GalaxyID _pendingJoinFriend;

		public void Update() {
			if(!this.Available) return;

			// A client with no sessions skips reading entirely.
			if(_serverMode || _sessions.Count > 0) {
				uint readSize = 0;

				while(GalaxyInstance.Networking().IsP2PPacketAvailable(ref readSize)) {

					var size = (int)readSize;
					// An oversized packet is still read, so the queue moves past it, then logged
					// and dropped.
					if(size < 0 || size > _receiveBuffer.Length) {
						uint droppedSize = 0;
						GalaxyInstance.Networking().ReadP2PPacket(_receiveBuffer, (uint)_receiveBuffer.Length, ref droppedSize, ref _recieveId);
						Logger.WriteLine("Packed size unsupported:" + readSize);
						continue;
					}

					uint receivedSize = 0;

					if(!GalaxyInstance.Networking().ReadP2PPacket(_receiveBuffer, (uint)_receiveBuffer.Length, ref receivedSize, ref _recieveId)) {
						continue;
					}

					if(_receiveBuffer.Length < receivedSize) {
						throw new Exception("_receiveBuffer.Length < receivedSize " + _receiveBuffer.Length + " " + receivedSize);
					}

					NetworkSession session;
					// An unknown sender gets a new server-side session in server mode; a client
					// ignores the packet.
					if(!_sessions.TryGetValue(_recieveId.GetRealID(), out session)) {
						if(_serverMode) {
							session = new NetworkSession(new UserId(_recieveId), true);
							_sessions.Add(_recieveId.GetRealID(), session);
						} else {
							continue;
						}
					}

					session.ReceivePacket(_receiveBuffer, receivedSize);
				}
			}

			// Repeats Send over all sessions until a full pass sends nothing.
			while(true)
			{
				var anyMessageSend = false;
				foreach (var pair in _sessions) {
					if(pair.Value.Send()) anyMessageSend = true;
				}
				if(!anyMessageSend) break;
			}

			var removeAny = false;

			// Closed sessions are only flagged here, because the dictionary cannot change while it
			// is enumerated.
			foreach (var pair in _sessions) {
				pair.Value.Update();

				if(pair.Value.Closed()) {
					removeAny = true;
				} else if(pair.Value.PollFresh()) {
					_newSessions.Enqueue(pair.Value);
				}

			}

			if(removeAny) {
				// Disposes each closed session as it is removed.
				_sessions.RemoveAllRecursive(x => {
					if(!x.Value.Closed()) return false;
					x.Value.Dispose();
					return true;
				});
			}
		}

		private GalaxyID _lobbyId;

		private LobbyCreatedListener _lobbyCreatedListener;
		private LobbyEnteredListener _lobbyEnteredListener;
		private LobbyMemberStateListener _lobbyMemberStateListener;
		private GameJoinRequestedListener _gameJoinRequestedListener;

		class LobbyCreatedListener : ILobbyCreatedListener {
			readonly GalaxyNetwork _manager;

			public LobbyCreatedListener(GalaxyNetwork manager) {
				_manager = manager;
			}


			public override void OnLobbyCreated(GalaxyID lobbyId, LobbyCreateResult result) {
				if(result == LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS) {
					_manager._lobbyId = lobbyId;
					Console.WriteLine("Galaxy lobby created.");

				} else {
					Console.WriteLine("Failed to create Galaxy lobby.");
				}
			}
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerLobbyCreated.GetListenerType();
		}


		class LobbyEnteredListener : ILobbyEnteredListener {
			readonly GalaxyNetwork _manager;

			public LobbyEnteredListener(GalaxyNetwork manager) {
				_manager = manager;
			}

			public override void OnLobbyEntered(GalaxyID lobbyId, LobbyEnterResult result) {
				Console.WriteLine("OnLobbyEnter: " + lobbyId);

				if(result != LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS) {
					Console.WriteLine("Lobby enter failed: " + result);
					return;
				}

				_manager._lobbyId = lobbyId;

				_manager.PendingInvite = true;
				// The lobby owner becomes the peer that JoinPendingInvite connects to.
				_manager._pendingJoinFriend = GalaxyInstance.Matchmaking().GetLobbyOwner(lobbyId);

			}
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerLobbyEntered.GetListenerType();
		}


		class LobbyMemberStateListener : ILobbyMemberStateListener {
			readonly GalaxyNetwork _manager;

			public LobbyMemberStateListener(GalaxyNetwork manager) {
				_manager = manager;

			}
			public override void OnLobbyMemberStateChanged(GalaxyID lobbyId, GalaxyID memberId, LobbyMemberStateChange memberStateChange) {

				Console.WriteLine("Lobby member state change: " + memberStateChange);

				// Entering does nothing; leaving, disconnects, bans and kicks close the member's
				// session for Update to remove. Any other value throws.
				switch(memberStateChange) {
				case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED: {
						break;
					}
				case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT:
				case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED:
				case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_BANNED:
				case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_KICKED: {
						NetworkSession session;
						if(_manager._sessions.TryGetValue(memberId.GetRealID(), out session)) {
							session.Close();
						}
						break;
					}

				default:
					throw new ArgumentOutOfRangeException("memberStateChange", memberStateChange, null);
				}
			}

			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerLobbyMemberState.GetListenerType();
		}

		class GameJoinRequestedListener : IGameJoinRequestedListener {
			readonly GalaxyNetwork _manager;

			public GameJoinRequestedListener(GalaxyNetwork manager) {
				_manager = manager;
			}
			public override void OnGameJoinRequested(GalaxyID userId, string connectionString) {
				// Join requests are ignored while hosting.
				if(_manager._serverMode) return;
				Console.WriteLine("Game Lobby Invite:" + userId);

				_manager.PendingInvite = true;
				_manager._pendingJoinFriend = userId;
			}

			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerGameJoinRequested.GetListenerType();
		}

		public void LobbyConnectCommandLineRequest(string lobby) {
			if(!this.Available) return;

			Console.WriteLine("CommandLine Lobby Invite:" + lobby);

			ulong realId;
			// A non-numeric lobby argument is ignored; a successful join arrives through
			// OnLobbyEntered, which sets PendingInvite.
			if(!ulong.TryParse(lobby, out realId)) return;

			var lobbyId = GalaxyID.FromRealID(GalaxyID.IDType.ID_TYPE_LOBBY, realId);
			GalaxyInstance.Matchmaking().JoinLobby(lobbyId);
		}
	}
}
