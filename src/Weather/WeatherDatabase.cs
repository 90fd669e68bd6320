/*
 * Loads every .weather asset into a WeatherSpecification, indexes the results by code and by
 * season, and picks weathers for the current season by weighted chance. Initialize parses the
 * files on worker tasks, then collects the results in file order on the calling thread and rejects
 * duplicate codes. Validate checks the references of each loaded specification, and Dispose
 * releases all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Weather;

public class WeatherDatabase : IDisposable
{
    private readonly Dictionary<string, WeatherSpecification> _weathers = new();
    /// <summary>
    /// Each season maps to the weathers whose season flags include it, so one weather can appear in
    /// several lists.
    /// </summary>
    private readonly Dictionary<Season, List<WeatherSpecification>> _weathersBySeason = new();

    /// <summary>
    /// Array returned by GetAllWeathers; it is rebuilt at the end of Initialize.
    /// </summary>
    private WeatherSpecification[] _weatherList = new WeatherSpecification[0];

    public void Initialize()
    {
        // Disposes the specifications from an earlier load, so Initialize can be called again.
        ClearWeathers();

        foreach (Season season in Enum.GetValues(typeof (Season)))
        {
            _weathersBySeason.Add(season, new List<WeatherSpecification>());
        }

        var files = GameContext.AssetBundleManager.FindByExtension(".weather");
        var futures = new List<Future<WeatherSpecification>>();

        foreach (var file in files)
        {
            var fileCapture = file;
            futures.Add(GameContext.Worker.Execute(() =>
            {
                try
                {
                    // The blob is released once the specification has been built from it; any
                    // failure is rethrown with the file name attached.
                    var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                    var specification = new WeatherSpecification(blob, fileCapture);
                    Blob.Deallocate(ref blob);
                    return specification;
                }
                catch (Exception e)
                {
                    throw new ContentBuildException("Exception while processing weather file: ", fileCapture, e);
                }
            }));
        }

        // Results are taken in file order, so a duplicate error names the later file first.
        foreach (var future in futures)
        {
            GameContext.Worker.PumpWhileWaiting(future);
            var weather = future.Result();

            if (_weathers.TryGetValue(weather.Code, out var weatherOther))
            {
                throw new Exception("Duplicate weather code between: " + weather.Resource + " and " + weatherOther.Resource);
            }

            _weathers.Add(weather.Code, weather);

            foreach (Season season in Enum.GetValues(typeof (Season)))
            {
                if(weather.OccursInSeason(season)) _weathersBySeason[season].Add(weather);
            }
        }

        _weatherList = _weathers.Values.ToArray();
    }

    public void Validate()
    {
        foreach (var kvp in _weathers) kvp.Value.Validate();
    }

    public WeatherSpecification Get(string code)
    {
        if (_weathers.TryGetValue(code, out var spec))
        {
            return spec;
        }

        throw new Exception("Unknown weather specification: " + code);
    }

    /// <summary>
    /// Weighted pick: a random value between 0 and the total is walked down the list. E.g. with
    /// chances 1 and 3 and a choice of 2.5: 2.5 &gt; 1, so subtract to get 1.5, which is &lt;= 3,
    /// so the second weather is chosen.
    /// </summary>
    public WeatherSpecification PickRandomWeather(EntityUniverseFacade facade)
    {
        var season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());
        float totalChance = 0;
        var seasonWeathers = _weathersBySeason[season];
        foreach (var weather in seasonWeathers) totalChance += weather.Chance;
        var choice = GameContext.RandomSource.NextFloat(0f, totalChance);
        foreach (var weather in seasonWeathers) {
            if (choice <= weather.Chance) return weather;
            choice -= weather.Chance;
        }
        // Fallback for when rounding leaves the choice above every remaining chance; a season with
        // no weathers throws here.
        return seasonWeathers[0];
    }

    /// <summary>
    /// An unknown code throws when failLoudly is set; otherwise a random weather for the current
    /// season is returned.
    /// </summary>
    public WeatherSpecification PickFromCode(string weatherCode, EntityUniverseFacade facade, bool failLoudly)
    {
        WeatherSpecification specification = null;
        if (!_weathers.TryGetValue(weatherCode, out var weather))
        {
            if (failLoudly)
            {
                throw new Exception("No such weather: " + weatherCode);
            }

            specification = PickRandomWeather(facade);
        }
        else
        {
            specification = weather;
        }
        return specification;
    }

        public WeatherSpecification PickRandomSeasonalSunnyWeather(EntityUniverseFacade facade)
    {
        var season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());
        float totalChance = 0;
        // Same weighted pick as PickRandomWeather, limited to the season's sunny weathers; an
        // empty set throws before any pick is made.
        var seasonWeathers = _weathersBySeason[season].FindAll(w => w.IsSunnyWeather);
        if(seasonWeathers.Count == 0) throw new Exception("No seasonal sunny weather found for: " + season);
        foreach (var weather in seasonWeathers) totalChance += weather.Chance;
        var choice = GameContext.RandomSource.NextFloat(0f, totalChance);
        foreach (var weather in seasonWeathers) {
            if (choice <= weather.Chance) return weather;
            choice -= weather.Chance;
        }
        return seasonWeathers[0];
    }

    public WeatherSpecification[] GetAllWeathers()
    {
        return _weatherList;
    }

    public void Dispose()
    {
        ClearWeathers();
    }

    /// <summary>
    /// Disposes every specification before dropping it; the season lists are cleared too and are
    /// rebuilt by Initialize.
    /// </summary>
    private void ClearWeathers()
    {
        foreach(var weather in _weathers.Values)
        {
            weather.Dispose();
        }
        _weathers.Clear();
        _weathersBySeason.Clear();
    }
}
