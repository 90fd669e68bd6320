/*
 * Holds a player character's appearance choices (species, gender, personality, handedness, and
 * model/palette pairs for body, hair and eyes) and moves them to and from blobs. Store always
 * writes the newest layout, tagged with "_version". Restore reads any of three layouts and, if
 * reading fails, replaces the whole design with a random one from the design database. Validate
 * checks every code against the character design database, the asset bundles and the palette
 * database, and throws on the first unknown one. Revision goes through storage and copies, but
 * equality ignores it.
 */
using System;
using Plukit.Base;
using Dornenor.Characters;

namespace Dornenor.Player {
	public class CharacterDesign {
		/// <summary>
		/// Store writes this as "_version", and Restore treats 3 as the current layout.
		/// </summary>
		public const int LatestVersion = 3;

		/// <summary>
		/// An empty Species marks the design as uninitialized, and Store refuses to write such a
		/// design.
		/// </summary>
		public string Species = "";
		public string Gender = "";
		public string Personality = "";

		public bool LeftHanded;

		public DesignEntry Model = new DesignEntry();
		public DesignEntry Hair = new DesignEntry();
		public DesignEntry Eyes = new DesignEntry();

		/// <summary>
		/// ChangeRevision sets this to the current UTC tick count. It is stored as "revision" and
		/// copied by AssignFrom, but Equals does not compare it.
		/// </summary>
		public long Revision;

		public void StorePersistenceData(Blob blob) {
			Store(blob);
		}

		public void Store(Blob blob) {
			if (IsUninitialized()) {
				throw new Exception("IsUninitialized");
			}

			blob.SetLong("_version", LatestVersion);

			blob.SetString("Species", Species);
			blob.SetString("Gender", Gender);
			blob.SetString("Personality", Personality);

			blob.SetBool("LeftHanded", LeftHanded);

			// Each sub-blob holds its entry as "model" and "palette" strings, which Restore2 and
			// Restore3 read back.
			Model.Store(blob.FetchBlob("Model"));
			Hair.Store(blob.FetchBlob("Hair"));
			Eyes.Store(blob.FetchBlob("Eyes"));

			blob.SetLong("revision", Revision);
		}

		public void Restore(Blob blob) {
			// A blob without "_version" is read as layout 1. Any version other than 2 or 3 also
			// falls through to Restore1.
			var version = blob.GetLong("_version", 1);
			try {
				if (version == 3) {
					Restore3(blob);
				} else if (version == 2) {
					Restore2(blob);
				} else {
					Restore1(blob);
				}
			} catch (Exception e) {
				AssignFrom(GameContext.CharacterDesignDatabase.RandomDesign(true));
				Logger.LogException(e);
			}
		}

		public void RestorePersistenceData(Blob blob) {
			Restore(blob);
		}

		/// <summary>
		/// Layout 1 keeps hair and eyes as bare model strings and has no body model. The body model
		/// is therefore looked up from the species and gender, and the entries' current palettes
		/// are left in place.
		/// </summary>
		private void Restore1(Blob blob) {
			Species = blob.GetString("Species");
			Gender = blob.GetString("Gender");
			Personality = blob.GetString("Personality", "");

			LeftHanded = blob.GetBool("LeftHanded", false);

			Hair.Model = blob.GetString("Hair", "");
			Eyes.Model = blob.GetString("Eyes", "");
			Model.Model = GameContext.CharacterDesignDatabase.GetSpeciesByCode(Species).GetBodyByGender(Gender).Model;

			Revision = blob.GetLong("revision", 1);
		}

		/// <summary>
		/// Layout 2 stores each entry as a sub-blob and differs from layout 3 only in the order the
		/// entries are read.
		/// </summary>
		private void Restore2(Blob blob) {
			Species = blob.GetString("Species");
			Gender = blob.GetString("Gender");
			Personality = blob.GetString("Personality", "");

			LeftHanded = blob.GetBool("LeftHanded", false);

			Eyes.Restore(blob.GetBlob("Eyes"));
			Hair.Restore(blob.GetBlob("Hair"));
			Model.Restore(blob.GetBlob("Model"));

			Revision = blob.GetLong("revision", 1);
		}

		private void Restore3(Blob blob) {
			Species = blob.GetString("Species");
			Gender = blob.GetString("Gender");
			Personality = blob.GetString("Personality", "");

			LeftHanded = blob.GetBool("LeftHanded", false);

			Eyes.Restore(blob.GetBlob("Eyes"));
			Model.Restore(blob.GetBlob("Model"));
			Hair.Restore(blob.GetBlob("Hair"));

			Revision = blob.GetLong("revision", 1);
		}

		/// <summary>
		/// Copies every field and builds new DesignEntry objects, so the two designs never share
		/// entries.
		/// </summary>
		public void AssignFrom(CharacterDesign other) {
			Species = other.Species;
			Gender = other.Gender;
			Personality = other.Personality;

			LeftHanded = other.LeftHanded;

			Model = new DesignEntry(other.Model.Model, other.Model.Palette);
			Hair = new DesignEntry(other.Hair.Model, other.Hair.Palette);
			Eyes = new DesignEntry(other.Eyes.Model, other.Eyes.Palette);

			Revision = other.Revision;
		}

