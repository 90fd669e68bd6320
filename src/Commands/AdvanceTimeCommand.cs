/*
 * Advances world time by a number of hours and reports the clock before and after. Execute reads
 * the hours argument, which defaults to one. It snapshots day plus phase from the day–night cycle,
 * calls AdvanceTime with the hours converted to days, then fetches the cycle again and reads it.
 * The reply carries the hours and both time values.
 */
using System.Globalization;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Entities;
using Dornenor.Items.Currency;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Sky;
using Dornenor.Tiles;

namespace Dornenor.Commands
{
	internal sealed class AdvanceTimeCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "advanceTime";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.advanceTime.description";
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
			double amountHours;
			// Only "advanceTime" (one hour) and "advanceTime N" are accepted; any other word count
			// replies enterFloat. N is parsed with invariant culture, so "1.5" means one and a
			// half hours whatever the server locale.
			switch (bits.Length)
			{
			case 1:
				amountHours = 1.0;
				break;
			case 2:
				if (!double.TryParse(bits[1], NumberStyles.Any, CultureInfo.InvariantCulture, out amountHours))
				{
					responseParams = new object[0];
					return "commands.advanceTime.mustBeNumber";
				}
				break;
			default:
				responseParams = new object[0];
				return "commands.advanceTime.enterFloat";
			}
			bool calendar;
			// bool.TryParse runs on the last word; when that word isn't "true" or "false",
			// calendar mode stays on.
			if (!bool.TryParse(bits[bits.Length - 1], out calendar))
			{
				calendar = true;
			}
			DayNightCycle dayNightCycle = api.Facade().DayNightCycle();
			int initialDay = dayNightCycle.Day;
			float initialPhase = dayNightCycle.Phase;
			if (calendar)
			{
				initialDay = dayNightCycle.ToCalendarDay(initialDay);
				initialPhase = dayNightCycle.GetCalendarPhase();
			}
			// Whole day plus fractional phase gives one number, e.g. day 3 at phase 0.25 reports
			// 3.25.
			float initialTime = (float)initialDay + initialPhase;
			// Hours become days here: 6 hours passes 0.25.
			api.Facade().AdvanceTime(amountHours / 24.0);
			// Fetched again so the final reading comes from the cycle after the advance.
			dayNightCycle = api.Facade().DayNightCycle();
			int finalDay = dayNightCycle.Day;
			float finalPhase = dayNightCycle.Phase;
			if (calendar)
			{
				finalDay = dayNightCycle.ToCalendarDay(finalDay);
				finalPhase = dayNightCycle.GetCalendarPhase();
			}
			float finalTime = (float)finalDay + finalPhase;
			responseParams = new object[]{ amountHours, initialTime, finalTime };
			return "commands.advanceTime.success";
		}
	}
}
