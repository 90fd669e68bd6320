/*
 * Replies with the current day, phase and clock time from the day-night cycle. It uses calendar
 * terms by default, or raw cycle terms when the last argument is "false".
 */
using Plukit.Base;
using Dornenor.Player;
using Dornenor.Items;
using Dornenor.Server;
namespace Dornenor.Commands {
	internal sealed class CurrentTimeCommand : ICommandBuilder  {

		public string Kind => "currentTime";
		public string Usage => "commands.currentTime.description";
		public bool Public => true;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
			bool get_calendat_time;

			// With no arguments the last bit is the command name, which fails to parse and so
			// selects calendar time.
			if (!bool.TryParse(bits[bits.Length - 1], out get_calendat_time))
				get_calendat_time = true;

			var dnc = api.Facade().DayNightCycle();
			
			var day = dnc.Day;
			var phase = dnc.Phase;
			int time_in_minutes;

			if (get_calendat_time) {
				day = dnc.ToCalendarDay(day);
				phase = dnc.GetCalendarPhase();
				time_in_minutes = dnc.GetTimeInMinutes(phase);
			} else {
				time_in_minutes = dnc.GetTimeInMinutes();
			}

			// Minutes are split into hours and leftover minutes, so 605 gives hours 10 and minutes
			// 5.
			var hours = time_in_minutes / 60;
			time_in_minutes %= 60;

			responseParams = new object[] { day, phase, hours + ":" + time_in_minutes };
			return "commands.currentTime.success";
		}

	}
}
