// Stand-in for Steamworks.NET's SteamAPI (Steamworks namespace): the entry point that starts and
// stops the Steam client API. No Steam client runs beside this build, so Init always reports
// failure and the game takes its "Steam client not present" path.
namespace Steamworks {
	public static class SteamAPI {
		/// <summary>
		/// Reports whether a running Steam client was reached. None is, so this is always false;
		/// callers then leave Steam features switched off.
		/// </summary>
		public static bool Init() {
			return false;
		}

		/// <summary>
		/// Delivers pending callbacks and call results. With no client there is nothing to
		/// deliver, so no callback ever fires.
		/// </summary>
		public static void RunCallbacks() {
		}

		/// <summary>
		/// Releases the client API. Init never succeeds, so there is nothing to release.
		/// </summary>
		public static void Shutdown() {
		}
	}
}
