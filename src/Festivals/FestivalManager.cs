/*
 * Tracks one calendar festival chosen by date and any number of quest festivals switched on by
 * request. UpdateFestival drives both kinds. It ends and starts the calendar festival when the
 * date's festival changes, then applies pending start and end flags on quest festivals.
 * TryStartQuestFestival and EndQuestFestival only set those flags and raise
 * ImmediateQuestRequired, so the change happens on the next UpdateFestival. Store and Restore
 * persist the calendar festival's code and each quest festival's flags. The villager queries
 * consult active quest festivals before the calendar one.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Weather;

namespace Dornenor.Festivals
{
    public class FestivalManager
    {
        /// <summary>
        /// Per-quest-festival state. StartQuestFestival and EndQuestFestival are requests waiting
        /// for UpdateFestival, and QuestFestivalOn is set only after StartFestival has succeeded.
        /// </summary>
        private class QuestFestival
        {
            public FestivalDefinition Definition;
            public bool QuestFestivalOn;
            public bool StartQuestFestival;
            public bool EndQuestFestival;

            public bool IsActive()
            {
                // Counts as active as soon as a start is requested, before UpdateFestival has
                // started it, so overrides and host checks already apply.
                return QuestFestivalOn || StartQuestFestival;
            }

            public void Store(Blob blob) {
                blob.SetString("code", Definition.Code);
                blob.SetBool("endingQuestFestival", EndQuestFestival);
                blob.SetBool("startingQuestFestival", StartQuestFestival);
                blob.SetBool("questFestivalOn", QuestFestivalOn);
            }

            public void Restore(Blob blob) {
                EndQuestFestival = blob.GetBool("endingQuestFestival", false);
                StartQuestFestival = blob.GetBool("startingQuestFestival", false);
                QuestFestivalOn = blob.GetBool("questFestivalOn", false);
            }
        }

        /// <summary>
        /// Scratch list reused by TryGetQuestFestival and cleared on each call.
        /// </summary>
        private readonly Lyst<QuestFestival> _festivalSpare = new Lyst<QuestFestival>();
        private FestivalDefinition _currentFestival;
        private readonly Dictionary<string, QuestFestival> _questFestivals;
        /// <summary>
        /// Raised by start or end requests and cleared at the start of every UpdateFestival call.
        /// </summary>
        public bool ImmediateQuestRequired = false;

        /// <summary>
        /// Every quest festival from the database gets a state entry keyed by its code, so code
        /// lookups in this class only ever find quest festivals.
        /// </summary>
        public FestivalManager()
        {
            _questFestivals = new Dictionary<string, QuestFestival>();
            foreach (var f in ServerContext.FestivalDatabase.GetQuestFestivals())
            {
                _questFestivals.Add(f.Value.Code, new QuestFestival
                {
                    Definition = f.Value,
                    EndQuestFestival = false,
                    QuestFestivalOn = false,
                    StartQuestFestival = false,
                });
            }
        }

        /// <summary>
        /// The calendar is checked with the day of season plus one, so the lookup uses a 1-based
        /// day. If CanBeHeld fails, the previous festival has already ended and no festival is
        /// current. Quest festivals are still processed.
        /// </summary>
        public void UpdateFestival(Universe universe, bool questFestivalsOnly)
        {
            DayNightCycle cycle = universe.DayNightCycle();
            Season oldSeason = SeasonHelper.FromInt(cycle.GetSeason());
            ImmediateQuestRequired = false;

            if (!questFestivalsOnly) {
                FestivalDefinition definition;
                if (ServerContext.FestivalDatabase.TryGetFestivalForDate(oldSeason, cycle.GetCalendarDayOfSeason() + 1, out definition))
                {
                    // A switch happens only when the date maps to a different festival; the same
                    // festival on consecutive days keeps running untouched.
                    if (_currentFestival == null || _currentFestival.Code != definition.Code)
                    {
                        if (_currentFestival != null)
                        {
                            _currentFestival.EndFestival(universe);
                            _currentFestival = null;
                        }

                        if (definition.CanBeHeld(universe))
                        {
                            definition.StartFestival(universe);
                            Console.WriteLine(definition.Code + " starts today!");
                            _currentFestival = definition;
                        }
                    }
                }
                else if (_currentFestival != null)
                {
                    Console.WriteLine(_currentFestival.Code + " ended");
                    _currentFestival.EndFestival(universe);
                    _currentFestival = null;
                }
            }

            if (_questFestivals.Count > 0) {
                foreach (var k in _questFestivals) {
                    var fest = k.Value;
                    // An end request acts only on a festival that is on; otherwise the flag stays
                    // set. For example, if an end is requested while a start is still pending,
                    // this call starts the festival and the next call ends it.
                    if (fest.EndQuestFestival && fest.QuestFestivalOn) {
                        fest.Definition.EndFestival(universe);
                        fest.QuestFestivalOn = false;
                        fest.EndQuestFestival = false;
                        continue;
                    }

                    if (fest.StartQuestFestival) {
                        // A start that cannot be held, or whose StartFestival returns false, keeps
                        // StartQuestFestival set and is retried on each later update.
                        if (!fest.Definition.CanBeHeld(universe)) {
                            continue;
                        }

                        if (!fest.Definition.StartFestival(universe)) {
                            continue;
                        }

                        fest.QuestFestivalOn = true;
                        fest.StartQuestFestival = false;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the flat single-quest-festival keys that Restore still accepts. It then writes
        /// every quest festival under "questFestivals" with keys "0", "1", and so on, in dictionary
        /// enumeration order.
        /// </summary>
        public void Store(Blob blob)
        {
            // An empty string means no calendar festival, and Restore reads it the same way.
            if (_currentFestival == null)
                blob.SetString("festival", "");
            else
                blob.SetString("festival", _currentFestival.Code);

            if (blob.Contains("questFestival"))
                blob.Delete("questFestival");
            if (blob.Contains("endingQuestFestival"))
                blob.Delete("endingQuestFestival");
            if (blob.Contains("startingQuestFestival"))
                blob.Delete("startingQuestFestival");
            if (blob.Contains("questFestivalOn"))
                blob.Delete("questFestivalOn");

            var i = 0;
            var qfb = blob.FetchBlob("questFestivals");
            foreach (var k in _questFestivals) {
                var f = qfb.FetchBlob(IntegerStrings.ToString(i));
                k.Value.Store(f);
                ++i;
            }
        }

        /// <summary>
        /// The stored calendar festival becomes current without StartFestival being called again.
        /// An exception from the database lookup is logged, not rethrown, and leaves
        /// _currentFestival null.
        /// </summary>
        public void Restore(Blob blob)
        {
            var festival = blob.GetString("festival", "");
            if (!festival.IsNullOrEmpty())
            {
                _currentFestival = null;
                try {
                    _currentFestival = ServerContext.FestivalDatabase.Get(festival);
                }
                catch(Exception e) {
                    Logger.LogCriticalException("Failed to restore currentFestival", e);
                }
            }


            // Uses the flat layout when "questFestival" is present; otherwise each
            // "questFestivals" entry is matched by its "code". Codes with no quest festival entry
            // are ignored.
            if (blob.Contains("questFestival")) {
                festival = blob.GetString("questFestival", "");
                QuestFestival qfest;
                if (_questFestivals.TryGetValue(festival, out qfest))
                    qfest.Restore(blob);
            }
            else {
                foreach (var k in blob.FetchBlob("questFestivals").KeyValueIteratable) {
                    var f = k.Value.Blob();
                    festival = f.GetString("code");
                    QuestFestival qfest;
                    if (_questFestivals.TryGetValue(festival, out qfest))
                        qfest.Restore(f);
                }
            }
        }

        public bool TryGetFestival(out FestivalDefinition festival)
        {
            if (_currentFestival == null)
            {
                festival = null;
                return false;
            }

            festival = _currentFestival;
            return true;
        }

        /// <summary>
        /// Returns the first quest festival, in dictionary order, that is on or has a start
        /// pending. Returns false and null when there is none.
        /// </summary>
        public bool TryGetQuestFestival(out FestivalDefinition festival)
        {
            _festivalSpare.Clear();
            foreach (var s in _questFestivals) {
                if (!s.Value.StartQuestFestival && !s.Value.QuestFestivalOn)
                    continue;

                _festivalSpare.Add(s.Value);
                festival = s.Value.Definition;
                return true;
            }

            if (_festivalSpare.Count <= 0)
            {
                festival = null;
                return false;
            }

            festival = GameContext.RandomSource.Pick(_festivalSpare).Definition;
            return true;
        }

        /// <summary>
        /// Active quest festivals are asked first, in dictionary order, and the first one that
        /// supplies an override wins. The calendar festival is consulted only after them.
        /// </summary>
        public bool TryGetVillagerOverrideFor(Villager v, out VillagerOverride vo) {
            vo = null;
            foreach (var s in _questFestivals) {
                if (s.Value.IsActive() && s.Value.Definition.TryGetVillagerOverrideForVillager(v, out vo))
                    return true;
            }
            if (_currentFestival == null)
                return false;

            return _currentFestival.TryGetVillagerOverrideForVillager(v, out vo);
        }

        public bool IsFestivalHost(Villager v)
        {
            foreach (var s in _questFestivals) {
                if (s.Value.IsActive() && s.Value.Definition.IsHost(v))
                    return true;
            }

            if (_currentFestival == null)
                return false;

            return _currentFestival.IsHost(v);
        }

        /// <summary>
        /// Only the calendar festival can override the weather; quest festivals are not consulted.
        /// An empty WeatherOverride means no override.
        /// </summary>
        public bool TryGetWeatherOverride(out WeatherSpecification weather)
        {
            weather = null;
            if (_currentFestival == null)
                return false;
            if (_currentFestival.WeatherOverride.IsNullOrEmpty())
                return false;

            weather = GameContext.WeatherDatabase.Get(_currentFestival.WeatherOverride);
            return true;
        }

        /// <summary>
        /// Only flags the request. Asking again while a start is pending returns true; asking while
        /// the festival is on returns false. Unknown codes are logged as exceptions.
        /// </summary>
        public bool TryStartQuestFestival(string fest)
        {
            QuestFestival f;
            if (_questFestivals.TryGetValue(fest, out f)) {
                if (f.QuestFestivalOn) {
                    Logger.WriteLine("Could not start quest festival. Already on.");
                    return false;
                }
                f.StartQuestFestival = true;
                ImmediateQuestRequired = true;
                return true;
            }
            else {
                Logger.LogException(new Exception("Quest festival does not exist: " + fest));
                return false;
            }
        }

        public bool IsQuestFestivalActive(string code)
        {
            QuestFestival f;
            if (_questFestivals.TryGetValue(code, out f)) {
                return f.IsActive();
            }

            return false;
        }

        public bool HasQuestFestivalStarted(string code) {
            QuestFestival f;
            if (_questFestivals.TryGetValue(code, out f)) {
                return f.QuestFestivalOn;
            }

            return false;
        }

        /// <summary>
        /// Unknown codes are ignored. The end is applied on the next UpdateFestival, and only once
        /// the festival is on.
        /// </summary>
        public void EndQuestFestival(string code)
        {
            QuestFestival f;
            if (_questFestivals.TryGetValue(code, out f)) {
                f.EndQuestFestival = true;
                ImmediateQuestRequired = true;
            }
        }
    }
}
