using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Behavior {
	/// <summary>
	/// The on screen guides by code, loaded from every .onscreenguide asset. Guides are shown by
	/// code (commands, help blocks, dialogue), and players remember the codes they have seen.
	/// </summary>
	public sealed class OnScreenGuidesDatabase {
		private readonly Dictionary<string, OnScreenGuideDefinition> _guides = new Dictionary<string, OnScreenGuideDefinition>();
		private readonly HashSet<OnScreenGuideDefinition> _starterGuides = new HashSet<OnScreenGuideDefinition>();

		public void Dispose() {
			_guides.Clear();
			_starterGuides.Clear();
		}

		/// <summary>
		/// Parses the files in parallel on the worker and adds them in file-list order, so a
		/// duplicate code is reported the same way every time.
		/// </summary>
		public void Initialize() {
			Dispose();

			var files = GameContext.AssetBundleManager.FindByExtension(".onscreenguide");
			var futures = new List<Future<OnScreenGuideDefinition>>();
			foreach (var file in files) {
				var fileCapture = file;
				futures.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var definition = new OnScreenGuideDefinition(blob, fileCapture);
						Blob.Deallocate(ref blob);
						return definition;
					} catch (Exception e) {
						throw new ContentBuildException("Exception while parsing on screen guide file: ", fileCapture, e);
					}
				}));
			}

			foreach (var future in futures) {
				GameContext.Worker.PumpWhileWaiting(future);
				var definition = future.Result();
				OnScreenGuideDefinition existing;
				if (_guides.TryGetValue(definition.Code, out existing))
					throw new Exception("Duplicate on screen guide with code: " + definition.Code + " files: " + definition.Resource + " and: " + existing.Resource);
				_guides.Add(definition.Code, definition);
				if (definition.Starter) _starterGuides.Add(definition);
			}
		}

		/// <summary>
		/// Guide codes are typed in commands and dialogue files, so two codes that differ only in
		/// case would be mistaken for each other.
		/// </summary>
		public void Validate() {
			var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var guide in _guides.Values) {
				if (string.IsNullOrEmpty(guide.Code))
					throw new Exception("On screen guide without a code: " + guide.Resource);
				string other;
				if (seen.TryGetValue(guide.Code, out other))
					throw new Exception("On screen guide codes differ only in case: " + guide.Code + " and " + other);
				seen.Add(guide.Code, guide.Code);
			}
		}

		/// <summary>
		/// Null for an unknown code.
		/// </summary>
		public OnScreenGuideDefinition GetGuide(string code) {
			OnScreenGuideDefinition guide;
			return code != null && _guides.TryGetValue(code, out guide) ? guide : null;
		}

		public bool TryGetGuide(string code, out OnScreenGuideDefinition guide) {
			guide = null;
			return code != null && _guides.TryGetValue(code, out guide);
		}

		public HashSet<OnScreenGuideDefinition> GetStarterOnScreenGuides() {
			return _starterGuides;
		}
	}
}
