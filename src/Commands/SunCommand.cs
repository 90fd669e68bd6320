/*
 * Marks the world as cheated and switches to the sunny weather for the current season through
 * SetToSeasonalSunnyWeather, then replies with the sun success key and no parameters.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class SunCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "sun";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.sun.description";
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
			int season = api.Facade().DayNightCycle().GetSeason();
			api.Facade().SetToSeasonalSunnyWeather();
			responseParams = new object[0];
			return "commands.sun.success";
		}
	}
}
