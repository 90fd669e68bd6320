/*
 * Tile-state builder for shipping docks: Kind returns the static KindCode, and Instance passes the
 * tile and location to ShippingDockTileStateEntityBuilder.Spawn to create the entity.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using System;

namespace Dornenor.TileStates
{
  public sealed class ShippingDockTileStateBuilder : ITileStateBuilder, IDisposable
  {
    public void Dispose()
    {
    }

    public void Load()
    {
    }

    public string Kind()
    {
      return ShippingDockTileStateBuilder.KindCode();
    }

    public Entity Instance(Vector3I location, Tile tile, Universe universe)
    {
      return ShippingDockTileStateEntityBuilder.Spawn(universe, tile, location);
    }

    public static string KindCode()
    {
      return "dornenor.tileState.ShippingDock";
    }
  }
}
