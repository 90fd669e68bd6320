namespace Dornenor.Client {
	/// <summary>
	/// The client side of the connection handshake, in order: Pre, Handshaking,
	/// HandshakingPhase2, Pending (authenticated, waiting for the world), Connected.
	/// </summary>
	enum ClientMode {
		Pre,
		Handshaking,
		HandshakingPhase2,
		Pending,
		Connected
	}
}
