/*
 * Exception subclass that only passes a message to Exception.
 */
using System;

namespace Dornenor
{
	public class JoinException : Exception
	{
		public JoinException(string message)
			: base(message) { }
	}
}
