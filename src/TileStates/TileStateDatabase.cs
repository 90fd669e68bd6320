/*
 * Holds the tile-state builders the Loader finds, keyed by the kind each one reports, and lets
 * callers look a builder up.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.TileStates {
	public sealed class TileStateDatabase {
		readonly Dictionary<string, ITileStateBuilder> _builders = new Dictionary<string, ITileStateBuilder>();

		public void Initialize() {
			Clear();

			foreach (var builder in Loader.Instance<ITileStateBuilder>()) {
				builder.Load();
				// Dictionary.Add throws if two builders report the same kind.
				_builders.Add(builder.Kind(), builder);
			}
		}

		public ITileStateBuilder Get(string kind) {
			ITileStateBuilder builder;
			if (_builders.TryGetValue(kind, out builder)) {
				return builder;
			}
			throw new ArgumentException("Unknown TileStateBuilder kind: " + kind);
		}

		public void Dispose() {
			Clear();
		}

		/// <summary>
		/// Disposes every builder before dropping it, so Initialize can run again.
		/// </summary>
		private void Clear() {
			foreach (var builder in _builders) {
				builder.Value.Dispose();
			}

			_builders.Clear();
		}
	}
}
