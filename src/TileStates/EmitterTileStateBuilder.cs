/*
 * Registers the emitter tile-state kind and spawns its entity through
 * EmitterTileStateEntityBuilder when an emitter tile is instanced.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    public sealed class EmitterTileStateBuilder : ITileStateBuilder
    {
        public void Dispose() { }
        public void Load() { }

        public string Kind()
        {
            return EmitterTileStateEntityBuilder.KindCode;
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return EmitterTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
