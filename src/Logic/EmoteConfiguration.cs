/*
 * Builds one emote definition from a blob resource. The public constructor records the resource
 * and code, fills all settings through ReadConfig, and loads an icon drawable and collision boxes
 * when the blob names an icon. An inline "nextInSequence" blob becomes a child configuration
 * through the private constructor. A "nextInSequenceRef" code is only stored at load time and is
 * looked up later by Resolve through GameContext.EmoteDatabase, so Resolve must run after every
 * emote is loaded. Validate checks that referenced sounds and effects exist, and Dispose releases
 * the components.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Tiles;
using Dornenor.Voxel;
using Dornenor.Sound;
using Dornenor.Draw;

namespace Dornenor.Logic
{
	public sealed class EmoteConfiguration
	{
		public bool IgnoreHandedness;
		/// <summary>
		/// Stores the code read from "nextInSequenceRef" until Resolve turns it into
		/// NextInSequence.
		/// </summary>
		private string _nextInSequenceRef;


		public EmoteConfiguration(string resource, bool revalidate)
		{
			Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
			this.Source = resource;
			this.Code = blob.GetString("code");

			// Code must be set before ReadConfig, which uses it for the looped-and-sticky error
			// message and for IsIdleAnimation.
			this.ReadConfig(blob, revalidate, this);

			if (blob.Contains("icon"))
			{
				// ReadConfig sets IconScale to 0.5 first, so the icon is scaled by that amount;
				// the collision boxes are then halved in place.
				this.Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("icon")).Scale(this.IconScale).CompressMatrix();
				this.CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, blob.GetString("icon"));
				CollisionBoxF.Scale(this.CollisionBoxes, 0.5f);
			}

			Blob.Deallocate(ref blob);
		}

		private EmoteConfiguration(Blob config, bool revalidate, EmoteConfiguration reference)
		{
			// Child configurations never get Code or Source, so their IsIdleAnimation is false.
			ReadConfig(config, revalidate, reference);
		}

		public Drawable Icon { get; private set; }
		public float IconScale { get; private set; }
		public CollisionBoxF[] CollisionBoxes { get; private set; }
		public string Code { get; private set; }
		public string Source { get; private set; }
		public string Animation { get; private set; }
		public string Sound { get; private set; }
		public bool KillSound { get; private set; }
		public string Effect { get; private set; }
		public bool Looped { get; private set; }
		public bool Sticky { get; private set; }
		public EmoteConfiguration NextInSequence { get; private set; }
		public EmoteConfiguration Reference { get; private set; }
		public bool OutOfBodyExperience { get; private set; }
		public bool Searchable { get; private set; }
		public HashSet<string> Categories { get; private set; }
		public bool SuppressMovementEmotes { get; private set; }
		public bool SuppressIdleEmotes { get; private set; }
		public Components Components { get; private set; }
		public bool IsIdleAnimation { get; private set; }
		public string DescriptionImage { get; private set; }
		public string ShortCode { get; private set; }
		public bool Blended { get; private set; }

		private void ReadConfig(Blob config, bool revalidate, EmoteConfiguration reference)
		{
			this.Components = new Components();
			// The top-level emote passes itself, and children pass that same value on; in a chain
			// A to B to C, both B and C have Reference A.
			this.Reference = reference;
			this.Animation = config.GetString("animation");
			this.Looped = config.GetBool("looped", false);
			this.IgnoreHandedness = config.GetBool("ignoreHandedness", false);
			this.Sticky = config.GetBool("sticky", false);
			// An emote with both flags set fails to load.
			if (this.Looped && this.Sticky)
				throw new Exception("Emote cannot be both looped and sticky: " + this.Code);

			if (config.Contains("nextInSequence"))
			{
				this.NextInSequence = new EmoteConfiguration(config.FetchBlob("nextInSequence"), revalidate, reference);
			}
			if (config.Contains("nextInSequenceRef"))
			{
				this._nextInSequenceRef = config.GetString("nextInSequenceRef");
			}

			this.Sound = config.GetString("sound", "");
			this.IconScale = 0.5f;
			this.KillSound = config.GetBool("killSound", false);
			this.Effect = config.GetString("effect", "");
			this.OutOfBodyExperience = config.GetBool("outOfBodyExperience", false);
			this.Categories = new HashSet<string>();
			// When "categories" is present, "item" is added along with the listed entries; without
			// the key the set stays empty, so a category filter never matches this emote.
			if (config.Contains("categories"))
			{
				foreach (var entry in config.GetList("categories"))
				{
					this.Categories.Add(entry.GetString());
				}
				this.Categories.Add("item");
			}

			this.Searchable = config.GetBool("searchable", false);
			this.SuppressMovementEmotes = config.GetBool("suppressMovementEmotes", false);
			this.SuppressIdleEmotes = config.GetBool("suppressIdleEmotes", false);

			// A component is built for each general component builder whose key appears as a
			// sub-blob in this config.
			foreach (var kvp in GameContext.GeneralComponentBuilders)
			{
				Blob blob;
				if (config.TryGetBlob(kvp.Key, out blob))
					this.Components.SetTypeless(kvp.Value.Instance(blob));
			}

			// Idle detection is a case-sensitive prefix test on the code, e.g. "idleStretch"
			// matches but "dornenor.emote.idle" does not.
			this.IsIdleAnimation = Code != null && Code.StartsWith("idle");
			this.DescriptionImage = config.GetString("descriptionImage", "");
			this.ShortCode = config.GetString("shortCode", "");
			this.Blended = config.GetBool("blended", false);
		}

		public void Validate()
		{
			if (!string.IsNullOrEmpty(this.Sound))
			{
				IEnumerable<SoundDefinition> definition;
				if (!GameContext.SoundDatabase.TryGetSoundDefinitions(this.Sound, out definition))
					throw new Exception("Non-existent sound " + this.Sound + " in emote " + this.Code);
			}
			if (!string.IsNullOrEmpty(this.Effect))
			{
				EffectDefinition effectDefinition;
				if (!GameContext.EffectDatabase.TryGetEffectDefinition(this.Effect, out effectDefinition))
					throw new Exception("Non-existent effect " + this.Effect + " in emote " + this.Code);
			}
		}

		public void Dispose()
		{
			if (this.Components != null)
			{
				this.Components.Dispose();
				this.Components = null;
			}
		}

		public void Resolve()
		{
			// When both forms are given, this later lookup replaces the inline NextInSequence; an
			// unknown code gets the database's fallback emote.
			if (_nextInSequenceRef != null)
				NextInSequence = GameContext.EmoteDatabase.Get(_nextInSequenceRef);
		}

		/// <summary>
		/// Translation keys are the emote code with ".name" or ".description" appended.
		/// </summary>
		public string GetTranslatedName(Translation.LanguageDatabase lang) => lang.GetTranslationString(Code + ".name");
		public string GetTranslatedDescription(Translation.LanguageDatabase lang) => lang.GetTranslationString(Code + ".description");
	}
}
