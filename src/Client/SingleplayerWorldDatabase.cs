/*
 * Builds and keeps an in-memory list of the singleplayer worlds found under the local content
 * directory, and offers copy, delete, rename, lock checks and default-name generation on top of
 * it. Initialize scans the root folder and each of its direct subfolders, skips any folder without
 * a universe settings file, and reads display fields from the server state JSON. The result is
 * sorted with the most recently played world first. CopyWorld and DeleteWorld change folders on
 * disk and then call Initialize to rebuild the list, while RenameWorld rewrites the state file and
 * replaces only the matching list entry. Lock checks take the lock and release it at once, so they
 * only reflect use at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Server;

namespace Dornenor.Client {
    public class SingleplayerWorldDatabase {
        /// <summary>
        /// Shared by every public method and rebuilt wholesale by Initialize; GetSingleplayerWorlds
        /// returns this same list instance, so callers see later rebuilds and edits.
        /// </summary>
        private readonly List<WorldDefinition> _worlds = new List<WorldDefinition>();
        private const string DefaultWorldNameCode = "singleplayer.defaultWorldName";

        public void Initialize() {
            // Clearing first lets Initialize run again after copy or delete without leaving
            // duplicate entries.
            _worlds.Clear();
            
            // The root folder is scanned along with its direct children; a world stored in the
            // root gets the empty storage name below.
            var directoryList = new List<string> {GameContext.ContentLoader.LocalContentDirectory};
            directoryList.AddRange(PathFacade.DirectoryGetDirectories(GameContext.ContentLoader.LocalContentDirectory, "*", SearchOption.TopDirectoryOnly));
            
            foreach (var directory in directoryList) {
                var info = new DirectoryInfo(directory);
                var name = info.Name;
                // The empty storage name makes Combine(localContent, "") resolve back to the root
                // folder, which is why DeleteWorld refuses an empty target.
                if (name == "LocalContent") name = "";
                
                var settingsFile = directory + PathFacade.DirectorySeparatorChar + Constants.UniverseSettingsFile + ".bsdb";
                var serverStateFile = directory + PathFacade.DirectorySeparatorChar + Constants.ServerStateFile;
                // Folders without the settings file are not treated as worlds and are left out of
                // the list entirely.
                if (!PathFacade.FileExists(settingsFile)) {
                    continue;
                }
                
                using (var stateStream = AtomicFile.ReadStream(serverStateFile, false)) {
                    if (stateStream.Length > 0) {
                        try {
                            var copiedBlob = BlobAllocator.Blob(true);
                            copiedBlob.LoadJsonStream(stateStream);
                            var lastPlayed = copiedBlob.GetString("lastPlayed", "");
                            var time = 0L;
                            
                            if (!lastPlayed.IsNullOrEmpty()) {
                                DateTime parsedTime;
                            
                                // Invariant culture is tried first, then current culture, both
                                // assuming UTC when no zone is given. If both fail, the error is
                                // logged and time stays 0, so that world sorts as if never played.
                                if (!DateTime.TryParse(lastPlayed, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out parsedTime)) {

                                    if (!DateTime.TryParse(lastPlayed, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out parsedTime)) {
                                        Logger.LogException(new Exception("Failed to parse 'lastPlayed': \"" + lastPlayed + "\""));
                                    } else {
                                        time = parsedTime.Ticks;
                                     }
                                } else {
                                    time = parsedTime.Ticks;   
                                }
                            }
                            
                            var playWithFriends = copiedBlob.GetBool("playWithFriends", false);
                            var dornenorNet = copiedBlob.GetBool("dornenorNet", false);
                            var creationDate = copiedBlob.GetString("worldCreationDate", "");
                            // The display name comes from the JSON while the storage is the folder
                            // name. A missing worldGenVersion falls back to "v0", and the stored
                            // day is narrowed from long to int.
                            var definition = new WorldDefinition(copiedBlob.GetString("name"), name, copiedBlob.GetBool("creative"), (int)copiedBlob.GetLong("day"), copiedBlob.GetString("worldGenVersion", "v0"), time, null, null, null, playWithFriends, dornenorNet, creationDate);
                            _worlds.Add(definition);
                            
                            Blob.Deallocate(ref copiedBlob);
                        } catch (Exception e) {
                            Logger.LogException(e);
                        }
                    } else {
                        // An empty state file still yields an entry, named after its folder, with
                        // day -1 and LastPlayed 0 so it sorts last.
                        var definition = new WorldDefinition(name, name, null, -1, null, 0, null, null, null, false, false, "");
                        _worlds.Add(definition);
                    }
                }
            }
            // Negating the ticks sorts in descending order. For example, ticks 900 and 500 become
            // keys -900 and -500, so 900 comes first, and entries with 0 end up last.
            _worlds.SortBy(x => -1L * x.LastPlayed);
        }
        
        public List<WorldDefinition> GetSingleplayerWorlds() {
            return _worlds;
        }

        /// <summary>
        /// Only listed worlds are checked, so a folder skipped by Initialize (no settings file)
        /// reports as unused here although WorldExists finds it.
        /// </summary>
        public bool StorageInUse(string storage) {
            foreach (var world in _worlds) {
                if (world.Storage == storage) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing source folder throws, while an existing target returns false without touching
        /// disk.
        /// </summary>
        public bool CopyWorld(string sourceStorage, string targetStorage) {
            var localContent = GameContext.ContentLoader.LocalContentDirectory;
            var sourceFolder = PathFacade.Combine(localContent, sourceStorage);
            
            if (!PathFacade.DirectoryExists(sourceFolder)) {
                throw new Exception();
            }
            var targetFolder = PathFacade.Combine(localContent, targetStorage);
            if (PathFacade.DirectoryExists(targetFolder)) {
                Logger.WriteLine("Looks like storage: '" + targetFolder + "' already exists, cannot copy.");
                return false;
            }
            
            // The lock is taken only to prove no other holder has it and is released straight
            // away; the copy itself runs without holding it.
            var lockFile = new LockFile(PathFacade.Combine(sourceFolder, "lockfile.txt"));
            
            if (!lockFile.TryLock()) {
                Logger.WriteLine("Looks like storage: '" + sourceFolder + "' is still in use, cannot copy.");
                return false;
            }
            lockFile.Unlock();
            
            PathFacade.CreateDirectory(targetFolder);
            
            var sourceinfo = new DirectoryInfo(sourceFolder);
            // Only files directly in the source folder are copied; subfolders are not recreated in
            // the target.
            foreach (var file in sourceinfo.GetFiles())
            {
                file.CopyTo(PathFacade.Combine(targetFolder, file.Name));
            }

            // Rebuilding makes the copy appear in the list. It carries the same stored name as the
            // source, so only the storage differs.
            Initialize();
            return true;
        }

        public bool WorldExists(string storage) {
            var localContent = GameContext.ContentLoader.LocalContentDirectory;
            var currentFolder = PathFacade.Combine(localContent, storage);
            return PathFacade.DirectoryExists(currentFolder);
        }

        public bool DeleteWorld(string target) {
            if (target.IsNullOrEmpty()) {
                // An empty target would combine to the whole local content root, so it is rejected
                // before anything is deleted.
                throw new Exception("Attempting to delete all of localcontent. This is bad.");
            }
            var localContent = GameContext.ContentLoader.LocalContentDirectory;
            var targetFolder = PathFacade.Combine(localContent, target);
            // The lock check runs only when the folder exists. A missing folder still goes on to
            // the delete call and returns true.
            if (PathFacade.DirectoryExists(targetFolder)) {
                var lockFile = new LockFile(PathFacade.Combine(targetFolder, "lockfile.txt"));

                if (!lockFile.TryLock()) {
                    Logger.WriteLine("Looks like storage: '" + target + "' is still in use, cannot delete.");
                    return false;
                }
                lockFile.Unlock();
            }

            AtomicFile.DeleteDirectoryAndContents(targetFolder);
            
            Initialize();
            return true;
        }

        /// <summary>
        /// Example: the translation "My World" becomes "My_World_"; storages "My_World_3" and
        /// "My_World_12x" yield 3 and 12, giving "My World 13". Contains is used rather than a
        /// prefix check, so "Old_My_World_2" also counts.
        /// </summary>
        public string GetNextDefaultWorldName() {
            var defaultName = ClientContext.LanguageDatabase.GetTranslationString(DefaultWorldNameCode);
            var standardized = defaultName.Replace(' ', '_');
            standardized += "_";
            
            var highestMatch = 0;
            foreach (var world in _worlds) {
                var storageName = world.Storage;
                if (storageName.Contains(standardized)) {
                    var justNumbers = storageName.Replace(standardized, "");
                    
                    // Keeps only the run of digits at the start of what remains, so trailing text
                    // after the number is ignored.
                    for (var i = 0; i < justNumbers.Length; i++) {
                        if (!Char.IsDigit(justNumbers[i])) {
                            justNumbers = justNumbers.Substring(0, i);
                            break;
                        }
                    }

                    if (justNumbers.Length <= 0) {
                        continue;
                    }

                    int number;
				    if (Int32.TryParse(justNumbers, out number)) {
                        if (number > highestMatch) {
                            highestMatch = number;
                        }
                    }
                }
            }

            return defaultName + " " + (highestMatch + 1);
        }
        
        /// <summary>
        /// Returns true only when the folder exists and its lock cannot be taken. A null or empty
        /// storage and a missing folder both report unlocked.
        /// </summary>
        public bool StorageIsLockedWithLockFile(string storage) {
            if (storage.IsNullOrEmpty()) {
                return false;
            }
            
            var localContent = GameContext.ContentLoader.LocalContentDirectory;
            var targetFolder = PathFacade.Combine(localContent, storage);
            
            if (!PathFacade.DirectoryExists(targetFolder)) {
                return false;
            }
            var lockFile = new LockFile(PathFacade.Combine(targetFolder, "lockfile.txt"));

            if (!lockFile.TryLock()) {
                return true;
            }
            lockFile.Unlock();
            return false;
        }

        /// <summary>
        /// On a storage match, idx is that entry's index, whether or not the rename succeeds. If an
        /// exception is caught, the loop moves on, and with no later match idx ends as 0.
        /// </summary>
        public bool RenameWorld(string storage, string newName, out int idx) {
            for (var i = 0; i < _worlds.Count; i++) {
                idx = i;
                var world = _worlds[i];
                if (world.Storage != storage) {
                    continue;
                }

                var localContent = GameContext.ContentLoader.LocalContentDirectory;
                var targetFolderPath = PathFacade.GetFullPath(PathFacade.Combine(localContent, storage));
                
                var settingsFile = targetFolderPath + PathFacade.DirectorySeparatorChar + Constants.UniverseSettingsFile + ".bsdb";
                if (!PathFacade.FileExists(settingsFile)) {
                    return false;
                }
                
                var serverStateFile = targetFolderPath + PathFacade.DirectorySeparatorChar + Constants.ServerStateFile;
                var copiedBlob = BlobAllocator.Blob(true);
                try {
                    // An empty state file counts as a failed rename; the finally block still
                    // releases the blob.
                    using (var stateStream = AtomicFile.ReadStream(serverStateFile, false)) {
                        if (stateStream.Length > 0) {
                            copiedBlob.LoadJsonStream(stateStream);
                        } else {
                            return false;
                        }
                    }
                    // Only the name field changes; every other JSON field is written back as it
                    // was loaded, through an atomic write.
                    copiedBlob.SetString("name", newName);
						
                    using (var memoryStream = new MemoryStream()) {
                        copiedBlob.SaveJsonStream(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        AtomicFile.WriteStream(serverStateFile, memoryStream);
                    }

                    // The cached entry is rebuilt with the new name and all other fields copied,
                    // so no rescan is needed.
                    _worlds[i] = new WorldDefinition(newName, world.Storage, world.CreativeMode, world.Day, world.WorldGenVersion, world.LastPlayed, world.Seed, world.WorldSize, world.FarmCount, world.PlayWithFriends, world.DornenorNet, world.CreationDate);
                    return true;
                } catch (Exception e) {
                    Logger.LogException(e);
                } finally {
                    Blob.Deallocate(ref copiedBlob);
                }
            }

            idx = 0;
            return false;
        }
    }
}
