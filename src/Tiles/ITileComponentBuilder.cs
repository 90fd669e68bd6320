/*
 * Interface, keyed by Kind, that creates an untyped component from a tile configuration and a
 * blob.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Tiles {
	[Obfuscation(Exclude = true)]
	public interface ITileComponentBuilder {
		string Kind();
		object Instance(TileConfiguration tile, Blob config);
	}
}
