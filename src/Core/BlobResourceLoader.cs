/*
 * Loads a JSON resource as a blob, following "__inherits" chains: the parent is loaded
 * recursively, the child's entries merged into it, then patches and string internalizing are
 * applied. One spare list is acquired per FetchBlob call and shared by every level; failures are
 * rethrown with the resource name.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Core
{
	public static class BlobResourceLoader
	{
		public static Blob FetchBlob(this ResourceManager manager, string resource)
		{
			try
			{
				var spare = BlobAllocator.AcquireInternalizerSpare();
				var blob = InnerFetchBlob(resource, spare);
				BlobAllocator.ReleaseInternalizerSpare(ref spare);
				return blob;
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to fetch blob from resource: " + resource, exception);
			}
		}

		private static Blob InnerFetchBlob(string resource, List<KeyValuePair<string, BlobEntry>> spare)
		{
			var tmpblob = BlobAllocator.Blob(true);
			var stream = GameContext.ContentLoader.ReadStream(resource);
			tmpblob.LoadJsonStream(stream);
			// The pooled stream is released right after parsing, before any parent is loaded.
			Allocator.MemoryStreamAllocator.Release(ref stream);

			if (tmpblob.Contains("__inherits"))
			{
				var blob = InnerFetchBlob(tmpblob.GetString("__inherits"), spare);
				blob.MergeFrom(tmpblob, false);
				Blob.Deallocate(ref tmpblob);

				// Each level patches and internalizes its merged result, so a parent's blob is
				// processed again by each child.
				GameContext.Patches.PatchFile(resource, blob);
				blob.InternalizeStrings(spare);
				return blob;
			}

			GameContext.Patches.PatchFile(resource, tmpblob);
			tmpblob.InternalizeStrings(spare);
			return tmpblob;
		}
	}
}
