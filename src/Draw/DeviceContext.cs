using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor.Draw {
	public sealed class DeviceContext : IDisposable {
		public DeviceContext(Game game) {
		}

		public void Dispose() {
		}
	}
}
