/*
 * Loads each asset found with the ".festival" extension into a FestivalDefinition on the worker,
 * then indexes the results by festival code. Non-quest festivals also add their days to a
 * per-season set of festival days. Initialize clears both indexes first, so calling it again
 * rebuilds them from scratch, and it must run before any lookup. Queries then answer by code, by
 * season and day, or by writing one season's festival days into a blob for a calendar. Dispose
 * clears both indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Festivals
{
	public class FestivalDatabase : IDisposable
	{
		public void Initialize()
		{
			_festivals.Clear();
			_festivalDays.Clear();
			var seasons = Enum.GetValues(typeof(Season));
			foreach (Season season in seasons)
			{
				if (season == Season.None)
					continue;

				// Each season except None gets an empty set before any festival is read, so a
				// festival that names a season outside this set fails below with "Invalid season".
				_festivalDays.Add(season, new HashSet<int>());
			}

			var assetNames = GameContext.AssetBundleManager.FindByExtension(".festival");
			var results = new List<Future<FestivalDefinition>>();
			foreach (var asset in assetNames)
			{
				var fileCapture = asset;
				results.Add(GameContext.Worker.Execute(() =>
				{
					try
					{
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var festival = new FestivalDefinition(blob);
						Blob.Deallocate(ref blob);
						return festival;
					}
					catch (Exception ex)
					{
						// Wraps any load or parse failure together with the asset name, so the
						// error points at the file that caused it.
						throw new ContentBuildException("Exception while processing festival: ", fileCapture, ex);
					}
				}));
			}

			// Futures are awaited in the order the assets were queued, so festivals are indexed in
			// that same order.
			foreach (var result in results)
			{
				GameContext.Worker.PumpWhileWaiting(result);
				var festival = result.Result();
				FestivalDefinition exists;
				// A code that is already indexed stops the whole load with an exception instead of
				// replacing the earlier festival.
				if (_festivals.TryGetValue(festival.Code, out exists))
				{
					throw new Exception("Duplicate festival code between: " + festival.Code + " and " + exists.Code);
				}

				// Quest festivals are still stored and can be looked up by code, but they never
				// add days to the calendar sets.
				if (!festival.Quest)
				{
					foreach (var seasonPeriod in festival.SeasonPeriods)
					{
						HashSet<int> festivalDays;
						if (!_festivalDays.TryGetValue(seasonPeriod.Key, out festivalDays))
							throw new Exception("Invalid season: " + seasonPeriod.Key);

						foreach (var period in seasonPeriod.Value)
						{
							// EndDay is exclusive: a period from 3 to 6 adds days 3, 4 and 5, and
							// a period whose StartDay is not below its EndDay adds nothing here.
							for (int day = period.StartDay; day < period.EndDay; day++)
							{
								festivalDays.Add(day);
							}
						}
					}
				}

				_festivals.Add(festival.Code, festival);
			}
		}

		public IEnumerable<KeyValuePair<string, FestivalDefinition>> GetQuestFestivals()
		{
			return _festivals.Where(x => x.Value.Quest);
		}

		public FestivalDefinition Get(string code)
		{
			FestivalDefinition def;

			if (_festivals.TryGetValue(code, out def))
			{
				return def;
			}

			throw new Exception("Unknown festival code: " + code);
		}

		public bool TryGet(string code, out FestivalDefinition festival)
		{
			return _festivals.TryGetValue(code, out festival);
		}

		/// <summary>
		/// Returns the first non-quest festival, in dictionary enumeration order, that has a period
		/// in this season containing the day as judged by IsBetween. It returns false with a null
		/// festival when nothing matches.
		/// </summary>
		public bool TryGetFestivalForDate(Season season, int day, out FestivalDefinition festival)
		{
			festival = null;
			foreach (var festivalKv in _festivals)
			{
				var fest = festivalKv.Value;
				if (fest.Quest)
				{
					continue;
				}

				FestivalDefinition.CalendarPeriod[] festivalPeriods;
				if (fest.SeasonPeriods.TryGetValue(season, out festivalPeriods) && festivalPeriods.Length > 0)
				{
					bool isIn = false;
					foreach (var period in festivalPeriods)
					{
						if (IsBetween(day, period.StartDay, period.EndDay))
						{
							isIn = true;
							break;
						}
					}

					if (isIn)
					{
						festival = fest;
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the stored set itself, so any change a caller makes to it also changes the
		/// index.
		/// </summary>
		public HashSet<int> GetFestivalDays(Season season)
		{
			HashSet<int> days;
			if (!_festivalDays.TryGetValue(season, out days))
				throw new Exception("Invalid season: " + season);

			return days;
		}

		/// <summary>
		/// Writes one child per festival under "festivals", keyed "0", "1" and so on, each holding
		/// the code, the icon, and that festival's day numbers for this season as numbered "days"
		/// children plus "daysCount". Quest festivals and festivals with no days in the season are
		/// written too, the latter with a daysCount of 0. "festCount" is written after the loop.
		/// </summary>
		public void GetCalendarFestivalData(Blob data, Season season)
		{
			int festCount = 0;
			var festivals = data.FetchBlob("festivals");
			foreach (var festKv in _festivals)
			{
				var fest = festivals.FetchBlob(IntegerStrings.ToString(festCount));
				fest.SetString("code", festKv.Key);
				fest.SetString("icon", festKv.Value.Icon);

				var days = fest.FetchBlob("days");
				int festDayCount = 0;
				foreach (var perodKvp in festKv.Value.SeasonPeriods)
				{
					if (perodKvp.Key != season)
						continue;

					foreach (var period in perodKvp.Value)
					{
						for (int day = period.StartDay; day < period.EndDay; day++)
						{
							days.SetLong(IntegerStrings.ToString(festDayCount++), day);
						}
					}
				}
				fest.SetLong("daysCount", festDayCount);
				festCount++;
			}

			festivals.SetLong("festCount", festCount);
		}

		/// <summary>
		/// A day is between the start and end of a period, where the period may wrap around past the end.
		/// </summary>
		/// <param name="day">Day to be verified</param>
		/// <param name="start">Start of the period</param>
		/// <param name="end">End of the period</param>
		/// <returns>true if the day lies within the period</returns>
		public static bool IsBetween(int day, int start, int end)
		{
			// For start 10 and end 3 the period wraps: day 12 and day 1 are inside, day 5 is not.
			// When start equals end, no day is inside.
			if (start > end)
				return (day >= start) || (day < end);

			return (day >= start) && (day < end);
		}

		public void Dispose()
		{
			_festivals.Clear();
			_festivalDays.Clear();
		}

		private readonly Dictionary<string, FestivalDefinition> _festivals = new Dictionary<string, FestivalDefinition>();
		private readonly Dictionary<Season, HashSet<int>> _festivalDays = new Dictionary<Season, HashSet<int>>();
	}
}
