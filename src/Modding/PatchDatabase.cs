/*
 * Loads patch definitions, groups them by the file they target and merges them into that file's
 * blob on request. It also tracks installed mods from manifests, forwards lifecycle and permission
 * calls to the loaded mod hooks, and turns content file paths into error lead text.
 * PatchDatabase.Initialize must run before PatchFile; it parses patch files on the worker in
 * parallel but gathers the results in submission order. ContentBuildException asks
 * GameContext.ModdingController for the mod name, link and lead text of a failing file, and those
 * lookups need InitilizeModFiles to have filled the manifest table first. Every hook-forwarding
 * method calls hooks in list order, stops at the first exception and rethrows it wrapped with the
 * hook's type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Modding {
	/// <summary>
	/// Holds every loaded patch keyed by the path of the file it targets; each list is sorted with
	/// PatchDefinition.CompareTo once loading ends, which fixes the order PatchFile applies them
	/// in.
	/// </summary>
	public sealed class PatchDatabase {
		private readonly Dictionary<string, List<PatchDefinition>> _patches = new Dictionary<string, List<PatchDefinition>>();

		/// <summary>
		/// Rebuilds the database from scratch: old definitions are disposed, each .patch file found
		/// in the asset bundles is parsed on the worker, results are grouped by target, optionally
		/// validated, then each group is sorted. With validate set, a patch aimed at a manifest
		/// file throws ContentBuildException and missing targets are logged as warnings.
		/// </summary>
		public void Initialize(bool validate) {
			ClearDefinitions();

			var filepaths = GameContext.AssetBundleManager.FindByExtension(".patch");
			var tasks = new List<Future<PatchDefinition>>();
			foreach(var file in filepaths) {
				// Copies the loop variable so each job closure reads its own path.
				var fileCapture = file;
				tasks.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(
							GameContext.Resources,
							fileCapture);
						// The definition keeps a Clone() of the patch sub-blob, and the loaded
						// file blob is deallocated right after construction.
						var ret = new PatchDefinition(blob, fileCapture);
						Blob.Deallocate(ref blob);
						return ret;
					}
					catch(Exception e) {
						// A parse failure is rethrown with the patch file path so
						// ContentBuildException can name the mod that owns it.
						throw new ContentBuildException("Exception while reading patch: ", fileCapture, e);
					}
				}));
			}

			// Results are gathered in submission order, pumping the worker while each future is
			// pending; the dictionary is only written here on the calling thread, never inside the
			// jobs.
			foreach(var future in tasks) {
				GameContext.Worker.PumpWhileWaiting(future);
				var patchDefinition = future.Result();
				var patchFilepath = patchDefinition.PatchFilePath;
				if(_patches.ContainsKey(patchFilepath)) {
					_patches[patchFilepath].Add(patchDefinition);
				}
				else {
					// The manifest check runs only when a target is first seen; later patches for
					// the same target share that key, so they would already have passed it.
					if(validate && patchDefinition.PatchFilePath.EndsWith(Constants.ManifestFileExtension))
						throw new ContentBuildException("Cannot patch .manifest files. Caused by: ", patchDefinition.FilePath);
					_patches.Add(patchFilepath, new List<PatchDefinition>());
					_patches[patchFilepath].Add(patchDefinition);
				}
			}
			// Validation only logs warnings, so running it before the sort does not change the
			// result.
			if(validate)
				ValidatePatchFiles();

			// Sorting puts higher Priority first, with ties broken by patch file path; e.g.
			// x.patch at 0, b.patch at 10 and a.patch at 10 end up as a.patch, b.patch, x.patch.
			foreach(var listPatchDefinitionses in _patches) {
				listPatchDefinitionses.Value.Sort();
			}
		}

		/// <summary>
		/// Merges every patch aimed at filepath into baseBlob in place, in sorted order; a path
		/// with no patches leaves the blob untouched, and each definition may still skip itself on
		/// its file conditions.
		/// </summary>
		public void PatchFile(string filepath, Blob baseBlob) {
			List<PatchDefinition> patchDefinitionses;
			if(!_patches.TryGetValue(filepath, out patchDefinitionses))
				return;
			
			foreach(var patchDefinition in patchDefinitionses)
				patchDefinition.ApplyPatch(baseBlob);
		}

		/// <summary>
		/// Logs a warning for each target path missing from the asset bundles, but only if at least
		/// one of its patches keeps fileCheck on; the break ensures a target is reported once. The
		/// fileCheck hint is logged once at the end if any warning was written.
		/// </summary>
		public void ValidatePatchFiles() {
			var file = false;
			foreach(var listPatchDefinitionses in _patches) {
				if(!GameContext.AssetBundleManager.ContainsResource(listPatchDefinitionses.Key)) {
					foreach(var definition in listPatchDefinitionses.Value) {
						if(definition.GiveWarning) {
							file = true;
							Logger.WriteLine("*Warning* " + listPatchDefinitionses.Key + " is a non-existant file. It cannot be patched.");
							break;
						}
					}
				}
			}
			if(file) Logger.WriteLine("You can use \"fileCheck\": false to turn off a warning for a file.");
		}

		/// <summary>
		/// Deallocates each definition's patch blob before dropping the lists, so Initialize can be
		/// called again and the previous set's blobs are released.
		/// </summary>
		public void ClearDefinitions() {
			foreach(var listPatchDefinitionses in _patches) {
				foreach(var item in listPatchDefinitionses.Value) {
					item.Dispose();
				}
			}
			_patches.Clear();
		}

		public void Dispose() {
			ClearDefinitions();
		}
	}

	/// <summary>
	/// One patch file: target path, priority, blob to merge, merge mode, warning flag and
	/// file-existence conditions. Each instance owns its Patch blob and must be disposed, which
	/// PatchDatabase.ClearDefinitions does.
	/// </summary>
	public class PatchDefinition : IComparable<PatchDefinition> {
		public string FilePath { get; private set; }
		public long Priority { get; private set; }
		public string PatchFilePath { get; private set; }
		public Blob Patch { get; private set; }
		public bool MergeLists { get; private set; }
		public bool GiveWarning { get; private set; }
		public string[] PatchIfFilesExists { get; private set; }
		public string[] PatchIfFilesDontExists { get; private set; }

		/// <summary>
		/// "file" names the target; priority defaults to 0, mergeLists and fileCheck default to
		/// true. The single-string and list forms of each condition key are merged into one set, so
		/// duplicates collapse; e.g. patchIfFileExists "a" with patchIfFilesExists ["a","b"] yields
		/// two entries.
		/// </summary>
		public PatchDefinition(Blob config, string file) {
			FilePath = file;
			PatchFilePath = config.GetString("file");
			Priority = config.GetLong("priority", 0);
			Patch = config.GetBlob("patch").Clone();
			MergeLists = config.GetBool("mergeLists", true);
			GiveWarning = config.GetBool("fileCheck", true);
			var exists = new HashSet<string>();
			if(config.Contains("patchIfFileExists"))
				exists.Add(config.GetString("patchIfFileExists"));
			if(config.Contains("patchIfFilesExists")) {
				foreach(var file1 in config.GetList("patchIfFilesExists"))
					exists.Add(file1.GetString());
			}
			PatchIfFilesExists = exists.ToArray();
			exists = new HashSet<string>();
			if(config.Contains("patchIfFileDontExist"))
				exists.Add(config.GetString("patchIfFileDontExist"));
			if(config.Contains("patchIfFilesDontExist")) {
				foreach(var file1 in config.GetList("patchIfFilesDontExist"))
					exists.Add(file1.GetString());
			}
			PatchIfFilesDontExists = exists.ToArray();
		}

		/// <summary>
		/// Skips the merge if any file in PatchIfFilesDontExists is present, or if any file in
		/// PatchIfFilesExists is absent; empty condition arrays impose nothing. Only when both
		/// checks pass is Patch merged into original, with MergeLists passed through.
		/// </summary>
		public void ApplyPatch(Blob original) {
			if(!(PatchIfFilesDontExists.IsNullOrEmpty())) {
				foreach(var file in PatchIfFilesDontExists) {
					if(GameContext.AssetBundleManager.ContainsResource(file))
						return;
				}
			}
			if(!(PatchIfFilesExists.IsNullOrEmpty())) {
				foreach(var file in PatchIfFilesExists) {
					if(!GameContext.AssetBundleManager.ContainsResource(file))
						return;
				}
			}
			original.MergeFrom(Patch, MergeLists);
		}

		/// <summary>
		/// Compares Priority in reverse so larger values sort earlier; e.g. this at 5 against other
		/// at 2 gives 2.CompareTo(5) = -1, placing this first. Equal priorities fall back to the
		/// patch file path under invariant culture, and a null other sorts before this one.
		/// </summary>
		public int CompareTo(PatchDefinition other) {
			if(other == null) return 1;
			var c = other.Priority.CompareTo(Priority);
			return c == 0 ? string.Compare(FilePath, other.FilePath, StringComparison.InvariantCulture) : c;
		}

		/// <summary>
		/// Deallocate takes a ref, so the property is copied to a local first; Patch is then set to
		/// null.
		/// </summary>
		public void Dispose() {
			var patch = Patch;
			Blob.Deallocate(ref patch);
			Patch = null;
		}
	}

	/// <summary>
	/// Exception for content load failures that also records the owning mod's name and link for the
	/// failing file. Without a ModdingController, Mod is empty and Link falls back to the file
	/// path.
	/// </summary>
	public class ContentBuildException : Exception {
		public string Link;
		public string Mod;
		private readonly string _leadText = "";

		/// <summary>
		/// This form never sets _leadText, so its Message carries no lead text.
		/// </summary>
		public ContentBuildException(string message, string file) : base(message + file) {
			if(GameContext.ModdingController == null) {
				Mod = "";
				Link = file ?? "";
			} else {
				Mod = GameContext.ModdingController.GetModForFile(file ?? "") ?? "";
				Link = GameContext.ModdingController.GetModLinkForFile(file ?? "") ?? "";
			}
		}

		/// <summary>
		/// Here the lead text comes from ModdingController.TranslateContentBuildError, or is the
		/// bare file path when no controller exists; a null file is treated as an empty string
		/// throughout.
		/// </summary>
		public ContentBuildException(string message, string file, Exception innerException) : base(message + file, innerException) {
			if(GameContext.ModdingController == null) {
				Mod = "";
				Link = file ?? "";
				_leadText = file ?? "";
			} else {
				Mod = GameContext.ModdingController.GetModForFile(file ?? "") ?? "";
				Link = GameContext.ModdingController.GetModLinkForFile(file ?? "") ?? "";
				_leadText = GameContext.ModdingController.TranslateContentBuildError(file ?? "") ?? "";
			}
		}

		/// <summary>
		/// Builds lead text, then the base message (text plus file), then each nested inner
		/// exception message on its own line. The builder starts with one line break, so with a
		/// two-character line break a length above two means at least one inner message was added.
		/// </summary>
		public override string Message {
			get {
				var strBld = new System.Text.StringBuilder();
				strBld.AppendLine();
				for(var ex = InnerException; ex != null; ex = ex.InnerException) {
					strBld.AppendLine(ex.Message);
				}
				return strBld.Length > 2 ? _leadText + base.Message + strBld : _leadText + base.Message;
			}
		}
	}

	/// <summary>
	/// Pairs a loaded hook with the short type name used to label its exceptions.
	/// </summary>
	internal class ModHookInstance {
		public string Code;
		public IModHookV4 ModHookV4;

		public ModHookInstance(string code, IModHookV4 instance) {
			Code = code;
			ModHookV4 = instance;
		}
	}

	/// <summary>
	/// Owns the mod manifest table and the list of loaded hooks, and exposes one forwarding method
	/// per hook callback.
	/// </summary>
	public class ModdingController {
		/// <summary>
		/// Manifest data for one mod; WorkShopID is fileId as text, or "NA" when fileId is missing,
		/// zero or negative.
		/// </summary>
		private class ModFile {
			public string Path;
			public string ModName;
			public string WorkShopID;

			public ModFile(string path, Blob config) {
				Path = path;
				ModName = config.GetString("name");
				var fileId = config.GetLong("fileId", 0);
				WorkShopID = fileId > 0 ? fileId.ToString() : "NA";
			}
		}

		/// <summary>
		/// Keyed by manifest path without its extension; stays null until InitilizeModFiles runs,
		/// and the lookup methods below need it set.
		/// </summary>
		private Dictionary<string, ModFile> _mods;

		/// <summary>
		/// Replaces the manifest table: each manifest found is parsed on the worker, then added in
		/// submission order.
		/// </summary>
		public void InitilizeModFiles() {
			_mods = new Dictionary<string, ModFile>();
			var files = GameContext.AssetBundleManager.FindByExtension(Constants.ManifestFileExtension);
			var tasks = new List<Future<ModFile>>();
			foreach(var file in files) {
				var fileCapture = file;
				tasks.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(
							GameContext.Resources,
							fileCapture);
						return new ModFile(fileCapture, blob);
					}
					catch(Exception e) {
						throw new ContentBuildException("Exception while parsing manifest file: ", fileCapture, e);
					}
				}));
			}
			foreach(var future in tasks) {
				var modFile=future.Result();
				// Remove drops the last nine characters, the length of ".manifest", so
				// "mods/foo.manifest" becomes key "mods/foo", matching the key the lookups build
				// from a path's first two segments. Dictionary.Add throws if two manifests produce
				// the same key.
				_mods.Add(modFile.Path.Remove(modFile.Path.Length - 9), modFile);
			}
		}
		/// <summary>
		/// Filled only by GameContextInitializeInit; before that the forwarding methods loop over
		/// nothing and the Can* checks return true.
		/// </summary>
		private List<ModHookInstance> _modHooks = new List<ModHookInstance>();

		/// <summary>
		/// Re-creates the hook list from the IModHookV4 instances Loader returns, naming each by
		/// its type name, then calls each hook's init in that order. Clearing first keeps a
		/// repeated call from adding the same hooks twice.
		/// </summary>
		public void GameContextInitializeInit() {
			_modHooks.Clear();
			foreach(var item in Loader.Instance<IModHookV4>()) {
				_modHooks.Add(new ModHookInstance(item.GetType().Name, item));
			}
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextInitializeInit();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		/// <summary>
		/// Calls each hook in list order and stops at the first failure, rethrowing it wrapped with
		/// the hook's name, so later hooks are not called.
		/// </summary>
		public void GameContextInitializeBefore() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextInitializeBefore();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		public void GameContextInitializeAfter() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextInitializeAfter();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		public void GameContextDeinitialize() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextDeinitialize();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		public void GameContextReloadBefore() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextReloadBefore();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		public void GameContextReloadAfter() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.GameContextReloadAfter();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		/// <summary>
		/// Disposes hooks in order, then empties the list; if a hook throws, the exception leaves
		/// before the clear, so the list keeps all its entries.
		/// </summary>
		public void Dispose() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.Dispose();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
			_modHooks.Clear();
		}

		/// <summary>
		/// Client callbacks skip entries whose hook is null, while the game-context callbacks above
		/// make no such check.
		/// </summary>
		public void ClientContextInitializeBefore() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.ClientContextInitializeBefore();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void ClientContextInitializeAfter() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.ClientContextInitializeAfter();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void ClientContextDeinitialize() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.ClientContextDeinitialize();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void ClientContextReloadBefore() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.ClientContextReloadBefore();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void ClientContextReloadAfter() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.ClientContextReloadAfter();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void CleanupOldSession() {
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						item.ModHookV4.CleanupOldSession();
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
		}

		public void UniverseUpdateBefore(Logic.Universe universe, Timestep step) {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.UniverseUpdateBefore(universe, step);
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		public void UniverseUpdateAfter() {
			foreach(var item in _modHooks) {
				try {
					item.ModHookV4.UniverseUpdateAfter();
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
		}

		/// <summary>
		/// Combines every hook's answer with AND, starting from true; &amp;= does not
		/// short-circuit, so each hook is still asked after one refuses. E.g. answers true, false,
		/// true give false after three calls, and no hooks give true.
		/// </summary>
		public bool CanPlaceTile(Logic.Entity entity, Vector3I location, Tiles.Tile tile, Items.TileAccessFlags accessFlags) {
			var canPlace = true;
			foreach(var item in _modHooks) {
				try {
					canPlace &= item.ModHookV4.CanPlaceTile(entity, location, tile, accessFlags);
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
			return canPlace;
		}

		/// <summary>
		/// Same AND over all hooks as CanPlaceTile, asking whether an existing tile may be
		/// replaced.
		/// </summary>
		public bool CanReplaceTile(Logic.Entity entity, Vector3I location, Tiles.Tile tile, Items.TileAccessFlags accessFlags) {
			var canPlace = true;
			foreach(var item in _modHooks) {
				try {
					canPlace &= item.ModHookV4.CanReplaceTile(entity, location, tile, accessFlags);
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
			return canPlace;
		}
		/// <summary>
		/// Same AND rule; false from any hook forbids the removal.
		/// </summary>
		public bool CanRemoveTile(Logic.Entity entity, Vector3I location, Items.TileAccessFlags accessFlags) {
			var canRemove = true;
			foreach(var item in _modHooks) {
				try {
					canRemove &= item.ModHookV4.CanRemoveTile(entity, location, accessFlags);
				}
				catch(Exception e) {
					throw new Exception("Exception in Mod " + item.Code, e);
				}
			}
			return canRemove;
		}

		/// <summary>
		/// AND over the hooks like CanPlaceTile, but entries with a null hook are skipped.
		/// </summary>
		public bool CanInteractWithTile(Logic.Entity entity, Vector3F location, Tiles.Tile tile) {
			var canDo = true;
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						canDo &= item.ModHookV4.CanInteractWithTile(entity, location, tile);
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
			return canDo;
		}
		public bool CanInteractWithEntity(Logic.Entity entity, Logic.Entity lookingAtEntity) {
			var canDo = true;
			foreach(var item in _modHooks)
				if(item.ModHookV4 != null) {
					try {
						canDo &= item.ModHookV4.CanInteractWithEntity(entity, lookingAtEntity);
					}
					catch(Exception e) {
						throw new Exception("Exception in Mod " + item.Code, e);
					}
				}
			return canDo;
		}

		/// <summary>
		/// Builds one line listing manifest mods with workshop id and name, then *.mod files in the
		/// current directory, then folder names under contentPath/mods, and gives it to Logger both
		/// as mod context and as a log line. Nothing is logged if InitilizeModFiles has not run,
		/// and each section header appears only when that section has entries.
		/// </summary>
		public void LogMods(string contentPath) {
			var modString = new System.Text.StringBuilder();
			if(_mods == null) return;
			if(_mods.Any()) modString.Append("Installed Mods list:");
			foreach(var items in _mods) {
				modString.Append("Workshop ID : " + items.Value.WorkShopID + ". Mod Name: " + items.Value.ModName + ". ");
			}
			var modDlls = PathFacade.DirectoryGetFiles(PathFacade.EnvironmentCurrentDirectory, "*.mod", System.IO.SearchOption.TopDirectoryOnly);
			if(modDlls.Length > 0) modString.Append("Installed DLLs:");
			foreach(var modDll in modDlls) {
				modString.Append(PathFacade.GetFileName(modDll) + ". ");
			}
			if(!contentPath.IsNullOrEmpty()) {
				var dirs = PathFacade.DirectoryGetDirectories(PathFacade.Combine(contentPath, "mods"), "*", System.IO.SearchOption.TopDirectoryOnly);
				if(dirs.Length > 0) modString.Append("Mod Directories:");
				foreach(var dir in dirs) {
					modString.Append(PathFacade.GetFileName(dir) + ". ");
				}
			}
			Logger.ChangeModContextDesciptor(modString.ToString());
			Logger.WriteLine(modString.ToString());
		}

		/// <summary>
		/// Returns the lead text placed before a content error message. Paths starting with
		/// "dornenor" are treated as base game content.
		/// </summary>
		public string TranslateContentBuildError(string file) {
			// Checks run in order: base-game prefix, manifest suffix, too few path segments, known
			// mod, then the folder fallback. E.g. "mods/foo/items/a.item" looks up "mods/foo"; if
			// no manifest matched, the text names folder "foo".
			if(file.StartsWith("dornenor")) return "Dornenor Content Build Error.\nReason:\n";
			if(file.EndsWith(".manifest")) {
				return "Modded Content Build Error.\nCaused by: " + System.IO.Path.GetFileNameWithoutExtension(file) + ". Failed to read manifest.";
			}
			var split = file.Split(new[] {'/'});
			if(split.Length < 2)
				return "Unknown Modded Content Build Error.\nReason:\n";
			ModFile modFile;
			if(_mods.TryGetValue(split[0] + "/" + split[1], out modFile)) {
				// The workshop link is added only when the manifest gave a positive fileId.
				if(modFile.WorkShopID != "NA")
					return "Modded Content Build Error.\nCaused by: " + modFile.ModName + " at workshop url " + " https://steamcommunity.com/sharedfiles/filedetails/?id=" + modFile.WorkShopID + ".\nReason:\n";
				return "Modded Content Build Error.\nCaused by: " + modFile.ModName + ".\nReason:\n";
			}
			return "Modded Content Build Error.\nCaused by files in folder: " + split[1] + ".\nReason:\n";
		}

		/// <summary>
		/// Mod name for a path, found by the same two-segment key; empty for base-game paths, short
		/// paths and unknown mods.
		/// </summary>
		public string GetModForFile(string file) {
			if(file.StartsWith("dornenor")) return "";
			var split = file.Split(new[] {'/'});
			if(split.Length < 2) return "";
			ModFile modFile;
			if(_mods.TryGetValue(split[0] + "/" + split[1], out modFile)) {
				return modFile.ModName;
			}
			return "";
		}

		/// <summary>
		/// Workshop link for the mod owning a path; empty when the mod is unknown or has no
		/// workshop id.
		/// </summary>
		public string GetModLinkForFile(string file) {
			if(file.StartsWith("dornenor")) return "";
			var split = file.Split(new[] {'/'});
			if(split.Length < 2) return "";
			ModFile modFile;
			if(_mods.TryGetValue(split[0] + "/" + split[1], out modFile)) {
				if(modFile.WorkShopID != "NA")
					return "https://steamcommunity.com/sharedfiles/filedetails/?id=" + modFile.WorkShopID;
			}
			return "";
		}
	}
}
