/*
 * Marks the world as cheated and sets the weather to the thunderstorm weather code. It takes no
 * arguments and replies with the thunder success key and no parameters.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class ThunderCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "thunder";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.thunder.description";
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
			api.Facade().SetCheated();
			api.Facade().SetWeather("dornenor.weather.Thunderstorm", false);
			responseParams = new object[0];
			return "commands.thunder.success";
		}
	}
}
