/*
 * Connects the game's networking to Steam in two ways: peer-to-peer sessions keyed by remote Steam
 * id, and friends-only lobbies that advertise a host and an optional DornenorNet address.
 * Callbacks registered in SetupNetworking turn rich presence joins and entered lobbies into one
 * pending join. JoinPendingInvite then makes that join a DataConnection, either over a DornenorNet
 * channel or over a Steam peer session. Update drains queued peer packets through one shared
 * buffer and routes them to sessions. It then flushes sends, queues fresh sessions for
 * PollNewSession and disposes closed ones. SetupNetworking must run before PublishServer or any
 * lobby join, because both use the call results it creates.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Platform;
using Dornenor.DornenorNet;
using Steamworks;
using Logger = Plukit.Base.Logger;

namespace Dornenor.Platform.Steam {

    internal sealed class SteamNetwork : IPlatformNetworking {
        /// <summary>
        /// Sessions keyed by remote Steam id. In server mode Update adds a session for each new
        /// sender, and on the client JoinPendingInvite adds the host's session. Closed sessions are
        /// disposed and removed at the end of Update.
        /// </summary>
        private readonly Dictionary<CSteamID, NetworkSession> _sessions = new Dictionary<CSteamID, NetworkSession>();
        /// <summary>
        /// Sessions that Update found fresh, waiting for PollNewSession. An entry can outlive its
        /// session's removal from _sessions, so PollNewSession checks each one again.
        /// </summary>
        private readonly Queue<NetworkSession> _newSessions = new Queue<NetworkSession>();
        /// <summary>
        /// One buffer reused for every packet read in Update, so each read overwrites the previous
        /// packet's bytes.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[4096];

        private readonly SteamApp _steamApp;
        /// <summary>
        /// Only the public constructor sets this, so Dispose never disposes a SteamApp passed to
        /// the internal constructor.
        /// </summary>
        private readonly bool _appOwner;

        public bool Available { get; private set; }
        /// <summary>
        /// Set by PublishServer. In server mode packets from unknown ids create sessions, session
        /// requests are accepted and rich presence joins are ignored.
        /// </summary>
        private bool _serverMode;

        public bool PendingInvite { get; private set; }
        /// <summary>
        /// Pending join state. GameRichPresenceJoinRequested or OnLobbyEnter writes it, and
        /// JoinPendingInvite consumes it.
        /// </summary>
        private CSteamID _pendingJoinFriend;
        private string _pendingJoinDornenorNetAddress;

        /// <summary>
        /// The lobby this client created or entered. Dispose leaves it unless it is still Nil.
        /// </summary>
        private CSteamID _lobbyId;

        public bool IsInSteamGame { get; private set; }


        private Callback<P2PSessionRequest_t> _cbP2PSessionRequest;
        private Callback<P2PSessionConnectFail_t> _cbP2PSessionConnectFail;
        private Callback<LobbyChatUpdate_t> _cbLobbyChatUpdate;
        private Callback<GameLobbyJoinRequested_t> _cbGameLobbyJoinRequested;
        private Callback<GameRichPresenceJoinRequested_t> _cbGameRichPresenceJoinRequested;
        private Callback<LobbyInvite_t> _cbLobbyInvite;
        private Callback<GameServerChangeRequested_t> _cbGameServerChangeRequested;
        private CallResult<LobbyCreated_t> _onLobbyCreatedCallResult;
        private CallResult<LobbyEnter_t> _onLobbyEnterCallResult;
        private string _dornenorNetAddress = "";

        public SteamNetwork() {
            _steamApp = new SteamApp();
            _appOwner = true;

            // Available records whether Steam initialised, and most public members return early
            // when it is false.
            Available = _steamApp.TryInitialise();
        }

        internal SteamNetwork(SteamApp app, bool disabled) {
            _steamApp = app;
            // When disabled, initialisation is skipped entirely and the object stays unavailable.
            if(disabled) {
                Available = false;
            } else {
                Available = _steamApp.TryInitialise();
            }
        }

        public void Dispose() {
            if (!Available) {
                return;
            }

            if (_lobbyId != CSteamID.Nil) {
                SteamMatchmaking.LeaveLobby(_lobbyId);
            }

            if (_appOwner) {
                _steamApp.Dispose();
            }
            IsInSteamGame = false;
        }

        public void SetupNetworking() {
            if (!Available) {
                return;
            }
            // A relay failure is only logged, and callback registration still goes ahead.
            if (!SteamNetworking.AllowP2PPacketRelay(true)) {
                Logger.WriteLine("Failed to setup steam packet relay");
            }

            // The callback objects are kept in fields so they stay referenced for the life of this
            // object.
            _cbP2PSessionRequest = new Callback<P2PSessionRequest_t>(P2PSessionRequest);
            _cbP2PSessionConnectFail = new Callback<P2PSessionConnectFail_t>(P2PSessionConnectFail);
            _cbLobbyChatUpdate = new Callback<LobbyChatUpdate_t>(LobbyChatUpdate);
            _cbGameLobbyJoinRequested = new Callback<GameLobbyJoinRequested_t>(GameLobbyJoinRequested);
            _cbGameRichPresenceJoinRequested = new Callback<GameRichPresenceJoinRequested_t>(GameRichPresenceJoinRequested);
            _cbLobbyInvite = new Callback<LobbyInvite_t>(LobbyInvite);
            _cbGameServerChangeRequested = Callback<GameServerChangeRequested_t>.Create(GameServerChangeRequested);

            _onLobbyCreatedCallResult = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            _onLobbyEnterCallResult = CallResult<LobbyEnter_t>.Create(OnLobbyEnter);

            Logger.WriteLine("Ready to receive steam network data");
        }

        public void PublishServer(string dornenorNetAddress) {
            if (!Available) {
                return;
            }

            // Null or whitespace becomes empty, the same form OnLobbyEnter gives missing lobby
            // data.
            _dornenorNetAddress = string.IsNullOrWhiteSpace(dornenorNetAddress) ? "" : dornenorNetAddress;

            // A friends-only lobby with at most 16 members. Its id arrives later in
            // OnLobbyCreated.
            var handle = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 16);
            _onLobbyCreatedCallResult.Set(handle);

            // Server mode is set at once, before the lobby exists, so packets from new peers are
            // accepted straight away.
            _serverMode = true;
        }

        /// <summary>
        /// Discards queued sessions that are no longer in _sessions and returns the first live one,
        /// or null when the queue runs out. For example, with queue [A removed, B live], A is
        /// dropped and B is returned. Each call returns at most one connection.
        /// </summary>
        public DataConnection PollNewSession() {
            while (true) {
                if (_newSessions.Count == 0) {
                    return null;
                }

                var session = _newSessions.Dequeue();
                if (_sessions.ContainsKey(session.RemoteId.SteamId)) {
                    return session.DataConnection;
                }
            }
        }

        public DataConnection JoinPendingInvite() {
            if (!PendingInvite) {
                return null;
            }
            // The flag is cleared first, so a failed attempt does not repeat on the next call.
            // Every existing session is disposed because the join replaces all current
            // connections.
            PendingInvite = false;

            foreach (var pair in _sessions) {
                pair.Value.Dispose();
            }
            _sessions.Clear();

            // The channel route is tried first. Any exception, including missing credentials, is
            // logged and falls through to a Steam peer session with the pending friend.
            if (DornenorNetHelper.IsValidChannel(_pendingJoinDornenorNetAddress)) {
                Logger.WriteLine("Trying to connect to staxelnet " + _pendingJoinDornenorNetAddress);
                try {
                    // Credentials are read from the parent of the content root directory.
                    using (var auth = new Dornenor.Auth.ClientAuth(PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.RootDirectory, "..")))) {
                        if (!auth.ValidCredentials()) {
                            throw new Dornenor.Auth.AuthException("Not logged in.");
                        }

                        var channel = new ChannelClient(_pendingJoinDornenorNetAddress, auth, null);

                        var conn = channel.SetupConnection();
                        return new NetworkDataConnection(conn.Client, conn, false);
                    }
                } catch (Exception ex) {
                    Logger.LogException("Failed to connect to staxelnet after steam friend join request, falling back to steamnet.", ex);
                }
            }

            Logger.WriteLine("Trying to connect to steamid " + _pendingJoinFriend);
            SteamNetworking.AcceptP2PSessionWithUser(_pendingJoinFriend);

            // _sessions was cleared above, so Add cannot hit a duplicate key. With the host's
            // session present, Update reads packets even outside server mode.
            var session = new NetworkSession(new UserId(_pendingJoinFriend), false);
            _sessions.Add(_pendingJoinFriend, session);

            return session.DataConnection;
        }

        public void PumpEvents() {
            if (!Available) {
                return;
            }
            _steamApp.PumpEvents();
        }

        public void Update() {
            if (!Available) {
                return;
            }

            // A client with no sessions leaves packets queued in Steam instead of reading and
            // dropping them.
            bool careAboutSessions = _serverMode || _sessions.Count > 0;
            if (careAboutSessions) {
                uint packetSizeUInt;
                // Drains every packet available on channel 0 in a single Update.
                while (SteamNetworking.IsP2PPacketAvailable(out packetSizeUInt, 0)) {
                    int packetSize = (int)packetSizeUInt;
                    // Packets larger than the fixed 4096-byte buffer are read off the queue and
                    // dropped rather than used truncated. A negative value can only come from a
                    // uint above int.MaxValue wrapping in the cast.
                    if (packetSize < 0 || packetSize > _receiveBuffer.Length) {
                        uint droppedSize;
                        CSteamID droppedId;
                        // The read only takes the packet off the queue; its bytes are not used.
                        SteamNetworking.ReadP2PPacket(_receiveBuffer, (uint)_receiveBuffer.Length, out droppedSize, out droppedId, 0);
                        Logger.WriteLine("Packed size unsupported:" + packetSizeUInt);
                        continue;
                    }

                    uint receivedSize;
                    CSteamID remoteId;
                    bool result = SteamNetworking.ReadP2PPacket(_receiveBuffer, (uint)_receiveBuffer.Length, out receivedSize, out remoteId, 0);
                    if (!result) {
                        continue;
                    }
                    // Guards against a read that reports more bytes than the buffer holds.
                    if (_receiveBuffer.Length < receivedSize) {
                        throw new Exception(
                            "_receiveBuffer.Length < receivedSize " + 
                            _receiveBuffer.Length + " " + 
                            receivedSize);
                    }

                    NetworkSession session;
                    // On a client, packets from ids without a session are dropped.
                    if (!_sessions.TryGetValue(remoteId, out session)) {
                        // Unknown remote id
                        if (_serverMode) {
                            session = new NetworkSession(new UserId(remoteId), true);
                            _sessions.Add(remoteId, session);
                        } else {
                            continue;
                        }
                    }
                    session.ReceivePacket(_receiveBuffer, receivedSize);
                }
            }

            // Repeats rounds over all sessions until a full round in which no Send returns true.
            while (true) {
                bool anySent = false;
                foreach (var pair in _sessions) {
                    if (pair.Value.Send()) {
                        anySent = true;
                    }
                }
                if (!anySent) {
                    break;
                }
            }

            // Closed sessions are only marked during the loop, because removing from the
            // dictionary while enumerating it would throw. A closed session is never queued as
            // fresh.
            bool anyRemove = false;
            foreach (var pair in _sessions) {
                pair.Value.Update();
                if (pair.Value.Closed()) {
                    anyRemove = true;
                } else if (pair.Value.PollFresh()) {
                    _newSessions.Enqueue(pair.Value);
                }
            }
            if (anyRemove) {
                // The predicate disposes each closed session as it selects it for removal.
                _sessions.RemoveAllRecursive(x => {
                    if (!x.Value.Closed()) {
                        return false;
                    }
                    x.Value.Dispose();
                    return true;
                });
            }
        }

        /// <summary>
        /// Non-numeric input is ignored. A number is used as a raw 64-bit lobby id, and the join
        /// result goes to OnLobbyEnter.
        /// </summary>
        public void LobbyConnectCommandLineRequest(string steamLobby) {
            Console.WriteLine("CommandLine Lobby Invite:" + steamLobby);

            ulong lobby;
            if (!ulong.TryParse(steamLobby, out lobby)) {
                return;
            }

            CSteamID lobbyId = new CSteamID(lobby);

            var lobbyRequest = SteamMatchmaking.JoinLobby(lobbyId);
            _onLobbyEnterCallResult.Set(lobbyRequest);
        }

        private void P2PSessionRequest(P2PSessionRequest_t param) {
            var id = param.m_steamIDRemote;
            Logger.WriteLine("New steam network session from " + id);
            // Clients do not accept here; they accept the pending friend when a join request or
            // lobby entry arrives.
            if(_serverMode) SteamNetworking.AcceptP2PSessionWithUser(id);
        }

        private void P2PSessionConnectFail(P2PSessionConnectFail_t param) {
            var id = param.m_steamIDRemote;
            // The raw error code is cast to the enum only so the log shows its name.
            var error = (EP2PSessionError)param.m_eP2PSessionError;
            Logger.WriteLine("Steam network session failed " + id + ":" + error);
            NetworkSession session;
            if(_sessions.TryGetValue(id, out session)) {
                // The session is only closed here; the next Update removes and disposes it.
                session.Close();
            }
        }

        private static void LobbyChatUpdate(LobbyChatUpdate_t param) {
            Console.WriteLine("LobbyChatUpdate_t " +
                param.m_rgfChatMemberStateChange + ":" +
                param.m_ulSteamIDLobby + ":" +
                param.m_ulSteamIDMakingChange + ":" +
                param.m_ulSteamIDUserChanged
            );
        }

        private void GameLobbyJoinRequested(GameLobbyJoinRequested_t param) {
            Console.WriteLine("Lobby Invite:" + param.m_steamIDFriend + ":" + param.m_steamIDLobby);

            // OnLobbyEnter handles the result and turns it into a pending invite.
            var lobbyRequest = SteamMatchmaking.JoinLobby(param.m_steamIDLobby);
            _onLobbyEnterCallResult.Set(lobbyRequest);
        }

        private void GameRichPresenceJoinRequested(GameRichPresenceJoinRequested_t param) {
            if(_serverMode) {
                return;
            }

            Console.WriteLine("Rich Lobby Invite:" + param.m_steamIDFriend + ":" + param.m_rgchConnect);

            PendingInvite = true;
            // The connect string is only logged. The address is reset so an earlier lobby's
            // channel is not reused.
            _pendingJoinDornenorNetAddress = "";
            _pendingJoinFriend = param.m_steamIDFriend;
            // Accepting now means the host's packets are not refused before JoinPendingInvite
            // runs.
            SteamNetworking.AcceptP2PSessionWithUser(_pendingJoinFriend);
        }

        private static void LobbyInvite(LobbyInvite_t param) {
            Console.WriteLine("LobbyInvite_t:" +
                param.m_ulGameID + ":" +
                param.m_ulSteamIDLobby + ":" +
                param.m_ulSteamIDUser
            );
        }

        private static void GameServerChangeRequested(GameServerChangeRequested_t param) {
            Console.WriteLine("GameServerChangeRequested: " + param.m_rgchServer);
        }

        private void OnLobbyCreated(LobbyCreated_t param, bool biofailure) {
            // A failed lobby creation is only logged. The lobby id and the dornenorNet data are
            // still written from the result.
            if (param.m_eResult != EResult.k_EResultOK || biofailure) {
                Console.WriteLine("Failed to creat lobby:(" + biofailure + ") " + SteamManager.TranslateError(param.m_eResult));
            }

            _lobbyId = (CSteamID)param.m_ulSteamIDLobby;

            // Joiners read this "dornenorNet" key in OnLobbyEnter to choose staxelnet over the Steam
            // peer link.
            SteamMatchmaking.SetLobbyData(_lobbyId, "dornenorNet", _dornenorNetAddress);
        }

        private void OnLobbyEnter(LobbyEnter_t param, bool biofailure) {
            Console.WriteLine("OnLobbyEnter: (" + biofailure + ")" + param.m_EChatRoomEnterResponse + ":" + param.m_bLocked + ":" + param.m_rgfChatPermissions + ":" + param.m_ulSteamIDLobby);

            // A failed or refused entry leaves all pending state unchanged.
            if (biofailure || param.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) {
                return;
            }

            _lobbyId = (CSteamID)param.m_ulSteamIDLobby;

            PendingInvite = true;
            // The lobby owner is the host that JoinPendingInvite connects to.
            _pendingJoinFriend = SteamMatchmaking.GetLobbyOwner((CSteamID)param.m_ulSteamIDLobby);
            _pendingJoinDornenorNetAddress = SteamMatchmaking.GetLobbyData((CSteamID)param.m_ulSteamIDLobby, "dornenorNet");
            if(string.IsNullOrWhiteSpace(_pendingJoinDornenorNetAddress)) {
                _pendingJoinDornenorNetAddress = "";
            }

            SteamNetworking.AcceptP2PSessionWithUser(_pendingJoinFriend);
            // Stays true until ClearInSteamGameStatus or Dispose clears it.
            IsInSteamGame = true;
        }

        public void ClearInSteamGameStatus() {
            IsInSteamGame = false;
        }
    }
}
