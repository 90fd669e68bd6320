/*
 * Accepts "traceStart" and replies with the trace-start success key and no parameters. Execute
 * reads none of its arguments and changes no state.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class TraceStartCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "traceStart";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.traceStart.description";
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
			return "commands.traceStart.success";
		}
	}
}
