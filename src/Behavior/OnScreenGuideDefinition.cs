using System;
using Plukit.Base;

namespace Dornenor.Behavior {
	/// <summary>
	/// One on screen guide, read from a .onscreenguide file. Starter guides count as seen by every
	/// new player.
	/// </summary>
	public sealed class OnScreenGuideDefinition {
		public string Code { get; private set; }
		public string Resource { get; private set; }
		public bool Starter { get; private set; }

		public OnScreenGuideDefinition(Blob blob, string resource) {
			if (!blob.Contains("code"))
				throw new Exception("No code attribute found in on screen guide: " + resource);
			Code = blob.GetString("code");
			Starter = blob.GetBool("starter", false);
			Resource = resource;
		}
	}
}
