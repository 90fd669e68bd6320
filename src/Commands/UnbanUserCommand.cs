/*
 * Lifts a ban using the name given as the first argument, passing an empty note to
 * RightsManager.UnbanUser. No player entity is looked up, and both the success and failure replies
 * carry the name as typed.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class UnbanUserCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "unban";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.unban.description";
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
			if (bits.Length < 2)
			{
				return "commands.invalidArgs";
			}
			string userReversed = bits[1];
			string lookup = userReversed;
			string note = "";
			if (!ServerContext.RightsManager.UnbanUser(lookup, note))
			{
				responseParams = new object[]{ userReversed };
				return "commands.unban.failure";
			}
			responseParams = new object[]{ userReversed };
			return "commands.unban.success";
		}
	}
}
