// Stand-in for Steamworks.NET's Callback<T> and CallResult<T> (Steamworks namespace): the objects
// that hold the game's handlers for Steam callbacks (broadcast events) and call results (answers
// to one asynchronous call). Handlers are kept, but with no Steam client nothing ever arrives, so
// they never fire.
namespace Steamworks {
	public sealed class Callback<T> where T : struct {
		public delegate void DispatchDelegate(T param);

		private DispatchDelegate _func;

		public Callback(DispatchDelegate func) {
			_func = func;
		}

		public static Callback<T> Create(DispatchDelegate func) {
			return new Callback<T>(func);
		}

		/// <summary>
		/// Drops the handler; it can no longer be called.
		/// </summary>
		public void Unregister() {
			_func = null;
		}
	}

	public sealed class CallResult<T> where T : struct {
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private APIDispatchDelegate _func;
		private SteamAPICall_t _call = SteamAPICall_t.Invalid;

		public CallResult(APIDispatchDelegate func = null) {
			_func = func;
		}

		public static CallResult<T> Create(APIDispatchDelegate func = null) {
			return new CallResult<T>(func);
		}

		/// <summary>
		/// Waits for the given call, replacing any earlier one, and optionally swaps the handler.
		/// Steam hands out only Invalid calls here, so no answer ever comes.
		/// </summary>
		public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null) {
			if (func != null) {
				_func = func;
			}
			_call = hAPICall;
		}
	}
}
