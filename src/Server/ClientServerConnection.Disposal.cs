/*
 * Releases every disposable member the connection owns and nulls each field, so a repeated Dispose
 * skips whatever is already released.
 */
using Plukit.Base;
namespace Dornenor.Server {
	public sealed partial class ClientServerConnection {
		private void Dispose(bool disposing) {
			if (disposing) {
				if (_lodViewController != null) {
					_lodViewController.Dispose();
					_lodViewController = null;
				}
				if (_activeChunks != null) {
					_activeChunks.Dispose();
					_activeChunks = null;
				}
				if (_serverAuth != null) {
					_serverAuth.Dispose();
					_serverAuth = null;
				}
				if (_connection != null) {
					_connection.Dispose();
					_connection = null;
				}
				if (Credentials != null) {
					Credentials.Dispose();
					Credentials = null;
				}
				if (_components != null) {
					_components.Dispose();
					_components = null;
				}
				if (_avatarState != null) {
					Blob.Deallocate(ref _avatarState);
					_avatarState = null;
				}
			}
			// Set even when not disposing; once it is true, Update, MasterUpdate and SendPacket
			// throw ObjectDisposedException.
			_disposed = true;
		}
	}
}
