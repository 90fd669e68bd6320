/*
 * Parses frame-animation settings for a tile: either a list of per-frame durations or one uniform
 * frame time, plus optional particle and sound names and a locked-frame flag. Validate looks the
 * particle and sound names up in their databases.
 */
using Plukit.Base;
using System;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    public class FrameAnimatedTileComponent : ITileComponent
    {
        public double FrameTime;
        public string Particles;
        public string Sounds;
        public Lyst<long> FrameTimes;
        public bool LockedFrame;

        public FrameAnimatedTileComponent(Blob config)
        {
            // Exactly one timing form is filled: with "frameTimes", FrameTimes is set and
            // FrameTime stays 0; without it, FrameTimes stays null and FrameTime is read, so
            // consumers must check which one is present.
            if (config.Contains("frameTimes"))
            {
                FrameTimes = new Lyst<long>();

                foreach (var frameTime in config.GetList("frameTimes"))
                {
                    // Each duration is read in seconds and converted to whole timesteps by
                    // multiplying by TimestepsPerSecond; the cast truncates toward zero, so a very
                    // short duration can become 0 steps.
                    FrameTimes.Add((long)(frameTime.GetDouble() * Constants.TimestepsPerSecond));
                }
            }
            else
            {
                FrameTime = config.GetDouble("frameTime");
                // The positivity check covers only the single frameTime form.
                if (FrameTime <= 0)
                {
                    throw new Exception("frameTime must be greater than zero.");
                }
            }
            // Empty-string defaults mean "none", and Validate skips the lookup for an empty name.
            Particles = config.GetString("particles", "");
            Sounds = config.GetString("sounds", "");
            LockedFrame = config.GetBool("lockedFrame", false);
        }

        public void Validate()
        {
            if (!Particles.IsNullOrEmpty())
            {
                GameContext.ParticleDatabase.GetParticle(Particles);
            }
            if (!Sounds.IsNullOrEmpty())
            {
                GameContext.SoundDatabase.GetSoundDefinition(Sounds);
            }
        }
    }
}
