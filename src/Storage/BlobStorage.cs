using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Storage {
	/// <summary>
	/// The server's persisted blobs (settings, mail, merchants, villages...), each bound to its own
	/// file. Fetch hands every caller asking for the same name the same binding, so two managers
	/// never write one file from two copies. Dispose flushes them all.
	/// </summary>
	public sealed class BlobStorage : IDisposable {
		private readonly Dictionary<string, BlobBinding> _bindings = new Dictionary<string, BlobBinding>(StringComparer.Ordinal);
		private bool _initialized;
		private bool _disposed;

		public void Initialize() {
			if (_disposed) throw new ObjectDisposedException("BlobStorage");
			_initialized = true;
		}

		public BlobBinding Fetch(string name, string path) {
			if (_disposed) throw new ObjectDisposedException("BlobStorage");
			if (!_initialized) throw new InvalidOperationException("BlobStorage used before Initialize.");
			lock (_bindings) {
				BlobBinding binding;
				if (!_bindings.TryGetValue(name, out binding)) {
					binding = new BlobBinding(path);
					_bindings.Add(name, binding);
				}
				return binding;
			}
		}

		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			lock (_bindings) {
				foreach (var binding in _bindings.Values) {
					try {
						binding.Flush();
					} catch (Exception e) {
						Logger.LogException("Failed to flush a blob binding on shutdown.", e);
					}
				}
				_bindings.Clear();
			}
		}
	}
}
