/*
 * Disposable builder, keyed by Kind, that loads and creates Biome instances.
 */
using System;

namespace Dornenor.WorldGen.Biomes {
	public interface IBiomeBuilder : IDisposable {
		string Kind();
		void Load();
		Biome Create();
	}
}
