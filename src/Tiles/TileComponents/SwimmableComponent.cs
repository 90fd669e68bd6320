/*
 * The constructor ignores its config blob, so instances carry no data.
 */
using Plukit.Base;
using Dornenor.Core;
using Microsoft.Xna.Framework.Graphics;
using Dornenor.Draw;

namespace Dornenor.Tiles.TileComponents
{
    public class SwimmableComponent
    {
        public SwimmableComponent(Blob config)
        {
        }
    }
}
