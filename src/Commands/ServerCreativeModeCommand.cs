/*
 * Switches server-wide creative mode on or off and replies "on" or "off".
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class ServerCreativeModeCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "creativeMode";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.serverCreative.description";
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
			// With no argument the mode flips. An argument parsed by Truthiness sets it directly,
			// and one Truthiness cannot parse returns invalidArgs without changing anything.
			bool isCreativeMode = !api.Facade().IsCreativeModeEnabled();
			if (bits.Length >= 2 && !Truthiness.TryParse(bits[1], out isCreativeMode))
			{
				responseParams = new object[0];
				return "commands.invalidArgs";
			}
			api.Facade().SetCreativeMode(isCreativeMode);
			responseParams = new object[]{ isCreativeMode ? "on" : "off" };
			return "commands.serverCreative.success";
		}
	}
}