		public override bool Equals(object obj) {
			return Equals((CharacterDesign)obj);
		}

		public override int GetHashCode() {
			// Hashes only species, hair and eyes, which are a subset of the fields Equals
			// compares, so equal designs still hash alike.
			return Species.GetHashCode() ^ Hair.GetHashCode() ^ Eyes.GetHashCode();
		}

		public void ChangeRevision() {
			Revision = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Compares everything except Revision, so two designs that differ only in revision count
		/// as equal.
		/// </summary>
		public bool Equals(CharacterDesign other) {
			return other != null
				&& Species == other.Species
				&& Gender == other.Gender
				&& Personality == other.Personality
				&& LeftHanded == other.LeftHanded
				&& Model.Equals(other.Model)
				&& Hair.Equals(other.Hair)
				&& Eyes.Equals(other.Eyes);
		}

		public CharacterDesign Clone() {
			var clone = new CharacterDesign();
			clone.AssignFrom(this);
			return clone;
		}

		public CharacterSpeciesBody ResolveBody() {
			return GameContext.CharacterDesignDatabase.GetSpeciesByCode(Species).GetBodyByGender(Gender);
		}

		/// <summary>
		/// Goes through the species body for the gender, then looks up that body's BodyType code as
		/// a body type.
		/// </summary>
		public CharacterBodyType ResolveBodyType() {
			return GameContext.CharacterDesignDatabase.GetBodyTypeByCode(GameContext.CharacterDesignDatabase.GetSpeciesByCode(Species).GetBodyByGender(Gender).BodyType);
		}

		public bool IsUninitialized() {
			return Species == "";
		}

		/// <summary>
		/// Checks run in this order: species, a body for the gender, personality, the body model as
		/// an asset-bundle resource, then hair and eyes. An empty model skips its checks, and the
		/// body palette is checked only when a body model is set.
		/// </summary>
		public void Validate() {
			CharacterSpecies species;

			if (!GameContext.CharacterDesignDatabase.TryGetSpeciesByCode(Species, out species)) {
				throw new Exception("Unable to find species with code: " + Species);
			}

			if (!species.HasBodyForGender(Gender)) {
				throw new Exception("Unable to find body for species'" + Species + "' with the gender: " + Gender);
			}

			CharacterPersonality personality;
			if (!GameContext.CharacterDesignDatabase.TryGetPersonalityByCode(Personality, out personality)) {
				throw new Exception("Unable to find personality with code: " + Personality);
			}

			if (!Model.Model.IsNullOrEmpty()) {
				if (!GameContext.AssetBundleManager.ContainsResource(Model.Model)) {
					throw new Exception("Could not find the model: " + Model.Model);
				}

				if (!Model.Palette.IsNullOrEmpty()) {
					Dornenor.Rendering.Palettes.Palette palette;

					if (!GameContext.PaletteDatabase.TryGetPalette(Model.Palette, out palette)) {
						throw new Exception("Unable to find palette with code: " + Model.Palette);
					}
				}
			}

			ValidateAccessory(Hair);
			ValidateAccessory(Eyes);
		}

		/// <summary>
		/// Hair and eyes are looked up as accessory codes, not as resources. An empty model means
		/// no accessory and passes.
		/// </summary>
		private void ValidateAccessory(DesignEntry entry) {
			if (entry.Model.IsNullOrEmpty()) {
				return;
			}

			CharacterAccessory accessory;
			if (!GameContext.CharacterDesignDatabase.TryGetAccessoryByCode(entry.Model, out accessory)) {
				throw new Exception("Unable to find accessory with code: " + entry.Model);
			}

			if (!entry.Palette.IsNullOrEmpty()) {
				Dornenor.Rendering.Palettes.Palette palette;

				if (!GameContext.PaletteDatabase.TryGetPalette(entry.Palette, out palette)) {
					throw new Exception("Unable to find palette with code: " + entry.Palette);
				}
			}
		}

		/// <summary>
		/// A model code plus a palette code. Both default to empty strings, which Validate treats
		/// as unset.
		/// </summary>
		public class DesignEntry {
			public string Model;
			public string Palette;

			public DesignEntry(string model = "", string palette = "") {
				Model = model;
				Palette = palette;
			}

			public override bool Equals(object obj) {
				return Equals((DesignEntry)obj);
			}

			public bool Equals(DesignEntry entry) {
				if (entry == null) {
					return false;
				}

				return entry.Model.Equals(Model) && entry.Palette.Equals(Palette);
			}

			public override int GetHashCode() {
				return Model.GetHashCode() ^ Palette.GetHashCode();
			}

			public void Store(Blob blob) {
				blob.SetString("model", Model);
				blob.SetString("palette", Palette);
			}

			/// <summary>
			/// Missing keys restore as empty strings rather than null, so Equals and GetHashCode
			/// can call string methods on them.
			/// </summary>
			public void Restore(Blob blob) {
				Model = blob.GetString("model", "");
				Palette = blob.GetString("palette", "");
			}
		}
	}
}
