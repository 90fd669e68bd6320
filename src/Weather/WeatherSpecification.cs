/*
 * Parses one weather definition from config into read-only properties: sky and particle
 * references, ambience and music sounds, a spawn weight, season flags and attached weather
 * components. Components come from registered builders whose key appears in the config, and those
 * that implement IWeatherComponent are cached for per-step updates. Validate runs separately from
 * construction and checks that the referenced particles, notifications and sounds exist. Dispose
 * releases the components.
 */
using System;
using System.Linq;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Sound;
using Dornenor.ValueImage;

namespace Dornenor.Weather;

public class WeatherSpecification : IDisposable
{
    /// <summary>
    /// Bit flags for the seasons this weather can occur in.
    /// </summary>
    private readonly Season _occursInSeasons;
    public WeatherSpecification(Blob config, string resource)
    {
        Code = config.GetString("code");
        Resource = resource;
        Icon = config.GetString("icon");
        SkyColors = config.GetString("skyColors");
        SkyTexture = config.GetString("skyTexture");
        SkyBoxTexture = config.GetString("skyBoxTexture");
        SunVisible = config.GetBool("sunVisible");
        AirParticles = config.GetString("airParticles");
        GroundParticles = config.GetString("groundParticles");
        WatersCrops = config.GetBool("watersCrops");
        // Read only when watering is on, so otherwise the code stays null and Validate skips it.
        if (WatersCrops) WatersCropsNotificationCode = config.GetString("watersCropsNotificationCode");
        Chance = (float) config.GetDouble("chance");
        // A missing key gives null; listed sounds whose definition has no AmbienceComponent are
        // dropped without an error.
        DayAmbienceSounds = config.Contains("dayAmbienceSounds") ? config.FetchList("dayAmbienceSounds").Where(x =>
        {
            string sound = x.GetString();
            var definition = GameContext.SoundDatabase.GetSoundDefinition(sound);
            return definition.Components != null && definition.Components.Contains<AmbienceComponent>();
        }).Select(x => x.GetString()).ToArray() : null;
        NightAmbienceSounds = config.Contains("nightAmbienceSounds") ? config.FetchList("nightAmbienceSounds").Where(x =>
        {
            string sound = x.GetString();
            var definition = GameContext.SoundDatabase.GetSoundDefinition(sound);
            return definition.Components != null && definition.Components.Contains<AmbienceComponent>();
        }).Select(x => x.GetString()).ToArray() : null;
        // Optional strings default to empty, which Validate treats as unset.
        BackgroundAmbienceSound = config.GetString("backgroundAmbienceSound", "");
        DialoguePools = config.Contains("dialoguePools") ? config.FetchList("dialoguePools").Select(x => x.GetString()).ToArray() : null;
        IsSunnyWeather = config.GetBool("isSunnyWeather", false);
        DayMusic = config.GetString("dayMusic", "");
        NightMusic = config.GetString("nightMusic", "");

        Components = new Components();

        // A registered builder adds a component only if the config holds a sub-blob under its key;
        // the builder receives this specification and that sub-blob.
        foreach (var component in GameContext.WeatherComponentBuilders)
        {
            if (!config.TryGetBlob(component.Key, out var componentConfig)) continue;

            Components.SetTypeless(component.Value.Instance(this, componentConfig));
        }

        // Cached once, so per-step updates do not query the component set.
        WeatherComponents = Components.Select<IWeatherComponent>().ToArray();

        // With no seasons list, the weather occurs in all four seasons.
        if (!config.Contains("seasons"))
        {
            _occursInSeasons = Season.Spring | Season.Summer | Season.Autumn | Season.Winter;
        }
        else
        {
            foreach (var season in config.FetchList("seasons"))
            {
                var enumSeason = SeasonHelper.FromString(season.GetString());
                // Each listed name ORs in its flag, so repeated names change nothing.
                _occursInSeasons |= enumSeason;
            }
        }

        // Resolved at load, so the renderer can sample sky colors directly.
        SkyColorsValueImage = GameContext.ValueImageDatabase.GetValueImage(SkyColors);
    }

    /// <summary>
    /// Throws on the first missing reference and names the weather code; empty or null references
    /// are skipped.
    /// </summary>
    public void Validate()
    {
        if (!string.IsNullOrEmpty(AirParticles))
            if (!GameContext.ParticleDatabase.TryGetParticle(AirParticles, out _))
                throw new Exception("Non-existent air particles " + AirParticles + " in weather " + Code);
        if (!string.IsNullOrEmpty(GroundParticles))
            if (!GameContext.ParticleDatabase.TryGetParticle(GroundParticles, out _))
                throw new Exception("Non-existent ground particles " + GroundParticles + " in weather " + Code);
        if (WatersCropsNotificationCode != null)
            if(!GameContext.NotificationDatabase.TryGetNotificationConfig(WatersCropsNotificationCode, out _))
                throw new Exception("Non-existent watersCrops notification " + WatersCropsNotificationCode + " in weather " + Code);
        if (!string.IsNullOrEmpty(BackgroundAmbienceSound))
            if(!GameContext.SoundDatabase.TryGetSoundDefinitions(BackgroundAmbienceSound, out _))
                throw new Exception("Non-existent background ambience sound " + BackgroundAmbienceSound + " in weather " + Code);
        if (!string.IsNullOrEmpty(DayMusic))
            if(!GameContext.SoundDatabase.TryGetSoundDefinitions(DayMusic, out _))
                throw new Exception("Non-existent day music " + DayMusic + " in weather " + Code);
        if (!string.IsNullOrEmpty(NightMusic))
            if(!GameContext.SoundDatabase.TryGetSoundDefinitions(NightMusic, out _))
                throw new Exception("Non-existent night music " + NightMusic + " in weather " + Code);
    }

    /// <summary>
    /// A second call does nothing further, because Components is set to null after disposal and
    /// checked first.
    /// </summary>
    public void Dispose()
    {
        WeatherComponents = null;
        if(Components != null)
        {
            Components.Dispose();
            Components = null;
        }
    }

    public string Code { get; private set; }
    public string Resource { get; private set; }
    public string Icon { get; private set; }
    public string SkyColors { get; private set; }
    public string SkyTexture { get; private set; }
    public string SkyBoxTexture { get; private set; }
    public bool SunVisible { get; private set; }
    public string AirParticles { get; private set; }
    public string GroundParticles { get; private set; }
    public bool WatersCrops { get; private set; }
    public string WatersCropsNotificationCode { get; private set; }
    /// <summary>
    /// Relative weight for the database's weighted pick within a season, not a probability.
    /// </summary>
    public float Chance { get; private set; }
    public string[] DayAmbienceSounds { get; private set; }
    public string[] NightAmbienceSounds { get; private set; }
    public string BackgroundAmbienceSound { get; private set; }
    public string[] DialoguePools { get; private set; }
    public Components Components { get; private set; }
    public bool IsSunnyWeather { get; private set; }
    public string DayMusic { get; private set; }
    public string NightMusic { get; private set; }
    public IWeatherComponent[] WeatherComponents { get; private set; }
    public ValueImage.ValueImage SkyColorsValueImage { get; set; }

    /// <summary>
    /// True when this season's flag is set in the configured seasons.
    /// </summary>
    public bool OccursInSeason(Season season) => SeasonHelper.HasFlag(_occursInSeasons, season);
}
