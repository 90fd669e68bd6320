/*
 * Reads a tile configuration's "particles" entry into a public field, without default or
 * validation.
 */
using Plukit.Base;
using Dornenor.Core;
using Microsoft.Xna.Framework.Graphics;
using Dornenor.Draw;

namespace Dornenor.Tiles.TileComponents
{
    public class EmitterTileComponent
    {
        public string Particles;

        public EmitterTileComponent(Blob config)
        {
            Particles = config.GetString("particles");
        }
    }
}
