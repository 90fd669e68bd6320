/*
 * Holds one effect's settings read from a config blob: its code, builder kind, the lists of
 * particle and sound codes, an emote code, and flags that Effect reads to adjust particles using
 * tile state. All values are set in the constructor and cannot be changed afterwards through the
 * private setters. Validate checks every referenced particle, sound and emote against the game
 * databases and throws on the first one missing, naming the effect code and the missing entry.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Sound;

namespace Dornenor.Effects
{
    public class EffectDefinition
    {
        public EffectDefinition(Blob config)
        {
            Code = config.GetString("code");
            Builder = config.GetString("builder");
            Particles = config.GetStringList("particles");
            Sounds = config.GetStringList("sounds");
            Emote = config.GetString("emote");
            DirtTileOffset = config.GetBool("dirtTileOffset");
            ObjectTileStateOffset = config.GetBool("objectTileStateOffset");
            DirtTileColor = config.GetBool("dirtTileColor");
            DirtTilePlantInteractParticleColor = config.GetBool("dirtTilePlantInteractParticleColor");
            ObjectTileStateColor = config.GetBool("objectTileStateColor");
            DockTileRotation = config.GetBool("dockTileRotation");
        }

        public string Code { get; private set; }
        public string Builder { get; private set; }
        /// <summary>
        /// Effect builds its particle sources and sound emitters in the same order as these arrays
        /// and indexes them in parallel.
        /// </summary>
        public string[] Particles { get; private set; }
        public string[] Sounds { get; private set; }
        public string Emote { get; private set; }
        /// <summary>
        /// The tile-state flags tell Effect to cast the entity's logic to a specific type, so each
        /// one must match the kind of entity that plays the effect.
        /// </summary>
        public bool DirtTileOffset { get; private set; }
        public bool ObjectTileStateOffset { get; private set; }
        public bool DirtTileColor { get; private set; }
        public bool DirtTilePlantInteractParticleColor { get; private set; }
        public bool ObjectTileStateColor { get; private set; }
        public bool DockTileRotation { get; private set; }

        /// <summary>
        /// The particle, sound and emote databases in GameContext must be loaded before this is
        /// called.
        /// </summary>
        public void Validate()
        {
            foreach (string particle in Particles)
            {
                ParticleDefinition particleDefinition;
                if (!GameContext.ParticleDatabase.TryGetParticle(particle, out particleDefinition))
                    throw new Exception("Effect " + Code + " contains a non-existent particle effect: " + particle);
            }

            foreach (string sound in Sounds)
            {
                System.Collections.Generic.IEnumerable<SoundDefinition> soundEffect;
                if (!GameContext.SoundDatabase.TryGetSoundDefinitions(sound, out soundEffect))
                    throw new Exception("Effect " + Code + " contains a non-existent sound: " + sound);
            }

            // The emote is optional: a null or empty Emote passes without a lookup.
            if (!string.IsNullOrEmpty(Emote))
            {
                EmoteConfiguration emoteConfiguration;
                if (!GameContext.EmoteDatabase.TryGet(Emote, out emoteConfiguration))
                    throw new Exception("Effect " + Code + " contains a non-existent emote: " + Emote);
            }
        }
    }
}
