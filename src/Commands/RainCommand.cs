/*
 * Marks the world as cheated and sets the weather to the rainy weather code. It takes no arguments
 * and replies with the rain success key and no parameters.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class RainCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "rain";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.rain.description";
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
			api.Facade().SetWeather("dornenor.weather.Rainy", false);
			responseParams = new object[0];
			return "commands.rain.success";
		}
	}
}
