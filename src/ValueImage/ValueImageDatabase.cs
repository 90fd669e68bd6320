/*
 * Loads every .valueImage definition at startup and maps its code to a decoded image, so callers
 * fetch images by code. Dispose only empties the map.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.ValueImage {
	public class ValueImageDatabase {
		private readonly Dictionary<string, ValueImage> _images = new Dictionary<string, ValueImage>();

		public void Initialize() {
			_images.Clear();
			foreach (var path in GameContext.AssetBundleManager.FindByExtension(".valueImage")) {
				try {
					var template = BlobResourceLoader.FetchBlob(GameContext.Resources, path);
					var code = template.GetString("code");
					var image = new ValueImage(GameContext.ContentLoader.ReadStream(template.GetString("image")));
					Blob.Deallocate(ref template);
					// A repeated code throws. Like any failure here, it is rewrapped with the
					// definition path.
					if (_images.ContainsKey(code)) {
						throw new Exception("Duplicate valueImage code: " + code);
					}
					_images.Add(code, image);
				} catch (Exception e) {
					throw new ContentBuildException("Exception while parsing valueImage definitions: ", path, e);
				}
			}
		}

		public void Dispose() {
			_images.Clear();
		}

		public ValueImage GetValueImage(string code) {
			ValueImage here;
			if (_images.TryGetValue(code, out here)) {
				return here;
			}
			// Unknown codes throw instead of returning null.
			throw new Exception("Unknown valueImage: " + code);
		}
    }
}
