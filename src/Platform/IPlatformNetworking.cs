/*
 * Platform networking that publishes a server address, polls new sessions, joins pending invites
 * as DataConnection objects, and pumps events and updates.
 */
using System;
using Dornenor.Data;

namespace Dornenor.Platform {
	public interface IPlatformNetworking : IDisposable {
		bool Available { get; }
		bool PendingInvite { get; }
		void SetupNetworking();
		void PublishServer(string dornenorNetAddress);
		DataConnection PollNewSession();
		DataConnection JoinPendingInvite();
		void PumpEvents();
		void Update();
		void LobbyConnectCommandLineRequest(string lobby);
	}
}
