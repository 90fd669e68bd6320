/*
 * Tile-state builder for fireworks launcher tiles: Instance spawns the tile-state entity at the
 * tile's location through the entity builder's Spawn. Load and Dispose do nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class FireworksLauncherTileStateBuilder : ITileStateBuilder, System.IDisposable
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.tileState.FireworksLauncher";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
          return (Entity)FireworksLauncherTileStateEntityBuilder.Spawn((EntityUniverseFacade)universe, tile, location);
        }
    }
}
