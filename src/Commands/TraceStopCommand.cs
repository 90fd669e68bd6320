/*
 * Accepts "traceStop" and replies with the trace-stop success key and no parameters. Execute reads
 * none of its arguments and changes no state.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class TraceStopCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "traceStop";
			}
		}

		public string Usage
		{
			get
			{
				 return "commands.traceStop.description";
			}
		}

		public bool Public
		{
			get
			{
				return false;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			responseParams = new object[0];
			return "commands.traceStop.success";
		}
	}
}
