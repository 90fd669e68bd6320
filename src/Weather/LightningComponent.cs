/*
 * Simulates lightning for a weather. It schedules random strikes, turns each one into a brightness
 * pulse exposed as FlashFactor, and plays a thunder clip delayed by the strike's distance over the
 * speed of sound. The constructor reads the ranges and the thunder clip lists from the component
 * config. CalculateAndSetNextStrike rolls the timing, brightness, distance and an optional
 * secondary strike. Update is called every render step; it works through that schedule and rolls
 * the next strike once the flashes and sounds of the current one are finished. PlaySound picks
 * near or distant thunder and keeps one clip playing at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Weather;

public sealed class LightningComponent : IWeatherComponent, IDisposable
{
    /// <summary>
    /// Strike distance divided by this gives the thunder delay in seconds, so a strike 340.29 units
    /// away is heard one second after it starts.
    /// </summary>
    private const float SpeedOfSound = 340.29f;
    /// <summary>
    /// These two set the emitter offset: 2 for the nearest strike in the range, up to 2 + 25 = 27
    /// for the farthest.
    /// </summary>
    private const float FarDistanceSounds = 25f;
    private const float MinDistanceSounds = 2f;
    /// <summary>
    /// Peak flash brightness is a random 0.5 to 1.0 times these, so 0.15 to 0.3 for a primary
    /// strike and 0.05 to 0.1 for a secondary one.
    /// </summary>
    private const float LightningIntensity = 0.3f;
    private const float SecondLightningStrikeIntesity = 0.1f;

    /// <summary>
    /// Each range is a minimum plus a spread, and each roll adds a uniform value between 0 and the
    /// spread to the minimum; intervals are in seconds.
    /// </summary>
    private readonly float _minStrikeInterval;
    private readonly float _strikeIntervalSpread;
    private readonly float _minStrikeDistance;
    private readonly float _strikeDistanceSpread;
    /// <summary>
    /// Strikes closer than this play near thunder, farther ones play distant thunder.
    /// </summary>
    private readonly float _nearSoundCutoff;
    private readonly float _minSecondaryStrikeInterval;
    private readonly float _secondaryStrikeIntervalSpread;
    private readonly float _secondaryStrikeChance;

    /// <summary>
    /// Schedule of the primary strike; Timestep.Null means nothing is scheduled and the next Update
    /// rolls a strike.
    /// </summary>
    private Timestep _nextLightningStrike;
    private float _nextBrightnessValue;
    private float _nextStrikeLength;
    private float _strikeDistance;
    private Timestep _nextStrikeSoundTime;
    /// <summary>
    /// Set once this strike's thunder has played, so the sound fires only once per strike; cleared
    /// whenever a new strike is rolled.
    /// </summary>
    private bool _firstSoundFired;
    /// <summary>
    /// Emitter offset for the thunder, shared by the primary and the secondary strike.
    /// </summary>
    private Vector3D _strikeDirection;

    /// <summary>
    /// Null when the roll for the current strike produced no secondary strike.
    /// </summary>
    private Timestep _nextSecondaryLightningStrike;
    private float _nextSecondaryBrightnessValue;
    private float _nextSecondaryStrikeLength;
    private Timestep _nextSecondaryStrikeSoundTime;
    private bool _secondSoundFired;
    
    /// <summary>
    /// Combined brightness of both flashes at the latest step; zero outside any flash.
    /// </summary>
    public float FlashFactor { get; private set; }

    private readonly List<SoundDefinition> _distantThunder = new();
    private readonly List<SoundDefinition> _nearThunder = new();

    private readonly SoundEmitter _lightningEmitter = new(SoundEmitterVolumeGroup.Ambience);

    public LightningComponent(WeatherSpecification weather, Blob config)
    {
        _minStrikeDistance = (float)config.GetDouble("baseDistance");
        _strikeDistanceSpread = (float)config.GetDouble("baseDistanceSpread");
        // Read after the distance range because its default is the middle of that range, e.g. base
        // 100 with spread 200 gives a cutoff of 200.
        _nearSoundCutoff = (float)config.GetDouble("nearCutoff", _minStrikeDistance + (_strikeDistanceSpread / 2f));
        _minStrikeInterval = (float)config.GetDouble("strikeInterval");
        _strikeIntervalSpread = (float)config.GetDouble("strikeIntervalSpread");
        _secondaryStrikeChance = (float)config.GetDouble("secondaryStrikeChance", 0.25f);
        _minSecondaryStrikeInterval = (float)config.GetDouble("secondaryStrikeInterval", 0.2f);
        _secondaryStrikeIntervalSpread = (float)config.GetDouble("secondaryStrikeIntervalSpread", 0.1f);
        // One listed name can expand into several sound definitions; all of them are pooled into a
        // single list to pick from.
        foreach (var sound in config.FetchList("distantThunderSounds"))
        {
            var definitions = GameContext.SoundDatabase.GetSoundDefinitions(sound.GetString());
            _distantThunder.AddAll(definitions);
        }
        foreach (var sound in config.FetchList("nearThunderSounds"))
        {
            var definitions = GameContext.SoundDatabase.GetSoundDefinitions(sound.GetString());
            _nearThunder.AddAll(definitions);
        }
    }

    /// <summary>
    /// Clearing both schedules makes the next Update roll a fresh strike relative to its own step
    /// instead of resuming an old one.
    /// </summary>
    public void Reset()
    {
        _nextLightningStrike = Timestep.Null;
        _nextSecondaryLightningStrike = Timestep.Null;
        FlashFactor = 0.0f;
    }

    public void Update(Timestep step, AvatarController avatarController)
    {
        // Keeps the thunder that is playing positioned at the stored strike direction on every
        // step.
        if(_lightningEmitter.IsEmitting)
        {
            _lightningEmitter.Render(Vector3D.Zero, _strikeDirection, RenderMode.Normal);
        }

        // The first Update after construction or Reset only schedules a strike, which lies at
        // least the minimum interval ahead, so there is no flash yet.
        if (_nextLightningStrike == Timestep.Null)
        {
            CalculateAndSetNextStrike(step, GameContext.RandomSource);
            FlashFactor = 0.0f;
            return;
        }

        // Sound is delayed based on distance from strike (speed of sound).
        if (!_firstSoundFired && step >= _nextStrikeSoundTime)
        {
            PlaySound(_strikeDistance, GameContext.RandomSource, false);
            _firstSoundFired = true;
        }

        // ClampedInverseLerp gives 0 before the strike, 1 after it and the fraction in between;
        // folding around 0.5 makes this 1 at both ends and 0 at the midpoint. E.g. a quarter of
        // the way through: abs(0.25 - 0.5) * 2 = 0.5, which is half the peak brightness.
        var first_flash = Math.Abs(step.Step.ClampedInverseLerp(_nextLightningStrike.Step, _nextLightningStrike.Step + _nextStrikeLength)-0.5f) * 2.0f;
        // A value of 1 means the secondary flash contributes nothing.
        var second_flash = 1.0f;

        // The secondary pulse and its sound are only evaluated once its start time has passed.
        if (!_nextSecondaryLightningStrike.IsNull() && _nextSecondaryLightningStrike <= step)
        {
            second_flash = Math.Abs(step.Step.ClampedInverseLerp(_nextSecondaryLightningStrike.Step, _nextSecondaryLightningStrike.Step + _nextSecondaryStrikeLength)-0.5f) * 2.0f;
            
            if (!_secondSoundFired && step >= _nextSecondaryStrikeSoundTime)
            {
                // Uses the primary distance, so the secondary thunder comes from the same
                // direction.
                PlaySound(_strikeDistance, GameContext.RandomSource, true);
                _secondSoundFired = true;
            }
        }

        // The next strike is rolled only when the primary flash is over and its thunder has
        // played, and the secondary strike, if any, is done too. first_flash is also 1 before the
        // strike starts, which is why the sound flag is part of the test.
        if (first_flash >= 1.0f && _firstSoundFired && (_nextSecondaryLightningStrike.IsNull() || (second_flash >= 1.0f && _secondSoundFired)))
        {
            CalculateAndSetNextStrike(step, GameContext.RandomSource);
        }
        // Each term is a peak brightness scaled by how far its pulse is from either end; a
        // finished or absent pulse adds zero.
        FlashFactor = _nextBrightnessValue * (1.0f - first_flash) + _nextSecondaryBrightnessValue * (1.0f - second_flash);
    }

    /// <summary>
    /// Chooses thunder by distance, places the emitter only for a primary strike, then restarts the
    /// emitter with a random clip from the chosen list.
    /// </summary>
    private void PlaySound(float distance, DeterministicRandom random, bool secondaryStrike)
    {
        // Closer strikes play a near sound, further away play a distant sound.
        List<SoundDefinition> clips;
        if (distance < _nearSoundCutoff)
        {
            clips = _nearThunder;
        }
        else
        {
            clips = _distantThunder;
        }

        if(!secondaryStrike)
        {
            // The offset grows with distance inside the range: a strike in the middle gives 2 +
            // 0.5 * 25 = 14.5 along a random horizontal direction; with zero spread it stays at 2.
            var normalized = NextDirection(random);
            // Place it slightly in the distance.
            _strikeDirection = new Vector3D(normalized.X, 0, normalized.Y) * (MinDistanceSounds + (_strikeDistanceSpread > 0f ? (distance - _minStrikeDistance) / _strikeDistanceSpread : 0f) * FarDistanceSounds);
        }
        var clip = GameContext.RandomSource.Pick(clips);
        // Stops the previous thunder first, so only one clip plays at a time.
        if (_lightningEmitter.IsEmitting)
        {
            _lightningEmitter.StopAll();
        }
        _lightningEmitter.Volume = 1.0f;
        _lightningEmitter.Pitch = 0.0f;
        _lightningEmitter.Emit(clip);
    }

    /// <summary>
    /// A uniform random angle in radians, turned into a unit-length 2D direction.
    /// </summary>
    private Vector2F NextDirection(DeterministicRandom random)
    {
        var direction = random.NextDouble() * Math.PI * 2;

        Vector2F result;
        result.X = (float)Math.Cos(direction);
        result.Y = (float)Math.Sin(direction);
        return result;
    }

    /// <summary>
    /// Schedules everything for the next strike starting from the current step; all later timings
    /// derive from _nextLightningStrike.
    /// </summary>
    private void CalculateAndSetNextStrike(Timestep step, DeterministicRandom random)
    {
        var baseInterval = _minStrikeInterval + random.NextFloat(0f, _strikeIntervalSpread);
        // Seconds are converted to timesteps; e.g. a minimum of 10 with a spread of 20 puts the
        // strike 10 to 30 seconds ahead.
        _nextLightningStrike = step + (long)(baseInterval * Constants.TimestepsPerSecond);
        // Sets the brightness of the flash.
        _nextBrightnessValue = (float)(random.NextFloat(0.5f, 1.0f) * LightningIntensity);
        // Distance determines which sound plays and time before sound.
        _strikeDistance = _minStrikeDistance + random.NextFloat(0f, _strikeDistanceSpread);
        // Thunder delay in timesteps, from distance divided by the speed of sound in seconds.
        var delta = (long)((_strikeDistance / SpeedOfSound) * Constants.TimestepsPerSecond);
        _nextStrikeSoundTime = _nextLightningStrike + delta;
        // Length of strike
        _nextStrikeLength = (long)(200000 * random.NextFloat(0.5f, 1.2f));

        // With the default chance of 0.25, about one strike in four gets a secondary flash 0.2 to
        // 0.3 seconds after the first one starts.
        if (random.NextFloat(0f,1f) < _secondaryStrikeChance)
        {
            var interval = _minSecondaryStrikeInterval + random.NextFloat(0f, _secondaryStrikeIntervalSpread);
            _nextSecondaryLightningStrike = _nextLightningStrike + (long)(interval * Constants.TimestepsPerSecond);
            // Reuses the primary delay because both strikes share one distance.
            _nextSecondaryStrikeSoundTime = _nextSecondaryLightningStrike + delta;
            _nextSecondaryStrikeLength = (long)(200000 * random.NextFloat(0.5f, 1.2f));
            _nextSecondaryBrightnessValue = (float)(random.NextFloat(0.5f, 1.0f) * SecondLightningStrikeIntesity);
        }
        else
        {
            _nextSecondaryLightningStrike = Timestep.Null;
        }

        // Clearing the flags arms both sounds for the new strike.
        _firstSoundFired = false;
        _secondSoundFired = false;
    }

    public void Dispose()
    {
        _lightningEmitter.Dispose();
    }
}

/// <summary>
/// Factory that builds a LightningComponent from a weather and its component config; Kind reports
/// the code lightning.
/// </summary>
[Obfuscation(Exclude = true)]
public sealed class LightningComponentBuilder : IWeatherComponentBuilder
{
    public string Kind() => KindCode();
    public static string KindCode() => "lightning";
    public object Instance(WeatherSpecification weather, Blob config) => new LightningComponent(weather, config);
}
