/*
 * Keeps a set of asset bundles keyed by bundle hash, one of them active and answering resource
 * lookups, plus a shared map from resource data hash to a stored file path. Initialize must run
 * first: it rebuilds or reads the root descriptor asset.bundle, merges stored bundles from
 * bundles.config, fills the hash-to-path map and picks the active bundle. RegisterBundle and
 * RegisterResource then add bundles and uploaded files, saving them through StoreBundlesConfig
 * into the BundleContent directory. GetStreamByHash reads a stored resource back and checks its
 * hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Core
{
	public sealed class AssetBundleManager
	{
		private readonly string _bundleDirectory;

		/// <summary>
		/// Bundle hash to bundle; after LoadBundles it always holds the primary bundle.
		/// </summary>
		private readonly Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

		/// <summary>
		/// Data hash to physical path; rebuilt by LoadBundles, extended by RegisterResource and
		/// passed to bundles so they can resolve their entries.
		/// </summary>
		private readonly Dictionary<string, string> _resourcesByHash = new Dictionary<string, string>();

		private readonly string _rootDirectory;

		/// <summary>
		/// Active bundle used by the lookup methods below; null until Initialize has run.
		/// </summary>
		private AssetBundle _assetBundle;

		/// <summary>
		/// Set only when Constants.IgnoreBundleOverrides is true; ActiveBundleHash then reports it
		/// while _assetBundle stays unchanged.
		/// </summary>
		private string _bundleOverride;

		/// <summary>
		/// Remembered so a later LoadBundles reselects the same bundle if it still exists.
		/// </summary>
		private string _explicitlyActivatedBundle;

		public AssetBundleManager(string path)
		{
			_rootDirectory = path;
			// A sibling folder of the root, e.g. root "/game/data" gives "/game/BundleContent/".
			_bundleDirectory = PathFacade.GetFullPath(PathFacade.Combine(path, "../BundleContent/"));
			PathFacade.CreateDirectory(_bundleDirectory);
		}

		public void Initialize(bool revalidate)
		{
			LoadBundles(revalidate);
		}

		private void LoadBundles(bool revalidate)
		{
			// Clearing both maps lets Initialize be called again to rebuild all state from disk.
			_bundles.Clear();
			_resourcesByHash.Clear();

			var primaryBundleHash = string.Empty;
			if (_explicitlyActivatedBundle != null) primaryBundleHash = _explicitlyActivatedBundle;

			var primaryBundlePath = PathFacade.GetFullPath(PathFacade.Combine(_rootDirectory, "asset.bundle"));
			AssetBundle primaryBundle;
			// With revalidate the root descriptor is rebuilt from the root directory and written
			// to asset.bundle; otherwise the existing asset.bundle is read back.
			if (revalidate)
			{
				primaryBundle = AssetBundle.Scan(_rootDirectory);

				using (var reusableMemoryStream = new MemoryStream())
				{
					var primaryBundleBlob = primaryBundle.ToBlob(true);
					primaryBundleBlob.SaveJsonStream(reusableMemoryStream);
					Blob.Deallocate(ref primaryBundleBlob);
					reusableMemoryStream.Flip();
					AtomicFile.WriteStream(primaryBundlePath, reusableMemoryStream);
				}
			}
			else
			{
				var primaryBundleBlob = BlobAllocator.Blob(true);
				using (var reusableMemoryStream = AtomicFile.ReadStream(primaryBundlePath, true))
				{
					primaryBundleBlob.LoadJsonStream(reusableMemoryStream);
				}

				primaryBundleBlob.InternalizeStrings();
				primaryBundle = AssetBundle.FromBlob(_rootDirectory, primaryBundleBlob);
				Blob.Deallocate(ref primaryBundleBlob);
			}

			primaryBundle.ResolvePhysicalPaths();
			_bundles.Add(primaryBundle.BundleHash(), primaryBundle);

			var bundlesConfigPath = PathFacade.Combine(_bundleDirectory, "bundles.config");
			if (PathFacade.FileExists(bundlesConfigPath))
			{
				var bundlesConfigBlob = BlobAllocator.Blob(true);
				using (var reusableMemoryStream = AtomicFile.ReadStream(bundlesConfigPath, true))
				{
					bundlesConfigBlob.LoadJsonStream(reusableMemoryStream);
				}

				bundlesConfigBlob.InternalizeStrings();
				var bundleConfigVersion = bundlesConfigBlob.GetString("version", "bundles1");

				// A missing version defaults to "bundles1", whose stored bundles are ignored; only
				// the primary bundle is then loaded.
				if (bundleConfigVersion == "bundles2")
					foreach (var bundleBlob in bundlesConfigBlob.FetchList("bundles"))
					{
						var storedBundle = AssetBundle.FromBlob(_rootDirectory, bundleBlob.Blob());
						storedBundle.ResolvePhysicalPathsFromStoragePaths();
						// Keeps the freshly loaded primary descriptor instead of its stored copy.
						if (storedBundle.BundleHash() == primaryBundle.BundleHash()) continue;
						_bundles[storedBundle.BundleHash()] = storedBundle;
					}
				Blob.Deallocate(ref bundlesConfigBlob);
			}

			foreach (var bundlePairs in primaryBundle.HashToPhysicalPathMap())
			{
				// Every primary entry must have a physical path; an empty one aborts loading.
				if (bundlePairs.Value.IsNullOrEmpty()) throw new Exception();
				_resourcesByHash[bundlePairs.Key] = bundlePairs.Value;
			}

			// Other bundles add only non-empty paths and may overwrite primary entries for the
			// same data hash.
			foreach (var pair in _bundles)
			{
				if (ReferenceEquals(pair.Value, primaryBundle)) continue;
				foreach (var bundlePairs in pair.Value.HashToPhysicalPathMap())
					if (!bundlePairs.Value.IsNullOrEmpty())
						_resourcesByHash[bundlePairs.Key] = bundlePairs.Value;
			}

			// Runs after the map is complete so each stored bundle can resolve resources supplied
			// by the primary or by any other bundle.
			foreach (var pair in _bundles)
			{
				if (ReferenceEquals(pair.Value, primaryBundle)) continue;
				pair.Value.ResolveResources(_resourcesByHash);
			}

			// Falls back to the primary bundle when nothing was activated or the activated hash is
			// no longer known.
			if (primaryBundleHash.IsNullOrEmpty() || !_bundles.ContainsKey(primaryBundleHash)) primaryBundleHash = primaryBundle.BundleHash();

			_assetBundle = _bundles[primaryBundleHash];
		}

		public string DiskFilePath(string resource)
		{
			return _assetBundle.ResolveFile(resource);
		}

		public bool ContainsResource(string resource)
		{
			return _assetBundle.ContainsResource(resource);
		}

		public IEnumerable<string> FindByExtension(string extension)
		{
			return _assetBundle.FindByExtension(extension);
		}

		public string AssetHash(string resource)
		{
			string hash;
			if (!_assetBundle.TryGetFileHash(resource, out hash))
				hash = string.Empty;
			return hash;
		}

		public string ActiveBundleHash()
		{
			if (_bundleOverride != null)
				return _bundleOverride;
			return _assetBundle.BundleHash();
		}

		/// <summary>
		/// Normally the bundle must be known and every entry must have a physical path, else false
		/// is returned and the active bundle stays. With IgnoreBundleOverrides any name is accepted
		/// and only recorded. Both successful paths store the name for the next LoadBundles.
		/// </summary>
		public bool AttemptActiveBundle(string bundle)
		{
			if (Constants.IgnoreBundleOverrides)
			{
				_bundleOverride = bundle;
			}
			else
			{
				if (!_bundles.ContainsKey(bundle)) return false;
				foreach (var field in _bundles[bundle].HashToPhysicalPathMap())
				{
					if (field.Value.IsNullOrEmpty()) return false;
				}

				_assetBundle = _bundles[bundle];
			}
			_explicitlyActivatedBundle = bundle;
			return true;
		}

		public void RegisterBundle(Blob bundleDescriptor)
		{
			var bundle = AssetBundle.FromBlob(_rootDirectory, bundleDescriptor);
			// Storage paths are cleared, then physical paths are filled from resources already
			// present on this machine.
			bundle.ResetStoragePaths();
			bundle.ResolveResources(_resourcesByHash);
			// A re-registration with a known hash must match the existing definition; a matching
			// one changes nothing and does not rewrite the config.
			if (_bundles.ContainsKey(bundle.BundleHash()))
			{
				if (!_bundles[bundle.BundleHash()].Matches(bundle))
				{
					throw new Exception("Conflicting bundle definition with same hash detected");
				}
			}
			else
			{
				_bundles.Add(bundle.BundleHash(), bundle);
				StoreBundlesConfig();
			}
		}

		/// <summary>
		/// Data hashes of entries without a physical path; the set lists a hash shared by several
		/// files once. An unknown bundle throws from the dictionary indexer.
		/// </summary>
		public IEnumerable<string> MissingResourceHashes(string bundle)
		{
			var missing = new HashSet<string>();

			foreach (var field in _bundles[bundle]._fileHashes)
			{
				if (field.Value.PhysicalPath.IsNullOrEmpty())
				{
					if (!missing.Contains(field.Value.DataHash)) missing.Add(field.Value.DataHash);
				}
			}
			return missing;
		}

		public void RegisterResource(string bundle, string hash, MemoryStream data)
		{
			// An upload is accepted only for a data hash not stored yet, listed by the bundle and
			// still without a path.
			if (_resourcesByHash.ContainsKey(hash)) throw new Exception("trying to upload an asset that is already on the client machine.");

			var bundledata = _bundles[bundle];

			var currentResources = bundledata.HashToPhysicalPathMap().ToDictionary();
			if (!currentResources.ContainsKey(hash)) throw new Exception("Trying to upload a resource that is unknown to the clients bundle definition");
			if (!currentResources[hash].IsNullOrEmpty()) throw new Exception("Trying to upload a resource that is already available on the client machine.");

			// A null stream counts as empty content, so it passes only if the expected hash is
			// that of empty data.
			if (data == null) data = new MemoryStream();
			// Rewinding before and after hashing makes the write start at the beginning; the final
			// rewind returns the stream to the caller at position zero.
			data.Seek(0, SeekOrigin.Begin);
			var localhash = AssetBundle.Hash(data);
			data.Seek(0, SeekOrigin.Begin);
			if (localhash != hash) throw new Exception("Upload denied, hash mismatch, run ContentBuilder.");
			var storagePath = bundledata.GetCanonicalPathByHash(hash);

			// File name is hash plus flattened path, e.g. hash "ab12" and "textures/sky.png" give
			// "ab12_textures_sky_png".
			var demangled = localhash + "_" + storagePath.Replace('/', '_').Replace('\\', '_').Replace(':', '_').Replace('.', '_');
			var savePath = PathFacade.Combine(_bundleDirectory, demangled);
			var relativePath = _rootDirectory.MakePathRelative(savePath);
			AtomicFile.WriteStream(savePath, data);
			data.Seek(0, SeekOrigin.Begin);
			
			// Added only after the write succeeds; a repeat upload of this hash is then rejected
			// by the first check.
			_resourcesByHash.Add(hash, savePath);

			// Every bundle, not only the target one, receives the new path for this data hash.
			foreach(var pair in _bundles) pair.Value.ResolveResource(hash, relativePath, savePath);

			Logger.WriteLine("Registered new bundle resource: ".Concat(bundle, ":", hash, ":", storagePath, ":", relativePath));
		}

		/// <summary>
		/// Writes all bundles, the primary included, as "bundles2"; LoadBundles skips the stored
		/// primary entry on reading.
		/// </summary>
		public void StoreBundlesConfig()
		{
			var bundlesConfigPath = PathFacade.Combine(_bundleDirectory, "bundles.config");

			Logger.WriteLine("Storing bundles to config: " + bundlesConfigPath);

			var bundlesConfigBlob = BlobAllocator.Blob(true);
			bundlesConfigBlob.SetString("version", "bundles2");
			var bundlesConfigList = bundlesConfigBlob.FetchList("bundles");

			foreach (var pair in _bundles)
			{ 
				var bundleConfigBlob = BlobAllocator.ListEntry();
				bundlesConfigList.Add(bundleConfigBlob);
				pair.Value.WriteBlob(true, bundleConfigBlob.Blob());
			}

			using (var reusableMemoryStream = new MemoryStream())
			{
				bundlesConfigBlob.SaveJsonStream(reusableMemoryStream);
				reusableMemoryStream.Seek(0, SeekOrigin.Begin);
				AtomicFile.WriteStream(bundlesConfigPath, reusableMemoryStream);
			}
		}

		public Blob DescribeBundle(string bundle)
		{
			return _bundles[bundle].ToBlob(false);
		}

		/// <summary>
		/// Path is taken relative to the root with alternate separators converted. The whole file
		/// is copied into a pooled stream sized to the file length and rehashed; on mismatch the
		/// stream is released before throwing, otherwise the caller owns it. An unknown hash throws
		/// from the indexer.
		/// </summary>
		public Stream GetStreamByHash(string resourceHash)
		{
			var path = _resourcesByHash[resourceHash];
			var realPath = PathFacade.GetFullPath(PathFacade.Combine(_rootDirectory,
				path.Replace(PathFacade.AltDirectorySeparatorChar, PathFacade.DirectorySeparatorChar)));

			MemoryStream stream;
			using (var filestream = new FileStream(realPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
			{
				stream = Allocator.MemoryStreamAllocator.Allocate((int) filestream.Length);
				filestream.CopyToMemoryStream(stream);
				stream.Seek(0, SeekOrigin.Begin);
			}

			var hash = AssetBundle.Hash(stream);
			if (hash != resourceHash)
			{
				Allocator.MemoryStreamAllocator.Release(ref stream);
				throw new Exception("Upload denied, hash mismatch, run ContentBuilder. resource: " + path);
			}

			return stream;
		}

		public IEnumerable<string> Diff(AssetBundle bundle)
		{
			return _assetBundle.Diff(bundle);
		}

		/// <summary>
		/// Rewrites asset.bundle like the revalidate branch but leaves loaded state unchanged until
		/// Initialize runs again.
		/// </summary>
		public void StoreBundle()
		{
			var primaryBundlePath = PathFacade.GetFullPath(PathFacade.Combine(_rootDirectory, "asset.bundle"));
			var primaryBundle = AssetBundle.Scan(_rootDirectory);

			using (var reusableMemoryStream = new MemoryStream())
			{
				var primaryBundleBlob = primaryBundle.ToBlob(true);
				primaryBundleBlob.SaveJsonStream(reusableMemoryStream);
				Blob.Deallocate(ref primaryBundleBlob);
				reusableMemoryStream.Flip();
				AtomicFile.WriteStream(primaryBundlePath, reusableMemoryStream);
			}
		}
	}
}
