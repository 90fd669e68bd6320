// Stand-in for the GOG Galaxy SDK's listener machinery (Galaxy.Api namespace): IGalaxyListener,
// ListenerType, IListenerRegistrar, the GalaxyTypeAwareListener* classes that name each
// listener's type, and the listener classes the game derives from (auth, overlay, stats,
// lobbies, join requests). With no GOG Galaxy client the registrar is never handed out and no
// listener is ever called.
using System;
using System.Collections.Generic;

namespace Galaxy.Api {
	/// <summary>
	/// Only the eight listener types the game uses are listed here, while the GOG Galaxy SDK's
	/// ListenerType has many more, so the number each member gets in this stub need not match the
	/// SDK's.
	/// </summary>
	public enum ListenerType {
		LOBBY_ENTERED,
		LOBBY_MEMBER_STATE,
		AUTH,
		LOBBY_CREATED,
		USER_STATS_AND_ACHIEVEMENTS_RETRIEVE,
		STATS_AND_ACHIEVEMENTS_STORE,
		GAME_JOIN_REQUESTED_LISTENER,
		OVERLAY_VISIBILITY_CHANGE
	}

	public abstract class IGalaxyListener {
	}

	/// <summary>
	/// Keeps the registered listeners of each type.
	/// </summary>
	public class IListenerRegistrar {
		private readonly Dictionary<ListenerType, List<IGalaxyListener>> _listeners = new Dictionary<ListenerType, List<IGalaxyListener>>();

		public void Register(ListenerType listenerType, IGalaxyListener listener) {
			if (listener == null) throw new ArgumentNullException("listener");
			List<IGalaxyListener> list;
			if (!_listeners.TryGetValue(listenerType, out list)) {
				list = new List<IGalaxyListener>();
				_listeners.Add(listenerType, list);
			}
			if (!list.Contains(listener)) list.Add(listener);
		}

		public void Unregister(ListenerType listenerType, IGalaxyListener listener) {
			List<IGalaxyListener> list;
			if (_listeners.TryGetValue(listenerType, out list)) list.Remove(listener);
		}
	}

	public abstract class GalaxyTypeAwareListenerAuth : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.AUTH;
		}
	}

	public abstract class GalaxyTypeAwareListenerOverlayVisibilityChange : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.OVERLAY_VISIBILITY_CHANGE;
		}
	}

	public abstract class GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE;
		}
	}

	public abstract class GalaxyTypeAwareListenerStatsAndAchievementsStore : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.STATS_AND_ACHIEVEMENTS_STORE;
		}
	}

	public abstract class GalaxyTypeAwareListenerLobbyCreated : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.LOBBY_CREATED;
		}
	}

	public abstract class GalaxyTypeAwareListenerLobbyEntered : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.LOBBY_ENTERED;
		}
	}

	public abstract class GalaxyTypeAwareListenerLobbyMemberState : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.LOBBY_MEMBER_STATE;
		}
	}

	public abstract class GalaxyTypeAwareListenerGameJoinRequested : IGalaxyListener {
		public static ListenerType GetListenerType() {
			return ListenerType.GAME_JOIN_REQUESTED_LISTENER;
		}
	}

	public abstract class IAuthListener : GalaxyTypeAwareListenerAuth {
		/// <summary>
		/// This stub gives only two failure reasons, while the SDK's IAuthListener.FailureReason
		/// has more (such as service not available and no license), so a reason's number here need
		/// not match the SDK's.
		/// </summary>
		public enum FailureReason {
			FAILURE_REASON_UNDEFINED,
			FAILURE_REASON_CONNECTION_FAILURE
		}

		public abstract void OnAuthSuccess();
		public abstract void OnAuthFailure(FailureReason failureReason);
		public abstract void OnAuthLost();
	}

	public abstract class IOverlayVisibilityChangeListener : GalaxyTypeAwareListenerOverlayVisibilityChange {
		public abstract void OnOverlayVisibilityChanged(bool overlayVisible);
	}

	public abstract class IUserStatsAndAchievementsRetrieveListener : GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve {
		public enum FailureReason {
			FAILURE_REASON_UNDEFINED,
			FAILURE_REASON_CONNECTION_FAILURE
		}

		public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
		public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
	}

	public abstract class IStatsAndAchievementsStoreListener : GalaxyTypeAwareListenerStatsAndAchievementsStore {
		public enum FailureReason {
			FAILURE_REASON_UNDEFINED,
			FAILURE_REASON_CONNECTION_FAILURE
		}

		public abstract void OnUserStatsAndAchievementsStoreSuccess();
		public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
	}

	public abstract class ILobbyCreatedListener : GalaxyTypeAwareListenerLobbyCreated {
		public abstract void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult result);
	}

	public abstract class ILobbyEnteredListener : GalaxyTypeAwareListenerLobbyEntered {
		public abstract void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult result);
	}

	public abstract class ILobbyMemberStateListener : GalaxyTypeAwareListenerLobbyMemberState {
		public abstract void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange);
	}

	public abstract class IGameJoinRequestedListener : GalaxyTypeAwareListenerGameJoinRequested {
		public abstract void OnGameJoinRequested(GalaxyID userID, string connectionString);
	}
}
