/*
 * Marks the world as cheated and sets the weather to the light snow weather code. It takes no
 * arguments and replies with the snow success key and no parameters.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SnowCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "snow";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.snow.description";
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
			api.Facade().SetWeather("dornenor.weather.LightSnow", false);
			responseParams = new object[0];
			return "commands.snow.success";
		}
	}
}
