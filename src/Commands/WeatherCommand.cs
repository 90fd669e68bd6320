/*
 * Sets the weather either by shortcut or by a raw weather code, and marks the world as cheated
 * once the weather is set.
 */
using System;
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class WeatherCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "weather";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.weather.description";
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
			string weatherCode = bits[1];
			string status;
			// Matching is case-insensitive, so "Rain" and "RAIN" both pick the rain shortcut. Each
			// shortcut reuses the reply key of its single-weather command and sends no parameters.
			switch (weatherCode.ToLower())
			{
			case "sun":
				api.Facade().SetToSeasonalSunnyWeather();
				api.Facade().SetCheated();
				status = "commands.sun.success";
				break;
			case "rain":
				api.Facade().SetWeather("dornenor.weather.Rainy", false);
				api.Facade().SetCheated();
				status = "commands.rain.success";
				break;
			case "snow":
				api.Facade().SetWeather("dornenor.weather.LightSnow", false);
				api.Facade().SetCheated();
				status = "commands.snow.success";
				break;
			case "storm":
				api.Facade().SetWeather("dornenor.weather.Thunderstorm", false);
				api.Facade().SetCheated();
				status = "commands.thunder.success";
				break;
			// Any other word is passed with its original casing as a weather code. The parameters
			// are set before the call, so both the success and noweather replies carry the code.
			// An exception from SetWeather is logged instead of leaving the command, and the world
			// is then not marked cheated.
			default:
				responseParams = new object[]{ weatherCode };
				try
				{
					api.Facade().SetWeather(weatherCode, true);
					api.Facade().SetCheated();
					status = "commands.weather.success";
				}
				catch (Exception e)
				{
					Logger.LogUnimportantException("Failed to set weather", e);
					status = "commands.weather.noweather";
	            }
				break;
			}
			return status;
		}
	}
}
