/*
 * Builds a colour replacement table for one palette from a config blob and a palette bitmap, and
 * answers lookups of a colour's replacement. The bitmap is a grid of cells: at each opaque sample
 * point, the colour there maps to the colour one cell width further down. Transparent samples are
 * skipped, and alpha is dropped from both colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Rendering.Palettes
{
    public class Palette
    {
        public string Code { get; private set; }
        public string Icon { get; private set; }
        public int Priority { get; private set; }
        public List<string> Groups { get; private set; }
        public string Resource { get; private set; }

        private readonly ColourMap<Microsoft.Xna.Framework.Color> _colourReplacements;

        public Palette(Blob config, Bitmap palette, string resource)
        {
            _colourReplacements = new ColourMap<Microsoft.Xna.Framework.Color>();

            Code = config.GetString("code");
            Resource = resource;
            Icon = config.GetString("icon");
            // A palette without a priority gets Int32.MaxValue, so it sorts after every palette
            // that has one.
            Priority = (int)config.GetLong("priority", Int32.MaxValue);
            Groups = new List<string>();
            Groups.AddAll(config.FetchList("groups").Select(entry => entry.GetString()));

            // Both bitmap dimensions must be whole multiples of the cell size, otherwise
            // construction throws with the palette code.
            if (palette.Height % Constants.ColourPaletteCellHeight != 0 || palette.Width % Constants.ColourPaletteCellWidth != 0) throw new Exception("Palette size is incorrect: " + Code);

            // Sampling starts half a cell width in on both axes and steps one cell at a time; with
            // a cell width of 8 the sample points fall at 4, 12, 20 and so on.
            for (int i = Constants.ColourPaletteCellWidth / 2; i < palette.Width; i += Constants.ColourPaletteCellWidth)
            {
                for (int j = Constants.ColourPaletteCellWidth / 2; j < palette.Height; j += Constants.ColourPaletteCellHeight)
                {
                    if (palette.GetPixel(i, j).A > 0)
                    {
                        var fromColour = palette.GetPixel(i, j);
                        var toColour = palette.GetPixel(i, j + Constants.ColourPaletteCellWidth);
                        _colourReplacements.Add(new Microsoft.Xna.Framework.Color(fromColour.R, fromColour.G, fromColour.B),
                            new Microsoft.Xna.Framework.Color(toColour.R, toColour.G, toColour.B));
                    }
                }
            }
        }

        public bool HasReplacementColour(Microsoft.Xna.Framework.Color from, out Microsoft.Xna.Framework.Color to)
        {
            return _colourReplacements.TryGetValue(from, out to);
        }
    }
}
