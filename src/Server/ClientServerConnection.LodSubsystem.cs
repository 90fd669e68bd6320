/*
 * Forwards the client's LOD acknowledgement, settings and reset packets unchanged to the
 * connection's LodViewController.
 */
using Dornenor.Data;

namespace Dornenor.Server {
	public sealed partial class ClientServerConnection {
		public void ReceiveLodAck(DataPacket packet) {
			_lodViewController.ReceiveLodAck(packet);
		}

		public void ReceiveLodSettings(DataPacket packet) {
			_lodViewController.ReceiveLodSettings(packet);
		}

		public void ReceiveLodReset(DataPacket packet) {
			_lodViewController.ReceiveLodReset(packet);
		}
	}
}
