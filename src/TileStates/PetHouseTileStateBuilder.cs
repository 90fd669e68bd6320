/*
 * Tile-state builder for pet houses: Kind reports the tile-state kind code, and Instance delegates
 * entity creation to PetHouseTileStateEntityBuilder.Spawn with the tile and its location.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
  public sealed class PetHouseTileStateBuilder : ITileStateBuilder, IDisposable
  {
    public void Dispose()
    {
    }

    public void Load()
    {
    }

    public string Kind()
    {
      return PetHouseTileStateBuilder.KindCode();
    }

    public Entity Instance(Vector3I location, Tile tile, Universe universe)
    {
      return PetHouseTileStateEntityBuilder.Spawn(universe, tile, location);
    }

    public static string KindCode()
    {
      // This is the tile-state kind. It differs from the entity kind code
      // "dornenor.tileStateEntity.PetHouse".
      return "dornenor.tileState.PetHouse";
    }
  }
}
