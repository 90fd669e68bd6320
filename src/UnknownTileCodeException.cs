/*
 * Exception subclass that carries only a message and adds no data of its own.
 */
using System;

namespace Dornenor {
	public class UnknownTileCodeException : Exception {
		public UnknownTileCodeException(string message) : base(message) {
		}
	}
}
