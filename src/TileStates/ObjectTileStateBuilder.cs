/*
 * Tile-state builder for the object kind; Instance hands only the tile's configuration and
 * location to ObjectTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using System;

namespace Dornenor.TileStates
{
  public sealed class ObjectTileStateBuilder : ITileStateBuilder, IDisposable
  {
    public void Dispose()
    {
    }

    public void Load()
    {
    }

    public string Kind()
    {
      return "dornenor.tileState.Object";
    }

    public Entity Instance(Vector3I location, Tile tile, Universe universe)
    {
      return ObjectTileStateEntityBuilder.Spawn(universe, tile.Configuration, location);
    }
  }
}
