/*
 * Disposable interface, keyed by Kind, that loads and creates the Entity for a tile at a location
 * in a universe.
 */
using System;
using System.Reflection;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	[Obfuscation(Exclude = true)]
	public interface ITileStateBuilder : IDisposable {
		void Load();
		string Kind();
		Entity Instance(Vector3I location, Tile tile, Universe universe);
	}
}
