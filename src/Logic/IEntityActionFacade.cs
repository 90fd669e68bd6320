/*
 * Lets entity logic choose or clear its next action and keep typed key-value cookies for bool,
 * string, double, long and Vector3I values. Each getter except the Vector3I one takes a default
 * value.
 */
using Plukit.Base;

namespace Dornenor.Logic {
	public interface IEntityActionFacade {
		void NextAction(string action);
		void SetActionCookie(string key, bool value);
		bool GetActionCookie(string key, bool @default);
		void SetActionCookie(string key, string value);
		string GetActionCookie(string key, string @default);
		void SetActionCookie(string key, double value);
		double GetActionCookie(string key, double @default);
		void SetActionCookie(string key, long value);
		long GetActionCookie(string key, long @default);
		void SetActionCookieVec3I(string key, Vector3I value);
		/// <summary>
		/// Unlike the other getters, reports whether the key exists through its bool result and
		/// returns the value through an out parameter.
		/// </summary>
		bool GetActionCookieVec3I(string key, out Vector3I val);
		void DeleteActionCookie(string key);
		void NoNextAction();
	}
}
