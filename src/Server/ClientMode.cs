/*
 * Internal client connection states, running from Pre through handshaking and authentication to
 * connected, disconnected or invalid.
 */
namespace Dornenor.Server {
	enum ClientMode {
		Pre,
		Handshaking,
		Authenticated,
		Connected,
		Disconnected,
		Invalid
	}
}
