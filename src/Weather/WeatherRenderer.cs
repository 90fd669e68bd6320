/*
 * Holds the client's current weather and draws it: sky textures, sky color sampling, air and
 * ground particles, and per-step updates of the weather's components. Initialize loads a fixed
 * default weather, SetWeather swaps it, and each render call reads from whichever weather is
 * current. Particle sources are recreated only when the weather's particle codes change.
 */
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.ValueImage;
using Dornenor.ValueSource;

namespace Dornenor.Weather;

public class WeatherRenderer
{
    private readonly ValueImageSampler _valueImageSampler = new();
    private WeatherSpecification _weather;
    private string _airParticleCode;
    private ParticleSource _airParticles;
    private string _groundParticleCode;
    private ParticleSource _groundParticles;

    public void Initialize()
    {
        // Get throws if this code was not loaded, so the weather database must be initialized
        // first.
        _weather = GameContext.WeatherDatabase.Get("dornenor.weather.Rainy");
    }

    public void Dispose() {}

    public ValueImageSampler GetSkyColorValues()
    {
        return _valueImageSampler;
    }
    
    public LightningComponent GetLightningComponent()
    {
        // Gives the default when the current weather has no lightning component.
        return _weather.Components.GetOrDefault<LightningComponent>();
    }

    public Texture2D GetSkyTexture(DeviceContext graphics)
    {
        return graphics.GetTexture(_weather.SkyTexture);
    }

    public TextureCube GetSkyBoxTexture(DeviceContext graphics)
    {
        return graphics.GetTextureCube(_weather.SkyBoxTexture);
    }

    public bool SunVisible()
    {
        return _weather.SunVisible;
    }

    public void SetWeather(WeatherSpecification weather)
    {
        _weather = weather;
    }

    public void RenderParticles(Vector3D position, Heading heading, EntityUniverseFacade facade, Timestep timestep)
    {
        // Effects are centred 5 units ahead of the viewer along the heading.
        position += (heading.ToVector() * 5d);

        // string.Equals accepts a null cached code; an empty code turns the effect off but keeps
        // the old source object.
        if (!string.Equals(_airParticleCode, _weather.AirParticles))
        {
            _airParticleCode = _weather.AirParticles;
            if (_airParticleCode != "")
                _airParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_airParticleCode).ParticleData);
        }

        if (!string.Equals(_groundParticleCode, _weather.GroundParticles))
        {
            _groundParticleCode = _weather.GroundParticles;
            if (_groundParticleCode != "")
                _groundParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_groundParticleCode).ParticleData);
        }
        
        if (_airParticleCode != "")
        {
            // Air particles are emitted 15 units above that point.
            _airParticles.Offset = position + new Vector3D(0, 15, 0);
            _airParticles.Render(timestep, RenderMode.Normal);
        }

        if (_groundParticleCode != "")
        {
            var random = GameContext.RandomSource;
            // A random point within 10 units is floored to a tile, then shifted back 2 on every
            // axis so the 5x5x5 region read below is centred on it.
            var start = Vector3I.QhFloor(position + (CoreExtensions.NextVector3DInSphere(random) * 10d)) - new Vector3I(2);
            if (facade.ReadTile125Region(start, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out var grabbedTiles))
            {
                // The region is indexed as x = i % 5, z = (i / 5) % 5, y = i / 25, so i + 25 is
                // the tile directly above; stopping at 100 keeps that index inside the 125 tiles.
                // E.g. i = 37 is x 2, z 2, y 1.
                for (var i = 0; i < 100; i++)
                {
                    // A tile can emit only if it is solid and the tile above it is open.
                    if (!grabbedTiles[i].Configuration.Solid || !grabbedTiles[i + 25].Configuration.Open) continue;

                    var xOff = i % 5;
                    var zOff = (i / 5) % 5;
                    var yOff = i / 25;
                    var pos = start + new Vector3I(xOff, yOff, zOff);
                    
                    _groundParticles.Offset = grabbedTiles[i].Configuration.TileCenterTop(pos, grabbedTiles[i]) +
                                              CoreExtensions.NextVector3DInSphere(random).X0Z();
                    _groundParticles.Render(timestep, RenderMode.Normal);
                    // Only the first matching tile emits per call; a failed read or no match emits
                    // nothing this frame.
                    break;
                }
            }
        }
    }

    public void Update(Timestep step)
    {
        // Advances sky color sampling against the current weather's value image.
        _valueImageSampler.Update(_weather.SkyColorsValueImage, step);
    }

    public void RenderUpdate(Timestep step, AvatarController avatarController)
    {
        // Steps every component of the current weather, such as lightning, once per render step.
        foreach (var component in _weather.WeatherComponents)
        {
            component.Update(step, avatarController);
        }
    }
}
