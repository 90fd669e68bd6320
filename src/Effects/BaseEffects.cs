/*
 * Turns gameplay events on an entity (failed item use, emotes, expressions, sounds, speech,
 * particles, tile placement and breaking) into effect triggers on that entity's Effects. Most
 * helpers allocate a blob, write the named keys that a matching builder reads, and fire an
 * EffectTrigger under that builder's kind code; the item pickup, drop and use-fail helpers fire a
 * fixed effect code with no data. Several helpers check their sound or particle code and, when it
 * is empty, fire nothing, throwing only when a debugger is attached. Single and multiple tile
 * breaks share one blob layout: a count plus child blobs keyed "0", "1" and so on.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Effects
{
    public sealed class BaseEffects
    {
        public static string BreakParticleCode = "dornenor.particle.placement.Break";
        public static string PlaceParticleCode = "dornenor.particle.placement.Place";

        /// <summary>
        /// Plays the use-fail emote and fires the generic use-fail effect for any entity, but
        /// builds and shows the notification only when the entity has player logic. The
        /// notification is created from its code at the entity's current step with the given
        /// arguments.
        /// </summary>
        public static void ItemUseFail(Entity instance, string notification, NotificationParams notificationArguments)
        {
            instance.Effects.Trigger(EmoteEffectBuilder.BuildTrigger("dornenor.emote.UseFail"));
            var player = instance.PlayerEntityLogic;
            if (player != null)
            {
                var actual = GameContext.NotificationDatabase.CreateNotificationFromCode(notification, instance.Step, notificationArguments, false);
                player.ShowNotification(actual);
            }
            instance.Effects.Trigger(new EffectTrigger("dornenor.effect.ItemUseFail"));
        }

        /// <summary>
        /// The emote's own trigger always fires; the emote's extra effect code fires as a second
        /// trigger only when it is set.
        /// </summary>
        public static void Emote(Entity instance, EmoteConfiguration emote)
        {
            instance.Effects.Trigger(EmoteEffectBuilder.BuildTrigger(emote));
            if (!emote.Effect.IsNullOrEmpty())
            {
                instance.Effects.Trigger(new EffectTrigger(emote.Effect));
            }
        }

        /// <summary>
        /// Cancels by triggering the "None" emote rather than stopping an earlier trigger.
        /// </summary>
        public static void CancelEmote(Entity instance)
        {
            instance.Effects.Trigger(EmoteEffectBuilder.BuildTrigger("dornenor.emote.None"));
        }

        /// <summary>
        /// The float display time is widened to a double and stored with the expression code in one
        /// blob.
        /// </summary>
        public static void Expression(Entity instance, string code, float displayTime)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("expressionCode", code);
            blob.SetDouble("displayTime", displayTime);
            instance.Effects.Trigger(new EffectTrigger(ExpressionEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// The default volume of -1.0 is written to the blob unchanged, so the builder receives it
        /// as given. A null or empty code fires nothing; outside a debugger this failure is silent.
        /// </summary>
        public static void PlaySound(Entity instance, string soundCode, double volume = -1.0)
        {
            if (soundCode.IsNullOrEmpty())
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Attempted to play empty sound.");
                }
            }
            else
            {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("playCode", soundCode);
                blob.SetDouble("volume", volume);
                instance.Effects.Trigger(new EffectTrigger(PlaySoundEffectBuilder.KindCode(), blob));
            }
        }

        /// <summary>
        /// Each code goes into the "playCodes" child under its index as a string: ["a", "b"]
        /// becomes "0" = "a", "1" = "b". Only an empty list is rejected; single entries are not
        /// checked for being empty.
        /// </summary>
        public static void PlaySounds(Entity instance, List<string> soundCodes)
        {
            if (soundCodes.Count == 0)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Attempted to play empty sound.");
                }
            }
            else
            {
                var blob = BlobAllocator.Blob(true);
                var childBlob = blob.FetchBlob("playCodes");
                for (var i = 0; i < soundCodes.Count; i++)
                {
                    childBlob.SetString(i.ToString(), soundCodes[i]);
                }
                instance.Effects.Trigger(new EffectTrigger(PlayMultiSoundEffectBuilder.KindCode(), blob));
            }
        }

        /// <summary>
        /// Voice and text are stored as given, with no check for empty values.
        /// </summary>
        public static void TextToSpeech(Entity instance, string voice, string text)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("voice", voice);
            blob.SetString("text", text);
            instance.Effects.Trigger(new EffectTrigger(TextToSpeechEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// No "position" key is written here. The colour comes from the particle's own database
        /// entry: its "color" string is parsed and only R, G and B are kept. The size multiplier is
        /// fixed at 1.0.
        /// </summary>
        public static void EmitParticles(Entity instance, string particleCode)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("particleCode", particleCode);
            // The particle code must be found in the particle database, because GetParticle's
            // result is used directly.
            var color = ColorMath.ParseString(GameContext.ParticleDatabase.GetParticle(particleCode).ParticleData.GetString("color"));
            blob.FetchBlob("color").SetVector3I(new Vector3I(color.R, color.G, color.B));
            blob.SetDouble("sizeMult", 1.0);
            instance.Effects.Trigger(new EffectTrigger(EmitParticlesEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// Same as the overload above, plus an explicit "position" child blob.
        /// </summary>
        public static void EmitParticles(Entity instance, Vector3D position, string particleCode)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("particleCode", particleCode);
            blob.FetchBlob("position").SetVector3D(position);
            var color = ColorMath.ParseString(GameContext.ParticleDatabase.GetParticle(particleCode).ParticleData.GetString("color"));
            blob.FetchBlob("color").SetVector3I(new Vector3I(color.R, color.G, color.B));
            blob.SetDouble("sizeMult", 1.0);
            instance.Effects.Trigger(new EffectTrigger(EmitParticlesEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// The caller picks the size multiplier, which is widened from float to double. The colour
        /// is still looked up from the particle database.
        /// </summary>
        public static void EmitParticles(Entity instance, Vector3D position, string particleCode, float sizeMult)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("particleCode", particleCode);
            blob.FetchBlob("position").SetVector3D(position);
            blob.SetDouble("sizeMult", sizeMult);
            var color = ColorMath.ParseString(GameContext.ParticleDatabase.GetParticle(particleCode).ParticleData.GetString("color"));
            blob.FetchBlob("color").SetVector3I(new Vector3I(color.R, color.G, color.B));
            instance.Effects.Trigger(new EffectTrigger(EmitParticlesEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// The caller's colour replaces the database lookup, so this overload never calls
        /// GetParticle. The alpha of the colour is dropped.
        /// </summary>
        public static void EmitParticles(Entity instance, Vector3D position, string particleCode, Color particleColor)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("particleCode", particleCode);
            blob.FetchBlob("color").SetVector3I(new Vector3I(particleColor.R, particleColor.G, particleColor.B));
            blob.FetchBlob("position").SetVector3D(position);
            blob.SetDouble("sizeMult", 1.0);
            instance.Effects.Trigger(new EffectTrigger(EmitParticlesEffectBuilder.KindCode(), blob));
        }

        public static void EmitParticles(Entity instance, Vector3D position, string particleCode, Color particleColor, float sizeMult)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("particleCode", particleCode);
            blob.FetchBlob("color").SetVector3I(new Vector3I(particleColor.R, particleColor.G, particleColor.B));
            blob.FetchBlob("position").SetVector3D(position);
            blob.SetDouble("sizeMult", sizeMult);
            instance.Effects.Trigger(new EffectTrigger(EmitParticlesEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// Only the sound code is checked; the particle code is passed on unchecked. A null offset
        /// leaves out the "position" key entirely, and a non-null offset is stored under
        /// "position", not "offset".
        /// </summary>
        public static void EmitParticlesAndSounds(Entity instance, Vector3D? offset, string particleCode, string soundCode)
        {
            if (soundCode.IsNullOrEmpty())
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Attempted to play empty sound.");
                }
            }
            else
            {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("particleCode", particleCode);
                blob.SetString("playCode", soundCode);
                if (offset != null)
                {
                    blob.FetchBlob("position").SetVector3D(offset.Value);
                }
                instance.Effects.Trigger(new EffectTrigger(ParticleSoundEffectBuilder.KindCode(), blob));
            }
        }

        /// <summary>
        /// These three helpers each fire a fixed effect code with no data blob.
        /// </summary>
        public static void PickupItemEffect(Entity instance)
        {
            instance.Effects.Trigger(new EffectTrigger("dornenor.effect.PickupItem"));
        }

        public static void PickupItemFailEffect(Entity instance)
        {
            instance.Effects.Trigger(new EffectTrigger("dornenor.effect.PickupItemFail"));
        }

        public static void DropItemEffect(Entity instance)
        {
            instance.Effects.Trigger(new EffectTrigger("dornenor.effect.DropItem"));
        }

        /// <summary>
        /// Needs both a sound group and a particle code; if either is empty, nothing fires. The
        /// offset goes under "offset", unlike the particle helpers that use "position".
        /// </summary>
        public static void PlaceTileEffect(Entity entity, string placeSoundGroup, string particleCode, Vector3D particleOffset, Color particleColor)
        {
            if (placeSoundGroup.IsNullOrEmpty() || particleCode.IsNullOrEmpty())
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Attempted to play empty sound or empty particle.");
                }
            }
            else
            {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("placeSoundGroup", placeSoundGroup);
                blob.SetString("particleCode", particleCode);
                blob.FetchBlob("offset").SetVector3D(particleOffset);
                blob.FetchBlob("color").SetVector3I(new Vector3I(particleColor.R, particleColor.G, particleColor.B));
                entity.Effects.Trigger(new EffectTrigger(PlaceEffectBuilder.KindCode(), blob));
            }
        }

        /// <summary>
        /// Writes a single break in the multi-break layout: "count" is 1 and the tile's data sits
        /// in child "0". BreakTilesEffect uses the same layout, so one builder serves both. Only
        /// the particle code is checked; the damage sound group may be empty.
        /// </summary>
        public static void BreakTileEffect(Entity entity, string damageSoundGroup, string particleCode, Vector3D particleOffset, Color particleColor)
        {
            if (particleCode.IsNullOrEmpty())
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Attempted to play empty particle.");
                }
            }
            else
            {
                var blob = BlobAllocator.Blob(true);
                blob.SetLong("count", 1);

                var tileBlob = blob.FetchBlob("0");
                tileBlob.SetString("damageSoundGroup", damageSoundGroup);
                tileBlob.SetString("particleCode", particleCode);
                tileBlob.FetchBlob("offset").SetVector3D(particleOffset);
                tileBlob.FetchBlob("color").SetVector3I(new Vector3I(particleColor.R, particleColor.G, particleColor.B));
                entity.Effects.Trigger(new EffectTrigger(BreakMultiEffectBuilder.KindCode(), blob));
            }
        }

        /// <summary>
        /// One tile's entry for BreakTilesEffect. Each field maps to one key of that tile's child
        /// blob.
        /// </summary>
        public class BreakTilesData
        {
            public string DamageSoundGroup;
            public string ParticleCode;
            public Vector3D Offset;
            public Color Color;
        }

        /// <summary>
        /// An empty list returns silently: no trigger fires and, unlike the single-tile helper,
        /// nothing throws under a debugger. Entries are not checked for empty codes.
        /// </summary>
        public static void BreakTilesEffect(Entity entity, List<BreakTilesData> dataList)
        {
            if (dataList.Count == 0)
            {
                return;
            }

            var blob = BlobAllocator.Blob(true);
            // The count tells the reader how many indexed children follow. For example, two
            // entries give count 2 and children "0" and "1".
            blob.SetLong("count", dataList.Count);

            for (var i = 0; i < dataList.Count; i++)
            {
                var tileBlob = blob.FetchBlob(i.ToString());
                tileBlob.SetString("damageSoundGroup", dataList[i].DamageSoundGroup);
                tileBlob.SetString("particleCode", dataList[i].ParticleCode);
                tileBlob.FetchBlob("offset").SetVector3D(dataList[i].Offset);
                tileBlob.FetchBlob("color").SetVector3I(new Vector3I(dataList[i].Color.R, dataList[i].Color.G, dataList[i].Color.B));
            }

            entity.Effects.Trigger(new EffectTrigger(BreakMultiEffectBuilder.KindCode(), blob));
        }

        /// <summary>
        /// For a player entity that is looking at a tile, the particles go to the centre of the
        /// tile it looks at rather than to the given location. In every other case they go to the
        /// centre of the given location.
        /// </summary>
        public static void CantBreakTileEffect(Entity entity, Vector3I location, float sizeMult)
        {
            if (entity.PlayerEntityLogic != null)
            {
                Vector3I lookingAtLocation;
                Vector3I normal;

                if (entity.PlayerEntityLogic.LookingAtTile(out lookingAtLocation, out normal))
                {
                    EmitParticles(entity, lookingAtLocation.ToTileCenterVector3D(), "dornenor.particle.placement.CantBreak", sizeMult);
                }
                else
                {
                    EmitParticles(entity, location.ToTileCenterVector3D(), "dornenor.particle.placement.CantBreak", sizeMult);
                }
            }
            else
            {
                EmitParticles(entity, location.ToTileCenterVector3D(), "dornenor.particle.placement.CantBreak", sizeMult);
            }
        }

        /// <summary>
        /// Asks the tile's configuration for its centre at this location, taking the tile's variant
        /// into account.
        /// </summary>
        public static Vector3D FetchTileObjectParticleOffset(Tile tile, Vector3I location)
        {
            return tile.Configuration.TileCenter(location, tile.Variant());
        }
    }
}
