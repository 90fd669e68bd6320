/*
 * Loads character definitions (species, accessories, personalities, body types, designs and
 * outfits) from asset bundles into dictionaries keyed by code, and builds the pick lists used for
 * random characters, lookups and clothing filters. Load must run first, because it clears every
 * table and fills the lists that the other methods read. Character models are built on worker
 * threads. A design and outfit become an ordered list of model bits, and each bit's voxel layers,
 * loaded or taken from a shared cache, are merged into 48-cube colour grids per layer name and
 * then turned into drawables. Clothing icons load the same way into futures, and Update applies
 * their results on the thread that calls it. Update also disposes cached layers once they go
 * stale, and each shared cache or list is touched only under a lock on itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Modding;
using Dornenor.Player;
using Dornenor.Rendering.Palettes;
using Dornenor.Tiles;
using Dornenor.Translation;
using Dornenor.Utilities;
using Dornenor.Voxel;

namespace Dornenor.Characters {
	public class CharacterDesignDatabase {

		/// <summary>
		/// Definition tables keyed by each definition's code. A second file with an already stored
		/// code makes Load fail, either through the explicit duplicate checks or through
		/// Dictionary.Add throwing.
		/// </summary>
		private readonly Dictionary<string, CharacterDesign> _characterDesigns = new Dictionary<string, CharacterDesign>();
		private readonly Dictionary<string, CharacterOutfit> _characterOutfits = new Dictionary<string, CharacterOutfit>();
		private readonly Dictionary<string, CharacterSpecies> _species = new Dictionary<string, CharacterSpecies>();
		private readonly Dictionary<string, CharacterAccessory> _accessories = new Dictionary<string, CharacterAccessory>();
		private readonly Dictionary<string, CharacterBodyType> _bodyTypes = new Dictionary<string, CharacterBodyType>();
		private readonly Dictionary<string, CharacterPersonality> _personalities = new Dictionary<string, CharacterPersonality>();
		public List<CharacterDesignDatabase.Preset> Presets { get; private set; }
		/// <summary>
		/// Lists rebuilt by each Load. PlayableSpecies holds species marked playable. Hairs and
		/// Eyes hold char-gen accessories of those kinds. The Starter lists hold accessories
		/// flagged as starters, and AvatarCompatiblePersonalities holds personalities with that
		/// flag.
		/// </summary>
		public List<CharacterSpecies> PlayableSpecies = new List<CharacterSpecies>();
		public List<CharacterAccessory> Hairs = new List<CharacterAccessory>();
		public List<CharacterAccessory> Eyes = new List<CharacterAccessory>();
		public List<CharacterAccessory> StarterShirts = new List<CharacterAccessory>();
		public List<CharacterAccessory> StarterTrousers = new List<CharacterAccessory>();
		public List<CharacterAccessory> StarterShoes = new List<CharacterAccessory>();
		public List<CharacterPersonality> AvatarCompatiblePersonalities = new List<CharacterPersonality>();
		/// <summary>
		/// Drawable fetched at the end of Load; Clear disposes it and sets it back to null.
		/// </summary>
		public Drawable LoadingModel;
		/// <summary>
		/// Voxel model merged underneath accessories when LoadIndividualIcon is asked for a
		/// head-model icon; it is null until Load has run.
		/// </summary>
		private VoxelObject _headModel;
		/// <summary>
		/// Icon loads that are still running, each paired with the item that receives the icon;
		/// Update removes finished entries and applies them.
		/// </summary>
		private readonly List<PendingLoadEntry> _pendingIconLoads = new List<PendingLoadEntry>();
		/// <summary>
		/// Maps a model path to its voxel objects keyed by layer name; stale entries are popped and
		/// disposed in Update.
		/// </summary>
		private readonly CacheDictionary<string, Dictionary<string, VoxelObject>> _voxelLayersCache = new CacheDictionary<string, Dictionary<string, VoxelObject>>(TimeSpan.FromMinutes(1.0), 20);
		/// <summary>
		/// Keyed by accessory code, palette and whether the head model was merged in, so a plain
		/// icon and a head-model icon of one accessory are cached apart.
		/// </summary>
		private readonly CacheDictionary<Triplet<string, string, bool>, KeyValuePair<Drawable, Shape>> _clothingIconCache = new CacheDictionary<Triplet<string, string, bool>, KeyValuePair<Drawable, Shape>>(TimeSpan.FromMinutes(1.0), 20);
		private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();

		/// <summary>
		/// Everything held here is released through Clear, including pending futures, accessories
		/// and both loaded models.
		/// </summary>
		public void Dispose() {
			this.Clear();
		}

		private void Clear() {
			lock (_pendingIconLoads) {
				// Entries are disposed and removed from the end, so each RemoveAt drops the last
				// slot and shifts nothing.
				while (_pendingIconLoads.Count > 0) {
					_pendingIconLoads[_pendingIconLoads.Count - 1].IconLoadFuture.Dispose();
					_pendingIconLoads.RemoveAt(_pendingIconLoads.Count - 1);
				}
			}

			lock (this._voxelLayersCache) {
				this._voxelLayersCache.Clear();
			}

			lock (this._clothingIconCache) {
				this._clothingIconCache.Clear();
			}

			this.Hairs.Clear();
			this.Eyes.Clear();
			this.StarterShirts.Clear();
			this.StarterTrousers.Clear();
			this.StarterShoes.Clear();
			this.AvatarCompatiblePersonalities.Clear();
			this._species.Clear();
			// Accessories are disposed here, once, even though Hairs, Eyes and the Starter lists
			// referenced the same objects; those lists were emptied above.
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories) pair.Value.Dispose();
			this._accessories.Clear();
			this._personalities.Clear();
			this._bodyTypes.Clear();
			this._characterDesigns.Clear();
			this._characterOutfits.Clear();
			this.PlayableSpecies.Clear();
			// Nulling after Dispose lets Clear run again, for example Load after Dispose, without
			// disposing the same model twice.
			if (this._headModel != null) {
				this._headModel.Dispose();
				this._headModel = null;
			}
			if (this.LoadingModel != null) {
				this.LoadingModel.Dispose();
				this.LoadingModel = null;
			}
		}

		/// <summary>
		/// Parses kinds in a fixed order: species, accessories, personalities, body types, then
		/// designs and outfits in parallel, then the derived lists and the two shared models. Any
		/// parse failure is rethrown as ContentBuildException naming the file, so one bad file
		/// stops the whole load.
		/// </summary>
		public void Load(bool revalidate) {
			// Clearing first makes Load repeatable; a second call rebuilds every table rather than
			// adding to it.
			Clear();
			var species = GameContext.AssetBundleManager.FindByExtension(".species");
			foreach (string id in species) {
				try {
					Blob readBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, id);
					var definition = new CharacterSpecies(readBlob);
					if (_species.ContainsKey(definition.Code)) {
						throw new Exception("Duplicate species code found: " + definition.Code);
					}
					Blob.Deallocate(ref readBlob);
					this._species.Add(definition.Code, definition);
				} catch (Exception e) {
					throw new ContentBuildException("Exception while parsing species definitions: ", id, e);
				}
			}
			var accessories = GameContext.AssetBundleManager.FindByExtension(".accessory");

			foreach (var id in accessories) {
				try {
					var readBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, id);
					CharacterAccessory definition = new CharacterAccessory(readBlob);
					Blob.Deallocate(ref readBlob);

					if (_accessories.ContainsKey(definition.Code)) {
						throw new Exception("Duplicate accessory code found: " + definition.Code);
					}
					// Every parsed accessory is stored, but only the CharGenAvailable ones go on
					// to palette checks and into Eyes or Hairs.
					this._accessories.Add(definition.Code, definition);
					if (!definition.CharGenAvailable) {
						continue;
					}
					// Loops over a copy because unknown palettes are removed from
					// definition.Palettes inside the loop, which an enumerator over the live list
					// would not allow. With revalidate an unknown palette fails the load;
					// otherwise it is logged and dropped.
					foreach (string palette in new List<string>(definition.Palettes)) {
						Palette p;
						if (GameContext.PaletteDatabase.TryGetPalette(palette, out p)) {
							continue;
						}
						if (revalidate) {
							throw new Exception("Accessory " + definition.Code + " requested unknown palette " + palette);
						}
						Logger.WriteLine("Accessory " + definition.Code + " requested unknown palette " + palette);
						definition.Palettes.Remove(palette);
					}
					// Keeps DefaultPalette among the listed palettes: palettes [a, b] with default
					// c becomes a, and an empty list gives "".
					if (definition.Palettes.Count <= 0) {
						definition.DefaultPalette = "";
					} else if (!definition.Palettes.Contains(definition.DefaultPalette)) {
						definition.DefaultPalette = definition.Palettes.First();
					}
					switch (definition.Kind) {
						case CharacterAccessoryKind.Eyes:
							this.Eyes.Add(definition);
							break;
						case CharacterAccessoryKind.Hair:
							// The bald hair code is inserted at index 0, so it heads Hairs
							// whatever order the files were found in.
							if (definition.Code == Constants.BaldHairAccessoryCode) {
								this.Hairs.Insert(0, definition);
							} else {
								this.Hairs.Add(definition);
							}
							break;
						// These kinds don't join a char-gen list here; starter clothing is
						// collected after every file is parsed.
						case CharacterAccessoryKind.Body:break;
						case CharacterAccessoryKind.Shirt:break;
						case CharacterAccessoryKind.Trousers:break;
						case CharacterAccessoryKind.Shoes:break;
					}
				} catch (Exception e) {
					throw new ContentBuildException("Exception while parsing accessory definitions: ", id, e);
				}
			}
			var personalities = GameContext.AssetBundleManager.FindByExtension(".personality");
			foreach (string id in personalities) {
				try {
					var readBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, id);
					var definition = new CharacterPersonality(readBlob);
					Blob.Deallocate(ref readBlob);
					// A repeated personality code makes Add throw, which the catch below wraps
					// with the file id.
					this._personalities.Add(definition.Code, definition);
					if (definition.AvatarCompatible) {
						this.AvatarCompatiblePersonalities.Add(definition);
					}
				} catch (Exception ex) {
					throw new ContentBuildException("Exception while parsing personality definitions: ", id, ex);
				}
			}
			var bodyTypes = GameContext.AssetBundleManager.FindByExtension(".bodyType");
			foreach (var id in bodyTypes) {
				try {
					var readBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, id);
					CharacterBodyType definition = new CharacterBodyType(readBlob);
					Blob.Deallocate(ref readBlob);
					this._bodyTypes.Add(definition.Code, definition);
				} catch (Exception e) {
					throw new ContentBuildException("Exception while parsing body type definitions: ", id, e);
				}
			}
			var characterDesignFiles = GameContext.AssetBundleManager.FindByExtension(".characterdesign");
			// Design files are parsed concurrently on the worker; each task returns the file's
			// "code" string paired with the design restored from its "design" blob.
			var designLoads =
				new List<Future<Pair<string, CharacterDesign>>>();
			foreach (var file in characterDesignFiles) {
				var fileCapture = file;
				designLoads.Add(GameContext.Worker.Execute(
					() => {
						try {
							var rootBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
							var loadedDesign = new CharacterDesign();
							loadedDesign.Restore(rootBlob.GetBlob("design"));
							var result = new Pair<string, CharacterDesign>
							(rootBlob.GetString("code"), loadedDesign);
							Blob.Deallocate(ref rootBlob);
							return result;

						} catch (Exception ex) {
							throw new ContentBuildException(
								"Exception while parsing character design definitions: ",
								file,
								ex);
						}
					}));
			}
			// Results are gathered in the order the files were listed, pumping the worker while
			// waiting, so duplicate detection and insertion follow file order no matter which task
			// finishes first.
			foreach (var load in designLoads) {
				GameContext.Worker.PumpWhileWaiting(load);
				var result = load.Result();
				if (_characterDesigns.ContainsKey(result.A)) {
					// Only the code is known at this point, so the file argument of the error is
					// empty.
					throw new ContentBuildException(
						"Exception while parsing character design definition with code: " + result.A,
						"",
						new Exception("Duplicate CharacterDesign code found: " + result.A));
				}
				_characterDesigns.Add(result.A, result.B);
			}

			// Outfits follow the design pattern, restoring from the "outfit" blob.
			var characterOutfitFiles = GameContext.AssetBundleManager.FindByExtension(".characteroutfit");
			var outfitLoads =
				new List<Future<Pair<string, CharacterOutfit>>>();
			foreach (var file in characterOutfitFiles) {
				var fileCapture = file;
				outfitLoads.Add(GameContext.Worker.Execute(
					() => {
						try {
							var rootBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
							var loadedOutfit = new CharacterOutfit();
							loadedOutfit.Restore(rootBlob.GetBlob("outfit"));
							var result = new Pair<string, CharacterOutfit>
							(rootBlob.GetString("code"), loadedOutfit);
							Blob.Deallocate(ref rootBlob);
							return result;

						} catch (Exception ex) {
							throw new ContentBuildException(
								"Exception while parsing character outfit definitions: ",
								file,
								ex);
						}
					}));
			}
			foreach (var load in outfitLoads) {
				GameContext.Worker.PumpWhileWaiting(load);
				var result = load.Result();
				if (_characterOutfits.ContainsKey(result.A)) {
					throw new ContentBuildException(
						"Exception while parsing character outfit definition with code: " + result.A,
						"",
						new Exception("Duplicate CharacterOutfit code found: " + result.A));
				}
				_characterOutfits.Add(result.A, result.B);
			}
			// Validation happens only on request and only after every table above is filled.
			if (revalidate) {
				foreach (KeyValuePair<string, CharacterSpecies> item in this._species) item.Value.Validate();
				foreach (KeyValuePair<string, CharacterAccessory> item in this._accessories) item.Value.Validate();
				foreach (KeyValuePair<string, CharacterBodyType> item in this._bodyTypes) item.Value.Validate();
			}
			foreach (KeyValuePair<string, CharacterSpecies> pair in this._species) {
				if (pair.Value.Playable) {
					this.PlayableSpecies.Add(pair.Value);
				}
			}
			// Starter lists take every accessory of the kind with Starter set, regardless of
			// CharGenAvailable.
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories.Where(
				acc => acc.Value.Kind == CharacterAccessoryKind.Shirt)) if (pair.Value.Starter) StarterShirts.Add(pair.Value);
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories.Where(
				acc => acc.Value.Kind == CharacterAccessoryKind.Trousers)) if (pair.Value.Starter) StarterTrousers.Add(pair.Value);
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories.Where(
				acc => acc.Value.Kind == CharacterAccessoryKind.Shoes)) if (pair.Value.Starter) StarterShoes.Add(pair.Value);
			// Categories are registered for every accessory, including ones hidden from char-gen.
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories) {
				GameContext.CategoryDatabase.AddCategories(pair.Value.Categories);
			}
			// The head model is fetched synchronously; the loading model comes through a future
			// pumped to completion, and only its drawable half is kept.
			this._headModel = VoxelResourceLoader.FetchVoxelObjectSync(GameContext.Resources, Constants.CharGenHeadModel);
			var loadableLoad = VoxelResourceLoader.FetchVoxelDrawableAndCollisionFuture(GameContext.Resources, Constants.LoadingModel);
			GameContext.Worker.PumpWhileWaiting(loadableLoad);
			this.LoadingModel = loadableLoad.Result().A;
		}

		public void Update() {
			// Stale layer sets are popped and disposed while the cache lock is held, so a worker
			// merging cached layers cannot read one mid-dispose.
			lock (this._voxelLayersCache) {
				Dictionary<string, VoxelObject> staleLayers;
				while (this._voxelLayersCache.PopStale(out staleLayers)) {
					foreach (var pair in staleLayers) pair.Value.Dispose();
				}
			}
			// i advances only past loads that are still running; after RemoveAt the next entry
			// shifts into slot i, so i stays put.
			int i = 0;

			while (true) {
				PendingLoadEntry pendingLe;

				// Find the first pending load icon that has completed.
				lock (_pendingIconLoads) {
					if (i >= _pendingIconLoads.Count) {
						break;
					}

					pendingLe = _pendingIconLoads[i];

					if (!pendingLe.IconLoadFuture.IsCompleted) {
						i++;
						continue;
					}

					// The lock is released before the result is applied, so LoadClothingIcon may
					// append meanwhile; new entries go to the end and are still reached by this
					// scan.
					_pendingIconLoads.RemoveAt(i);
				}

				// We found a load icon that was completed - send all the data to the correct place.
				KeyValuePair<Drawable, Shape> loadResult = pendingLe.IconLoadFuture.Result();

				// A null drawable is the empty pair LoadIndividualIcon caches when the voxel model
				// fails to load; it reaches here as an exception naming accessory, item code and
				// palette.
				if (loadResult.Key == null) {
					throw new Exception("Failed to load icon for: " + pendingLe.AccesoryCode + ":" + pendingLe.Item.Code + ":" + pendingLe.Palette);
				}
				this.SetupClothingIcon(pendingLe.Item, loadResult);
			}
		}
		/// <summary>
		/// Derives every icon-related field of the item from one loaded drawable and its bounding
		/// shape.
		/// </summary>
		private void SetupClothingIcon(ItemConfiguration itemConfig, KeyValuePair<Drawable, Shape> icon) {
			itemConfig.Icon = icon.Key.Scale(itemConfig.IconScale);
			itemConfig.CompactDrawable = icon.Key.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();
			itemConfig.InHandDrawable = icon.Key.Matrix();
			itemConfig.ModelBoundingBox = icon.Value;
			// The crude collision sphere uses the largest bounding-box radius axis, raised to the
			// docked minimum when smaller; radii (0.2, 0.5, 0.3) give 0.5 unless the minimum
			// exceeds it.
			itemConfig.CrudeCollisionShape = Shape.MakeSphere(itemConfig.ModelBoundingBox.Center, Math.Max(itemConfig.ModelBoundingBox.Radius.MaxAxisLength(), (double)Constants.DockedSphereCrudeCollisionMinimumSize));
			itemConfig.CrudeBoundingBox = itemConfig.CrudeCollisionShape.BoundingBox();
		}

		public void Initialize(bool revalidate) { this.Load(revalidate); }

		/// <summary>
		/// Unknown non-empty codes throw while a debugger is attached and are logged otherwise;
		/// empty or unknown codes fall back to DefaultPersonality.
		/// </summary>
		public CharacterPersonality GetPersonalityByCode(string personality) {
			CharacterPersonality result;
			// The null check comes first because Dictionary.TryGetValue throws
			// ArgumentNullException on a null key.
			if (personality != null && this._personalities.TryGetValue(personality, out result)) {
				return result;
			}
			if (!personality.IsNullOrEmpty()) {
				if (Debugger.IsAttached) {
					throw new Exception("No such personality: " + personality);
				}
				Logger.WriteLine("No such personality: " + personality + ", using default");
			}
			return CharacterPersonality.DefaultPersonality;
		}

		/// <summary>
		/// Lookups by code with no fallback; the Try forms return false on a miss, the Get forms
		/// throw.
		/// </summary>
		public bool TryGetPersonalityByCode(string species, out CharacterPersonality result) {
			return this._personalities.TryGetValue(species, out result);
		}

		public bool TryGetSpeciesByCode(string species, out CharacterSpecies result) {
			return this._species.TryGetValue(species, out result);
		}

		public CharacterSpecies GetSpeciesByCode(string species) {
			CharacterSpecies s;
			if (this._species.TryGetValue(species, out s)) {
				return s;
			}
			throw new Exception("Unknown species: " + species);
		}

		public CharacterAccessory GetAccessoryByCode(string code) {
			CharacterAccessory accesory;
			if (!this._accessories.TryGetValue(code, out accesory)) {
				throw new Exception("Unknown accessory: " + code);
			}
			return accesory;
		}

		public bool TryGetAccessoryByCode(string code, out CharacterAccessory definition) {
			return this._accessories.TryGetValue(code, out definition);
		}

		public CharacterBodyType GetBodyTypeByCode(string bodyType) {
			CharacterBodyType bt;
			if (this._bodyTypes.TryGetValue(bodyType, out bt)) {
				return bt;
			}
			throw new Exception("Unknown bodyType:" + bodyType);
		}

		/// <summary>
		/// Builds a clothing item through the item database from a blob holding kind, accessory
		/// code and palette. Empty or None models give NullItem, an unknown code throws from
		/// GetAccessoryByCode, and an empty palette takes the accessory's default.
		/// </summary>
		public Item ConvertToClothingItem(string model, string palette) {
			if (model.IsNullOrEmpty() || model.Equals(CharacterAccessory.None.Code)) {
				return Item.NullItem;
			}
			CharacterAccessory ca = GameContext.CharacterDesignDatabase.GetAccessoryByCode(model);
			string paletteCode = palette.IsNullOrEmpty() ? ca.DefaultPalette : palette;
			Blob itemBlob = BlobAllocator.Blob(true);
			itemBlob.SetString("kind", "dornenor.item.Clothing");
			itemBlob.SetString("accessory", ca.Code);
			itemBlob.SetString("palette", paletteCode);
			Item item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
			Blob.Deallocate(ref itemBlob);
			return item;
		}

		/// <summary>
		/// True only when the accessory and hat slots hold NullItem and the shirt, trousers and
		/// shoes codes each appear in the matching starter list.
		/// </summary>
		public bool IsStarterOutfit(CharacterOutfit outfit) {
			if (!(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Accessory) == Item.NullItem)) return false;
			if (!(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Hat) == Item.NullItem)) return false;
			if (GameContext.CharacterDesignDatabase.StarterShirts.FindIndex(x => x.Code == outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shirt).GetItemCode()) == -1) return false;
			if (GameContext.CharacterDesignDatabase.StarterTrousers.FindIndex(x => x.Code == outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Trousers).GetItemCode()) == -1) return false;
			if (GameContext.CharacterDesignDatabase.StarterShoes.FindIndex(x => x.Code == outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shoes).GetItemCode()) == -1) return false;
			return true;
		}

		/// <summary>
		/// Fills shirt, trousers and shoes from the starter lists, leaving a slot unequipped when
		/// its list is empty.
		/// </summary>
		public CharacterOutfit RandomOutfit(bool playerInitialGeneration) {
			CharacterOutfit newOutfit = new CharacterOutfit();
			if (this.StarterShirts.Count > 0) {
				newOutfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Shirt, this.RandomShirt());
			}
			if (this.StarterTrousers.Count > 0) {
				newOutfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Trousers, this.RandomTrousers());
			}
			if (this.StarterShoes.Count > 0) {
				newOutfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Shoes, this.RandomShoes());
			}
			return newOutfit;
		}

		/// <summary>
		/// Draws an index from the shared DeterministicRandom, then a palette index only when the
		/// accessory has palettes. With 3 shoes of 2 palettes that is two draws, so call order
		/// changes every later random value.
		/// </summary>
		public Item RandomShoes() {
			if (this.StarterShoes.Count <= 0) return Item.NullItem;
			DeterministicRandom random = GameContext.RandomSource;
			CharacterAccessory shoeItem = this.StarterShoes[random.Next(this.StarterShoes.Count)];
			string palette = shoeItem.Palettes.Count > 0 ? shoeItem.Palettes[random.Next(shoeItem.Palettes.Count)] : shoeItem.DefaultPalette;
			Item item = ConvertToClothingItem(shoeItem.Code, palette);
			return item;
		}

		/// <summary>
		/// Same two-draw pattern as RandomShoes, over StarterTrousers.
		/// </summary>
		public Item RandomTrousers() {
			if (this.StarterTrousers.Count <= 0) return Item.NullItem;
			DeterministicRandom random = GameContext.RandomSource;
			CharacterAccessory trousersItem = this.StarterTrousers[random.Next(this.StarterTrousers.Count)];
			string palette = trousersItem.Palettes.Count > 0 ? trousersItem.Palettes[random.Next(trousersItem.Palettes.Count)] : trousersItem.DefaultPalette;

			Item item = ConvertToClothingItem(trousersItem.Code, palette);
			return item;
		}

		/// <summary>
		/// Same two-draw pattern as RandomShoes, over StarterShirts.
		/// </summary>
		public Item RandomShirt() {
			if (StarterShirts.Count <= 0) return Item.NullItem;
			DeterministicRandom random = GameContext.RandomSource;
			CharacterAccessory shirtItem = StarterShirts[random.Next(StarterShirts.Count)];

			string palette = shirtItem.Palettes.Count > 0 ? shirtItem.Palettes[random.Next(shirtItem.Palettes.Count)] : shirtItem.DefaultPalette;

			Item item = this.ConvertToClothingItem(shirtItem.Code, palette);
			return item;
		}

		/// <summary>
		/// Empty codes give a random non-player design; an unknown code throws KeyNotFoundException
		/// from the indexer. A clone is returned so callers can edit it without changing the stored
		/// template.
		/// </summary>
		public CharacterDesign GetCharacterDesign(string code) {
			if (code.IsNullOrEmpty()) return RandomDesign(false);
			return this._characterDesigns[code].Clone();
		}

		/// <summary>
		/// Clones on success as GetCharacterDesign does; a null code throws from TryGetValue.
		/// </summary>
		public bool TryGetCharacterDesign(string code, out CharacterDesign des) {
			CharacterDesign design;
			if (!_characterDesigns.TryGetValue(code, out design)) {
				des = null;
				return false;
			}
			des = design.Clone();
			return true;
		}

		/// <summary>
		/// Empty codes give a random outfit, unknown ones throw, and found outfits are cloned like
		/// designs.
		/// </summary>
		public CharacterOutfit GetCharacterOutfit(string code) {
			if (code.IsNullOrEmpty()) return RandomOutfit(false);
			CharacterOutfit outfit;
			if (!this._characterOutfits.TryGetValue(code, out outfit)) {
				throw new KeyNotFoundException("Unknown CharacterOutfit code:" + code);
			}
			return outfit.Clone();
		}

		/// <summary>
		/// Empty or unknown codes return null instead of a random outfit or an exception.
		/// </summary>
		public CharacterOutfit GetCharacterOutfitOrReturnNull(string code) {
			if (code.IsNullOrEmpty()) return null;
			CharacterOutfit outfit;
			if (!this._characterOutfits.TryGetValue(code, out outfit)) return null;
			return outfit.Clone();
		}

		/// <summary>
		/// Needs at least one playable species, which only exists after Load. Draws happen in a
		/// fixed order (species, gender, hair, hair palette, personality, eyes, eye palette, body
		/// palette), so a given random state always yields the same design.
		/// </summary>
		public CharacterDesign RandomDesign(bool playerInitialGeneration) {
			if (this.PlayableSpecies.Count == 0) {
				throw new Exception("No playable species found.");
			}
			DeterministicRandom random = GameContext.RandomSource;
			CharacterDesign design = new CharacterDesign();
			CharacterSpecies species = random.Pick(this.PlayableSpecies);
			design.Species = species.Code;
			design.Gender = random.NextBool() ? "male" : "female";
			// The body for the chosen gender supplies the base model and its palettes used at the
			// end.
			CharacterSpeciesBody bodyDescriptor = species.GetBodyByGender(design.Gender);
			design.LeftHanded = false;

			// Hair is drawn from all of Hairs, so the bald entry at index 0 can be picked like any
			// other.
			if (this.Hairs.Count > 0) {
				int index = random.Next(this.Hairs.Count);
				design.Hair.Model = this.Hairs[index].Code;
				if (this.Hairs[index].Palettes.Count > 0) design.Hair.Palette = random.Pick(this.Hairs[index].Palettes);
			}
			// Player generation takes the standard personality instead of a random one; either way
			// a personality is set only when some personality is avatar-compatible.
			if (this.AvatarCompatiblePersonalities.Count > 0 && !playerInitialGeneration) {
				design.Personality = random.Pick(this.AvatarCompatiblePersonalities).Code;
			} else if (this.AvatarCompatiblePersonalities.Count > 0) {
				design.Personality = "dornenor.personality.standard";
			}
			if (this.Eyes.Count > 0 && !playerInitialGeneration) {
				int index = random.Next(this.Eyes.Count);
				design.Eyes.Model = this.Eyes[index].Code;
				if (this.Eyes[index].Palettes.Count > 0) design.Eyes.Palette = random.Pick(this.Eyes[index].Palettes);
			} else if (this.Eyes.Count > 0) {
				// Player generation uses the normal eyes model; its palette is still random when
				// that model is in Eyes and has palettes.
				design.Eyes.Model = "dornenor.accessories.eyes.normal";
				int fidx = this.Eyes.FindIndex(x => x.Code == design.Eyes.Model);
				if (fidx != -1) if (this.Eyes[fidx].Palettes.Count > 0) design.Eyes.Palette = random.Pick(this.Eyes[fidx].Palettes);
			}
			design.Model.Model = bodyDescriptor.Model;
			if (bodyDescriptor.Palettes.Count > 0) design.Model.Palette = random.Pick(bodyDescriptor.Palettes);
			return design;
		}

		/// <summary>
		/// A queued icon load: the codes and palette feed the error message in Update, and Item is
		/// the configuration that receives the finished icon.
		/// </summary>
		private struct PendingLoadEntry {
			public readonly string AccesoryCode;
			public readonly string Palette;
			public bool HeadModel;
			public readonly ItemConfiguration Item;
			public readonly Future<KeyValuePair<Drawable, Shape>> IconLoadFuture;


			public PendingLoadEntry(string accesoryCode, string palette, bool headModel, ItemConfiguration item, Future<KeyValuePair<Drawable, Shape>> loadFutureIndividualIcon) {
				AccesoryCode = accesoryCode;
				Palette = palette;
				HeadModel = headModel;
				Item = item;
				IconLoadFuture = loadFutureIndividualIcon;
			}
		}

		/// <summary>
		/// A cache hit applies the icon at once on the calling thread; a miss queues a worker load
		/// that Update applies later. Only plain icons, without the head model, are requested here.
		/// </summary>
		public void LoadClothingIcon(string accesoryCode, ItemConfiguration item) {
			if (accesoryCode.IsNullOrEmpty()) {
				throw new System.Exception("Cannot load clothing icon for unnamed accessory: " + accesoryCode);
			}
			bool hit = false;
			KeyValuePair<Drawable, Shape> icon;
			lock (this._clothingIconCache) {
				// Try finding the clothing icon in our local cache.
				if (this._clothingIconCache.TryGetValue(new Triplet<string, string, bool>(accesoryCode, item.Palette, false), out icon)) {
					hit = true;
				}
			}
			if (hit) {
				this.SetupClothingIcon(item, icon);
				return;
			}
			// The cache is checked again inside LoadIndividualIcon, so two misses for the same key
			// still end with one cached result.
			var load = new PendingLoadEntry(
				accesoryCode,
				item.Palette,
				false,
				item,
				this.LoadIndividualIcon(accesoryCode, item.Palette, false)
			);
			lock (this._pendingIconLoads) {
				this._pendingIconLoads.Add(load);
			}
		}

		/// <summary>
		/// Asks every stored accessory, including ones hidden from char-gen, to clear its own item
		/// cache.
		/// </summary>
		public void ClearAllAccessoryItemCaches() {
			foreach (KeyValuePair<string, CharacterAccessory> pair in _accessories) {
				pair.Value.ClearAccessoryItemCache();
			}
		}

		/// <summary>
		/// One model to merge: the voxel model path, the accessory code that contributed it (used
		/// as a key into the hidden-layer map), and a palette that may be null to keep original
		/// colours.
		/// </summary>
		private struct ModelBit {
			public readonly string Model;
			public readonly string Source;
			public readonly Palette Palette;
			public ModelBit(string model, string source, Palette palette) {
				this.Model = model;
				this.Source = source;
				this.Palette = palette;
			}
		}

		/// <summary>
		/// Runs on the worker and returns the cached pair when present. Otherwise it merges the
		/// accessory's single model, optionally over the head model, into one layer, measures its
		/// bounds, and shifts both drawable and bounds so the bottom sits at zero.
		/// </summary>
		public Future<KeyValuePair<Drawable, Shape>> LoadIndividualIcon(string accesoryCode, string palette, bool headModel) {
			return GameContext.Worker.Execute(() => {
				KeyValuePair<Drawable, Shape> result = new KeyValuePair<Drawable, Shape>();
				var keyCache = new Triplet<string, string, bool>(accesoryCode, palette, headModel);
				lock (this._clothingIconCache) {
					if (this._clothingIconCache.TryGetValue(keyCache, out result)) return result;
				}
				var list = new List<ModelBit>();
				// An empty body type skips the body-type filter and picks the accessory's generic
				// model, and a null hide map records no hidden layers.
				AddCharacterAccessory(accesoryCode, palette, "", list, null);

				// AddCharacterAccessory adds at most one bit, so a count of 0 means the code is
				// empty, None, unknown or has no model.
				if (list.Count == 0) {
					throw new Exception("Accessory is empty: " + accesoryCode);
				}
				if (list.Count != 1) {
					throw new Exception("Accessory bits count should be 1: " + accesoryCode + " " + list.Count);
				}
				var bit = list[0];
				VoxelObject part;
				try {
					part = VoxelResourceLoader.FetchVoxelObjectSync(GameContext.Resources, bit.Model);
				} catch (Exception ex) {
					Logger.LogException(ex);
					// On a failed fetch the empty default pair is cached, so later requests get it
					// without retrying until the entry expires, and Update reports it.
					lock (this._clothingIconCache) {
						if (!_clothingIconCache.TryGetValue(keyCache, out result)) {
							_clothingIconCache.Add(keyCache, result);
						}
						return result;
					}
				}
				var layer = Layer.Allocate();
				if (headModel) layer.Merge(this._headModel, null);
				layer.Merge(part, bit.Palette);

				// The bias is minus the model size times 0.03125 on X and Z; a 16-wide model gives
				// -0.5.
				var bias = headModel ? this._headModel.Size.ToVector3F() * -0.03125f : part.Size.ToVector3F() * -0.03125f;

				var bounds = headModel ? this._headModel.DetermineBoundingBox(
					this._headModel.Min,
					this._headModel.Max,
					this._headModel.Offset,
					new Vector3I(3, 3, 3), 1.0f / 16.0f,
					new Vector3F(bias.X, 0.0f, bias.Z)) : part.DetermineBoundingBox(
					part.Min,
					part.Max,
					part.Offset,
					new Vector3I(3, 3, 3), 1.0f / 16.0f,
					new Vector3F(bias.X, 0.0f, bias.Z)
				);
				// Moving the bounds by minus the bottom offset on Y puts their lowest point at
				// zero; the drawable gets the same shift, scaled by -16 here and divided by 16
				// again inside BuildCenteredDrawables.
				var shift = bounds.ToShape().BottomOffset().ToVector3F();
				bounds.Translate(new Vector3F(
						0.0f,
						1.0f * -shift.Y,
						0.0f)
				);

				var drawable = layer.BuildCenteredDrawables(shift * -16.0f);
				if (drawable == null) {
					Logger.WriteLine("No vertices for accessory: " + bit.Model);
					drawable = DefaultDrawableAllocator.NullVertexDrawable;
				}
				Layer.Release(ref layer);
				result = new KeyValuePair<Drawable, Shape>(drawable, bounds.ToShape());
				// The result is re-checked under the lock because another task may have cached
				// this key while this one was building; the loser disposes its drawable and
				// returns the cached one.
				lock (this._clothingIconCache) {

					KeyValuePair<Drawable, Shape> resultRestore;
					if (!this._clothingIconCache.TryGetValue(keyCache, out resultRestore)) {
						this._clothingIconCache.Add(keyCache, result);
					} else {
						// Another thread has produced this result (highly unlikely).
						result.Key.Dispose();
						result = resultRestore;
					}
				}
				return result;
			});
		}

		/// <summary>
		/// Returns drawables keyed by layer name, or null when cancellation is set between bits.
		/// Every bit is listed before any merging starts, so hide rules from later clothing such as
		/// a hat still apply to earlier bits such as the base model.
		/// </summary>
		public Future<Dictionary<string, Drawable>> LoadDesignFuture(CharacterDesign design, CharacterOutfit outfit, Holder<bool> cancellation) {
			return GameContext.Worker.Execute(() => {
				var list = new List<ModelBit>(32);
				// The "" entry collects layer names to drop from the final result; other keys are
				// accessory codes whose own layers get skipped while merging.
				var hiddenLayers = new Dictionary<string, HashSet<string>>(32) {{"", new HashSet<string>()}};
				CharacterSpecies species;
				if (!this._species.TryGetValue(design.Species, out species)) {
					throw new Exception("Unknown species: " + design.Species);
				}

				var bodyDescriptor = species.GetBodyByGender(design.Gender);

				Palette modelPalette = GetModelPalette(design.Model.Palette, bodyDescriptor.Palettes, "Body");
				// The base model's source is "basemodel", so hide rules keyed by that name remove
				// parts of the body.
				AddCharacterPart(design.Model.Model, "basemodel", modelPalette, list);
				// List order is draw order: body, shoes, trousers, shirt, hair, eyes, accessory,
				// hat. Later bits overwrite opaque voxels of earlier ones in the same layer.
				if (outfit != null) {
					AddCharacterClothing(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shoes), bodyDescriptor.BodyType, list, hiddenLayers);
					AddCharacterClothing(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Trousers), bodyDescriptor.BodyType, list, hiddenLayers);
					AddCharacterClothing(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shirt), bodyDescriptor.BodyType, list, hiddenLayers);
				}
				ClothingItem hat = outfit?.GetClothingInSlot(CharacterOutfit.ClothingSlot.Hat) as ClothingItem;

				// A hat that replaces hair swaps the design's hair for the hat's variant matching
				// the hair's subcategory, or "" when the hair is empty, None or unknown; the
				// design's hair palette is kept.
				if (hat == null || !hat.Accessory.ReplacesHair) {
					AddCharacterAccessory(design.Hair.Model, design.Hair.Palette, bodyDescriptor.BodyType, list, hiddenLayers);
				} else {
					string megaCategory;
					string designHairCode = design.Hair.Model;
					if (designHairCode.IsNullOrEmpty() || designHairCode.Equals(CharacterAccessory.None.Code)) {
						megaCategory = "";
					} else {
						CharacterAccessory accessory;
						if (!GameContext.CharacterDesignDatabase.TryGetAccessoryByCode(designHairCode, out accessory))
							megaCategory = "";
						else
							megaCategory = accessory.Subcategory;
					}
					AddCharacterAccessory(hat.Accessory.GetHairFor(megaCategory, bodyDescriptor.BodyType), design.Hair.Palette, bodyDescriptor.BodyType, list, hiddenLayers);
				}
				AddCharacterAccessory(design.Eyes.Model, design.Eyes.Palette, bodyDescriptor.BodyType, list, hiddenLayers);
				if (outfit != null) {
					AddCharacterClothing(outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Accessory), bodyDescriptor.BodyType, list, hiddenLayers);
					AddCharacterClothing(hat, bodyDescriptor.BodyType, list, hiddenLayers);
				}
				var collated = new Dictionary<string, Layer>();
				foreach (ModelBit bit in list) {
					// On cancellation every layer collected so far goes back to the pool before
					// returning null.
					if (cancellation.Value) {
						foreach (var pair in collated) {
							var cap = pair.Value;
							Layer.Release(ref cap);
						}
						collated.Clear();
						return null;
					}
					Dictionary<string, VoxelObject> layers;
					// Cached layers are merged while the cache lock is held, so Update cannot
					// dispose them as stale while they are being read.
					lock (this._voxelLayersCache) {
						if (!this._voxelLayersCache.TryGetValue(bit.Model, out layers)) layers = null;
						else MergeCachedLayers(layers, bit, hiddenLayers, collated);
					}

					// Loading happens outside the lock so a slow read does not block other workers
					// or Update.
					if (layers == null) {
						try {
							layers = VoxelObject.LoadLayered(bit.Model, GameContext.ContentLoader.ReadStream);
						} catch (Exception ex) {
							Logger.LogException(ex);
							continue;
						}
						// Another task may have cached the same model meanwhile; the freshly
						// loaded copy is then disposed and the cached one merged.
						lock (this._voxelLayersCache) {
							Dictionary<string, VoxelObject> aLayers;
							if (!this._voxelLayersCache.TryGetValue(bit.Model, out aLayers))
								this._voxelLayersCache.Add(bit.Model, layers);
							else {
								foreach (var pair in layers) {
									pair.Value.Dispose();
								}
								layers = aLayers;
							}
							MergeCachedLayers(layers, bit, hiddenLayers, collated);
						}
					}
				}

				// Layers named in the "" set are left out of the result, as are layers with no
				// vertices, but every collated layer is released either way.
				HashSet<string> invisibleBodyParts = hiddenLayers[""];
				var resultDictionary = new Dictionary<string, Drawable>();
				foreach (var pair in collated) {
					var drawable = pair.Value.BuildCenteredDrawables(design.ResolveBodyType().ModelCenterBias);
					if (drawable != null && !invisibleBodyParts.Contains(pair.Key))
						resultDictionary.Add(pair.Key, drawable);
					var capture = pair.Value;
					Layer.Release(ref capture);
				}
				collated.Clear();
				return resultDictionary;
			});

		}

		/// <summary>
		/// Skips a layer when the bit's source has a hide entry containing that layer name;
		/// otherwise it merges the voxels into the collated grid for that name, allocating the grid
		/// on first use.
		/// </summary>
		private static void MergeCachedLayers(Dictionary<string, VoxelObject> layers, ModelBit bit, Dictionary<string, HashSet<string>> hiddenLayers, Dictionary<string, Layer> collated) {
			foreach (var pair in layers) {
				if (!string.IsNullOrEmpty(bit.Source)) {
					HashSet<string> set;
					if (hiddenLayers.TryGetValue(bit.Source, out set)) if (set.Contains(pair.Key)) continue;
				}
				Layer layer;
				if (!collated.TryGetValue(pair.Key, out layer)) {
					layer = Layer.Allocate();
					collated.Add(pair.Key, layer);
				}
				layer.Merge(pair.Value, bit.Palette);
			}
		}

		/// <summary>
		/// Items that are not ClothingItem add nothing; a clothing item's item code is used as the
		/// accessory code.
		/// </summary>
		private static void AddCharacterClothing(Item clothing, string bodyType, List<ModelBit> result, Dictionary<string, HashSet<string>> hideLayers) {
			ClothingItem item = clothing as ClothingItem;
			if (item == null) return;
			AddCharacterAccessory(item.GetItemCode(), item.Palette, bodyType, result, hideLayers);
		}

		private static void AddCharacterAccessory(
			string accessory, string palette,
			string bodyType, List<ModelBit> result,
			Dictionary<string, HashSet<string>> hideLayers) {
			// Empty, None and unknown codes add nothing instead of throwing.
			if (accessory.IsNullOrEmpty() || accessory.Equals(CharacterAccessory.None.Code)) return;
			CharacterAccessory category;
			if (!GameContext.CharacterDesignDatabase.TryGetAccessoryByCode(accessory, out category)) return;

			CharacterBodyType myBodyType = null;
			if (!bodyType.IsNullOrEmpty()) {
				myBodyType = GameContext.CharacterDesignDatabase.GetBodyTypeByCode(bodyType);
				// An unknown body type throws from GetBodyTypeByCode. An accessory not listed for
				// the body type is dropped only when that body type ignores accessories.
				if (!category.BodyType.Contains(bodyType) && myBodyType.IgnoreAccessories) return;
			}
			// Hide rules are unioned: two accessories hiding layers under one key both add to a
			// single set.
			if (hideLayers != null) {
				foreach (var pair in category.HidesLayers) {
					HashSet<string> set;
					if (!hideLayers.TryGetValue(pair.Key, out set)) {
						set = new HashSet<string>();
						hideLayers.Add(pair.Key, set);
					}

					foreach (var s in pair.Value) {
						set.Add(s);
					}
				}
			}
			Palette pal = GetModelPalette(palette, category.Palettes, accessory);
			AddCharacterPart(category.GetModelFor(bodyType), category.Code, pal, result);
		}

		/// <summary>
		/// Resolves a palette name to a Palette or null. An empty name takes the first listed
		/// palette, and a name not in the list is logged and replaced by the first. So "x" with [a,
		/// b] becomes a; if a is also missing from the palette database the result is null and
		/// colours stay unchanged.
		/// </summary>
		private static Palette GetModelPalette(string palette, List<string> palettes, string bit) {
			if (palette.IsNullOrEmpty() && palettes.Count > 0) palette = palettes[0];
			Palette pal;
			if (!palette.IsNullOrEmpty()) {
				if (!palettes.Contains(palette)) {
					Logger.WriteLine("Invalid palette: " + palette + " for: " + bit);
					palette = palettes.Count > 0 ? palettes[0] : "";
				}
				if (!palette.IsNullOrEmpty()) {
					if (!GameContext.PaletteDatabase.TryGetPalette(palette, out pal)) {
						Logger.WriteLine("No such palette: " + palette);
						if (palettes.Count > 0) {

							if (!GameContext.PaletteDatabase.TryGetPalette(palettes[0], out pal)) {
								Logger.WriteLine("No such palette: " + palettes[0] + " which is default for " + bit);
								pal = null;
							}
						} else pal = null;
					}
				} else pal = null;
			} else pal = null;
			return pal;
		}

		/// <summary>
		/// Empty model paths are skipped so accessories without a model for a body type add no bit.
		/// </summary>
		private static void AddCharacterPart(string part, string accessoryCode, Palette pal, List<ModelBit> result) {
			if (part.IsNullOrEmpty()) {
				return;
			}
			result.Add(new ModelBit(part, accessoryCode, pal));
		}

		/// <summary>
		/// Appends matching clothing items to outList, excluding eyes and hair. Each accessory
		/// yields one item per palette, or one item with an empty palette when it has none, and
		/// each item must still pass IncludeInFilter.
		/// </summary>
		public void GetClothingByFilter(List<Item> outList, HashSet<string> categoryFilter, HashSet<string> colorFilter, HashSet<string> textFilter, TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool unlocksOnly, bool luckyBox) {
			LanguageDatabase languageDatabase = ClientContext.LanguageDatabase;
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories) {
				CharacterAccessory accessory = pair.Value;
				if (accessory.Kind == CharacterAccessoryKind.Eyes || accessory.Kind == CharacterAccessoryKind.Hair) continue;
				if (!accessory.Searchable && !ignoreSearchable) continue;
				// Categories match when any selected category is present.
				if (categoryFilter.Count > 0) {
					bool found = false;
					foreach (string category in categoryFilter) {
						if (accessory.Categories.Contains(category)) {
							found = true;
							break;
						}
					}
					if (!found) continue;
				}
				// Colours must all be present, compared case-insensitively; one missing colour
				// excludes the accessory.
				if (colorFilter.Count > 0) {
					bool missingColor = false;
					foreach (string color in colorFilter) {
						if (!accessory.Categories.Contains(color, StringComparer.OrdinalIgnoreCase)) {
							missingColor = true;
							break;
						}
					}
					if (missingColor) continue;
				}
				if (unlocksOnly && !ClientContext.UnlockDatabase.Contains(accessory.Code)) continue;
				if (textFilter.Count != 0 && !this._textMatcher.Match(textFilter, accessory.Categories, catMap, accessory.GetTranslatedName(languageDatabase))) continue;
				if (accessory.Palettes.Count == 0) {
					Blob itemBlob = BlobAllocator.Blob(true);
					itemBlob.SetString("kind", "dornenor.item.Clothing");
					itemBlob.SetString("accessory", accessory.Code);
					itemBlob.SetString("palette", "");
					Item item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
					Blob.Deallocate(ref itemBlob);
					if (!item.IncludeInFilter(buyableOnly, luckyBox)) continue;
					outList.Add(item);
				} else {
					foreach (string palette in accessory.Palettes) {
						Blob itemBlob = BlobAllocator.Blob(true);
						itemBlob.SetString("kind", "dornenor.item.Clothing");
						itemBlob.SetString("accessory", accessory.Code);
						itemBlob.SetString("palette", palette);
						Item item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
						Blob.Deallocate(ref itemBlob);
						if (item.IncludeInFilter(buyableOnly, luckyBox)) outList.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Spawns one item per stored accessory with an empty palette, with no kind or
		/// searchability filtering.
		/// </summary>
		public List<Item> GetClothingPrices() {
			var items = new List<Item>();
			foreach (KeyValuePair<string, CharacterAccessory> pair in this._accessories) {
				Blob itemBlob = BlobAllocator.Blob(true);
				itemBlob.SetString("kind", "dornenor.item.Clothing");
				itemBlob.SetString("accessory", pair.Key);
				itemBlob.SetString("palette", "");
				items.Add(GameContext.ItemDatabase.SpawnItem(itemBlob, null));
				Blob.Deallocate(ref itemBlob);
			}
			return items;
		}

		/// <summary>
		/// A pooled colour grid; every Allocate must be matched by Release, which returns the array
		/// to the allocator and nulls the caller's reference.
		/// </summary>
		private class Layer {
			private Color[] _data;
			public static Layer Allocate() {
				var layer = new Layer();
				layer._data = Allocator.LayerColorAllocator.AllocateCleared();
				return layer;
			}

			public static void Release(ref Layer layer) {
				Allocator.LayerColorAllocator.Release(ref layer._data);
				layer = null;
			}

			/// <summary>
			/// Merge indexes up to 48 * 48 * 48 - 1, so buffers from the allocator need at least
			/// 110592 entries.
			/// </summary>
			private static Vector3I _dimensions = new Vector3I(48, 48, 48);

			/// <summary>
			/// Copies opaque voxels from the object's Min to Max range into the grid, recolouring
			/// them through the palette when one is given. Y uses the object's offset directly,
			/// while X and Z are also centred, and voxels outside the grid are clipped.
			/// </summary>
			public unsafe void Merge(VoxelObject value, Palette palette) {
				fixed (Color* colors = value.ColorData) {
					for (int by = value.Min.Y; by < value.Max.Y; by++) {
						int y = by + value.Offset.Y;
						if (y < 0) continue;
						// Coordinates only grow along each loop, so once one is past the grid the
						// rest are too and the loop can stop.
						if (y >= _dimensions.Y) break;
						for (int bz = value.Min.Z; bz < value.Max.Z; bz++) {
							// Centring example: a 16-deep object with offset 0 maps bz = 0 to z =
							// 0 + 0 + 24 - 8 = 16.
							int z = bz + value.Offset.Z + _dimensions.Z / 2 - (value.Dimensions.Z / 2);
							if (z < 0) continue;
							if (z >= _dimensions.Z) break;
							int offset = value.Offset.X + _dimensions.X / 2 - value.Dimensions.X / 2;
							int indexX = value.Index(0, by, bz);
							// Grid layout is x fastest, then z, then y: index = x + z * 48 + y *
							// 48 * 48.
							int indexL = z * _dimensions.X + y * _dimensions.X * _dimensions.Z;
							for (int bx = value.Min.X; bx < value.Max.X; bx++) {
								int x = bx + offset;
								if (x < 0) continue;
								if (x >= _dimensions.X) break;
								int index = indexX + bx;
								Color color = colors[index];
								// In XNA's Color the alpha sits in the top byte of PackedValue, so
								// fully transparent voxels are skipped and leave earlier merges
								// visible.
								if ((color.PackedValue & 0xff000000) == 0) continue;
								if (palette != null) {
									Color pcolor;
									if (palette.HasReplacementColour(color, out pcolor)) color = pcolor;
								}
								int tgt = x + indexL;
								this._data[tgt] = color;
							}
						}
					}
				}
			}

			/// <summary>
			/// Builds vertices from the grid and returns null when there are none, disposing the
			/// empty drawable. The result is translated by half the grid width on X and Z (-1.5 for
			/// 48), none on Y, plus the bias divided by 16.
			/// </summary>
			public Drawable BuildCenteredDrawables(Vector3F bias) {
				var vox = new VoxelObject(_dimensions, Vector3I.Zero, Vector3I.Zero, _dimensions, _data, false);
				Vector3F shift = _dimensions.ToVector3F() * -0.03125f;
				shift.Y = 0.0f;
				shift += (bias / 16f);
				CompactVertexDrawable drawable = vox.BuildVertices();
				vox.Dispose();
				if (drawable == null) return null;
				if (drawable.VerticesCount == 0) {
					drawable.Dispose();
					return null;
				}
				if (shift == Vector3F.Zero) return drawable;
				return drawable.Translate(shift).CompressMatrix();
			}
		}
		/// <summary>
		/// Plain data: a design paired with an icon identifier.
		/// </summary>
		public class Preset {
			public CharacterDesign Design;
			public string Icon;

		}
	}
}
