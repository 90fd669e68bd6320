/*
 * Extends the mod hook with matching client context lifecycle callbacks and an old-session cleanup
 * callback.
 */
namespace Dornenor.Modding {
	public interface IModHookV2 : IModHook {
		void ClientContextInitializeInit();
		void ClientContextInitializeBefore();
		void ClientContextInitializeAfter();
		void ClientContextDeinitialize();
		void ClientContextReloadBefore();
		void ClientContextReloadAfter();
		void CleanupOldSession();
	}
}
