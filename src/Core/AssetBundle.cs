/*
 * Indexes a directory of asset files by content hash. Scan walks the tree, hashes each kept file
 * with SHA-256, and folds the per-file hashes into one bundle hash. FromBlob rebuilds the same
 * index from a stored blob, and WriteBlob or ToBlob write it back. Each entry has a canonical
 * relative path, an optional storage path and a physical path that starts unresolved. One of the
 * Resolve methods must fill the physical paths before ResolveFile can return them, while Diff,
 * Matches and the lookups read the shared entries by path or hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Plukit.Base;
using Plukit.Base.Crypto;
using StreamExtensions = Plukit.Base.StreamExtensions;

namespace Dornenor.Core {
    /// <summary>
    /// The set of paths and hashes is fixed at construction; only each Entry's storage and physical
    /// paths change later, and the same Entry objects are reachable through both the dictionary and
    /// the entry list.
    /// </summary>
    public sealed class AssetBundle {
       
        /// <summary>
        /// One file in the bundle; ResolveFile and the ResolveResource methods treat a null or
        /// empty PhysicalPath as unresolved.
        /// </summary>
        internal class Entry {
            public string CanonicalPath;
            public string StoragePath;
            public string DataHash;
            public string PhysicalPath;
        }

        private readonly string _bundleHash;
        /// <summary>
        /// Keyed by canonical path with case-insensitive ordinal comparison, so path lookups ignore
        /// case.
        /// </summary>
        internal readonly Dictionary<string, Entry> _fileHashes;
        /// <summary>
        /// Holds the same keys in ordinal order, which gives WriteBlob a stable output order.
        /// </summary>
        private readonly List<string> _sortedCanonicalPaths;
        private readonly List<Entry> _entries;
        private readonly string _path;

        /// <summary>
        /// Rebuilds the incoming dictionary with a case-insensitive comparer keyed by each entry's
        /// CanonicalPath, so two paths that differ only in case make Add throw.
        /// </summary>
        private AssetBundle(string path, Dictionary<string, Entry> fileHashes, string bundleHash) {
            _path = path;
            _fileHashes = new Dictionary<string, Entry>(fileHashes.Count, StringComparer.OrdinalIgnoreCase);
            _entries = new List<Entry>(fileHashes.Count);
            _sortedCanonicalPaths = new List<string>(fileHashes.Count);
            foreach (KeyValuePair<string, Entry> pair in fileHashes) {
                Entry entry = pair.Value;
                _fileHashes.Add(entry.CanonicalPath, entry);
                _sortedCanonicalPaths.Add(entry.CanonicalPath);
                _entries.Add(entry);
            }
            _sortedCanonicalPaths.Sort(String.CompareOrdinal);
            _bundleHash = bundleHash;
        }

        /// <summary>
        /// Points every entry at _path combined with its storage path, or with its canonical path
        /// when the storage path is null, running the callback through the batched worker.
        /// </summary>
        public void ResolvePhysicalPaths() {
            GameContext.Worker.ForeachBatched(_entries, entry => {
                string storage = entry.StoragePath ?? entry.CanonicalPath;
                entry.PhysicalPath = PathFacade.GetFullPath(PathFacade.Combine(_path, storage));
            }, 0, 0, true);
        }

        /// <summary>
        /// Sets physical paths only for entries with a non-empty storage path; all other entries
        /// keep whatever physical path they already had.
        /// </summary>
        public void ResolvePhysicalPathsFromStoragePaths() {
            GameContext.Worker.ForeachBatched(_entries, entry => {
                string storage = entry.StoragePath;
                if (!storage.IsNullOrEmpty()) {
                    entry.PhysicalPath = PathFacade.GetFullPath(PathFacade.Combine(_path, storage));
                }
            }, 0, 0, true);
        }

        public static AssetBundle Scan(string path) {
            List<string> files = PathFacade.DirectoryEnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();
            // Drops the bundle file itself, backup, temp and merge leftovers, OS metadata files,
            // sync-tool copies and anything under a dot-prefixed path segment.
            files.RemoveAll(x => x.EndsWith("asset.bundle"));
            files.RemoveAll(x => x.EndsWith("~") || x.EndsWith(".bak") || x.EndsWith(".tmp") || x.EndsWith(".orig") || x.EndsWith(".old") || x.EndsWith(".new") || x.EndsWith(".deleteme"));
            files.RemoveAll(x => x.EndsWith(".DS_Store"));
            files.RemoveAll(x => x.EndsWith("Thumbs.db"));
            files.RemoveAll(x => x.Contains("conflicted copy"));
            files.RemoveAll(x => x.Contains("SyncToy"));
            files.RemoveAll(x => x.Contains("/."));
            
            // A file with a sibling named the same plus ".csr" is dropped and the sibling kept,
            // e.g. "a.png" goes when "a.png.csr" exists.
            HashSet<string> filesSet = new HashSet<string>(files);
            files.RemoveAll(x => filesSet.Contains(x + ".csr"));
            
            Dictionary<string, Entry> fileHashes = new Dictionary<string, Entry>();
            // Files are hashed in batches, and the lock around the shared dictionary serializes
            // the Add calls made from the callbacks.
            GameContext.Worker.ForeachBatched(files, file => {
                   string resolved;
                   try {
                       using (FileStream input = File.OpenRead(file)) {
                           resolved = Hash(input);
                       }
                   }
                   catch (IOException ex) {
                       // FileUtil may swap an in-use IOException for an annotated one; when it
                       // returns the same exception, the original is rethrown with its stack
                       // intact.
                       IOException localized = FileUtil.AnnotateInUseIOException(file, ex);
                       if (localized == ex) {
                           throw;
                       }
                       throw localized;
                   }
                   lock (fileHashes) {
                       // Paths and hashes are interned so equal strings share one instance.
                       Entry entry = new Entry {
                                                                                 CanonicalPath = String.Intern(path.MakePathRelative(file)),
                                                                                 StoragePath = null,
                                                                                 DataHash = String.Intern(resolved),
                                                                                 PhysicalPath = null
                                                                             };
                       fileHashes.Add(entry.CanonicalPath, entry);
                   }
               }, 0, 0, true);
            
            // Only the data hashes, written in ordinal path order, feed the bundle hash, so trees
            // with the same contents in the same sorted order get the same value.
            List<string> paths = fileHashes.Keys.ToList();
            paths.Sort(String.CompareOrdinal);
            string bundleHash;
            using (MemoryStream bundled = new MemoryStream()) {
                foreach (string p in paths) {
                    StreamExtensions.WriteString((Stream)bundled, fileHashes[p].DataHash);
                }
                // Hash(MemoryStream) hashes from the current position to the end, so the stream is
                // rewound to cover every written byte.
                bundled.Seek(0, SeekOrigin.Begin);
                bundleHash = Hash(bundled);
            }
            
            AssetBundle bundle = new AssetBundle(path, fileHashes, bundleHash);
            return bundle;
        }

        /// <summary>
        /// Uses the stored bundle hash instead of recomputing it; a missing "storage" key gives a
        /// null storage path, and a repeated "file" value makes Add throw.
        /// </summary>
        public static AssetBundle FromBlob(string path, Blob blob) {
            string bundleHash = blob.GetString("bundle");
            List<BlobEntry> files = blob.GetList("files");
            Dictionary<string, Entry> fileHashes = new Dictionary<string, Entry>(files.Count);
            foreach (BlobEntry fileEntry in files) {
                Blob fileBlob = fileEntry.Blob();
                Entry entry = new Entry {
                                                                          CanonicalPath = fileBlob.GetString("file"),
                                                                          DataHash = fileBlob.GetString("hash"),
                                                                          StoragePath = fileBlob.GetString("storage", null),
                                                                          PhysicalPath = null
                                                                      };
                fileHashes.Add(entry.CanonicalPath, entry);
            }

            return new AssetBundle(path, fileHashes, bundleHash);
        }

        /// <summary>
        /// Appends one list entry per file in ordinal path order under "files". A storage path is
        /// written only when requested, non-empty and different from the canonical path. FromBlob
        /// reads an absent one as null, and ResolvePhysicalPaths then falls back to the canonical
        /// path.
        /// </summary>
        public void WriteBlob(bool includeStoragePath, Blob result) {
            result.SetString("bundle", _bundleHash);
            List<BlobEntry> files = result.FetchList("files");
            foreach (string canonical in _sortedCanonicalPaths) {
                BlobEntry entry = BlobAllocator.ListEntry();
                Blob fileBlob = entry.Blob();
                Entry bundleEntry = _fileHashes[canonical];
                fileBlob.SetString("file", bundleEntry.CanonicalPath);
                fileBlob.SetString("hash", bundleEntry.DataHash);
                if (includeStoragePath) {
                    if (!bundleEntry.StoragePath.IsNullOrEmpty()) {
                        if (bundleEntry.CanonicalPath != bundleEntry.StoragePath) {
                            fileBlob.SetString("storage", bundleEntry.StoragePath);
                        }
                    }
                }
                files.Add(entry);
            }
        }
        
        public Blob ToBlob(bool includeStoragePath) {
            Blob result = BlobAllocator.Blob(true);
            WriteBlob(includeStoragePath, result);
            return result;
        }

        public string BundleHash() {
            return _bundleHash;
        }

        /// <summary>
        /// The lookup ignores case but, unlike ResolveFile, does not convert backslashes; a miss
        /// returns false with an empty hash.
        /// </summary>
        public bool TryGetFileHash(string file, out string hash) {
            Entry entry;
            bool result = _fileHashes.TryGetValue(file, out entry);
            if (result) {
                hash = entry.DataHash;
            } else {
                hash = String.Empty;
            }
            return result;
        }

        /// <summary>
        /// When Constants.IgnoreBundleOverrides is set, a loose file under _path wins even if the
        /// bundle does not list it. Otherwise backslashes become forward slashes before the lookup,
        /// and an unlisted file or an entry without a resolved physical path throws.
        /// </summary>
        public string ResolveFile(string file) {
            if (Constants.IgnoreBundleOverrides) {
                string testPath = PathFacade.Combine(_path, file);
                if (PathFacade.FileExists(testPath)) {
                    return testPath;
                }
            }
            Entry entry;
            if (_fileHashes.TryGetValue(file.Replace('\\', '/'), out entry)) {
                if (entry.PhysicalPath.IsNullOrEmpty()) {
                    throw new Exception("Unresolved asset path for " + entry.CanonicalPath);
                }
                return entry.PhysicalPath;
            } else {
                throw new Exception(Messages.AssetNotFound.FormatInvariantCulture(file));
            }
        }

        /// <summary>
        /// Follows the same lookup rules as ResolveFile but only reports presence, so it works
        /// before physical paths are resolved.
        /// </summary>
        public bool ContainsResource(string resource) {
            if (Constants.IgnoreBundleOverrides) {
                string testPath = PathFacade.Combine(_path, resource);
                if (PathFacade.FileExists(testPath)) {
                    return true;
                }
            }
            return _fileHashes.ContainsKey(resource.Replace('\\', '/'));
        }

        /// <summary>
        /// Returns, in no set order, every path that is present in only one bundle or whose data
        /// hashes differ.
        /// </summary>
        public IEnumerable<string> Diff(AssetBundle bundle) {
            HashSet<string> total = new HashSet<string>();
            total.AddAll(_fileHashes.Keys);
            total.AddAll(bundle._fileHashes.Keys);
            List<string> diff = new List<string>();
            foreach (string file in total) {
                Entry entryA;
                _fileHashes.TryGetValue(file, out entryA);
                Entry entryB;
                bundle._fileHashes.TryGetValue(file, out entryB);
                if (entryA == null || entryB == null || entryA.DataHash != entryB.DataHash) {
                    diff.Add(file);
                }
            }
            return diff;
        }

        /// <summary>
        /// Compares only the bundle hashes, which cover file contents in sorted path order.
        /// </summary>
        public bool Matches(AssetBundle bundle) {
            return _bundleHash == bundle._bundleHash;
        }

        /// <summary>
        /// Encodes the SHA-256 digest as base64 without "=" padding, then escapes 'z' as "za", '/'
        /// as "zb" and '+' as "zc", leaving only letters and digits. 'z' is replaced first so the
        /// inserted 'z's are not escaped again, e.g. "a/z" becomes "azbza".
        /// </summary>
        public static string Hash(Stream input) {
            FipsWorkaround.Apply();
            using (SHA256Managed sha256Managed = new SHA256Managed()) {
                byte[] resolved = sha256Managed.ComputeHash(input);
                string base64 = Convert.ToBase64String(resolved);
                return base64.Replace("=", "").Replace("z", "za").Replace("/", "zb").Replace("+", "zc");
            }
        }

        /// <summary>
        /// Hashes the bytes from the current position to the end straight from the underlying
        /// buffer, using the same encoding as the Stream overload; Scan's MemoryStream binds to
        /// this overload.
        /// </summary>
        public static string Hash(MemoryStream input) {
            FipsWorkaround.Apply();
            using (SHA256Managed sha256Managed = new SHA256Managed()) {
                // N.B. we can access the raw buffer, because we knows it's going to be a memory input stream.
                byte[] buffer = input.GetBuffer();
                int offset = (int)input.Seek(0, SeekOrigin.Current);
                int length = (int)StreamExtensions.Remainder(input);
                byte[] resolved = sha256Managed.ComputeHash(buffer, offset, length);
                string base64 = Convert.ToBase64String(resolved);
                return base64.Replace("=", "").Replace("z", "za").Replace("/", "zb").Replace("+", "zc");
            }
        }
        
        /// <summary>
        /// Matches the suffix case-sensitively over canonical paths and materializes the result
        /// into a list.
        /// </summary>
        public IEnumerable<string> FindByExtension(string extension) {
            return _fileHashes.Where(x => x.Key.EndsWith(extension)).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Entries with identical content share one key, and the first one enumerated supplies the
        /// path, which may still be null or empty if unresolved.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> HashToPhysicalPathMap() {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Entry> file in _fileHashes) {
                if (!result.ContainsKey(file.Value.DataHash)) {
                    result.Add(file.Value.DataHash, file.Value.PhysicalPath);
                }
            }
            return result;
        }

        /// <summary>
        /// Scans linearly and returns the first entry with that hash; it throws when none matches.
        /// </summary>
        public string GetCanonicalPathByHash(string hash) {
            foreach (KeyValuePair<string, Entry> entry in _fileHashes) {
                if (entry.Value.DataHash == hash) {
                    return entry.Value.CanonicalPath;
                }
            }
            throw new Exception("Hash not found in bundle.");
        }

        /// <summary>
        /// Fills every still-unresolved entry with this content hash, so duplicate files all get
        /// the same physical and storage paths; entries already resolved are left unchanged.
        /// </summary>
        public void ResolveResource(string hash, string storagePath, string physicalPath) {
            foreach (Entry entry in _entries) {
                if (entry.DataHash == hash) {
                    if (entry.PhysicalPath.IsNullOrEmpty()) {
                        entry.PhysicalPath = physicalPath;
                        entry.StoragePath = storagePath;
                    }
                }
            }
        }
        
        /// <summary>
        /// Empty strings count as unresolved in the IsNullOrEmpty checks of ResolveResource and
        /// ResolveResources, so those calls can fill the entries again.
        /// </summary>
        public void ResetStoragePaths() {
            foreach (Entry entry in _entries) {
                entry.PhysicalPath = "";
                entry.StoragePath = "";
			}
        }
        
        /// <summary>
        /// Fills unresolved entries from a hash-to-path map; entries whose hash is absent stay
        /// unresolved and make ResolveFile throw.
        /// </summary>
        public void ResolveResources(Dictionary<string, string> resourcesByHash) {
            foreach (Entry entry in _entries) {
                if (entry.PhysicalPath.IsNullOrEmpty()) {
                    string resource;
                    if (resourcesByHash.TryGetValue(entry.DataHash, out resource)) {
                        entry.PhysicalPath = resource;
                    }
                }
            }
        }
    }
}
