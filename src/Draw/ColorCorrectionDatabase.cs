/*
 * Builds a 32×32 grid of color-correction tables for each .colorcorrection resource, interpolated
 * between four corner images, and hands the grid out by resource name. Initialize must run before
 * LoadVariantsPalette; it clears earlier results first, so calling it again rebuilds everything.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Draw
{
    public sealed class ColorCorrectionDatabase
    {
        private readonly Dictionary<string, Wrapper<ColorCorrection>[]> _variantsPalettes = new Dictionary<string, Wrapper<ColorCorrection>[]>();

        public void Initialize()
        {
            _variantsPalettes.Clear();
            // Any resource whose mode is not "mesh" stops the whole pass with a
            // ContentBuildException, and resources already processed stay registered.
            foreach (var resource in GameContext.AssetBundleManager.FindByExtension(".colorcorrection"))
            {
                var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
                var mode = blob.GetString("mode");
                if (mode == "mesh")
                {
                    var result = new Wrapper<ColorCorrection>[1024];
                    var cornerA = ColorCorrection.FromImage(GameContext.ContentLoader.ReadStream(blob.GetString("corner_a")));
                    var cornerB = ColorCorrection.FromImage(GameContext.ContentLoader.ReadStream(blob.GetString("corner_b")));
                    var cornerC = ColorCorrection.FromImage(GameContext.ContentLoader.ReadStream(blob.GetString("corner_c")));
                    var cornerD = ColorCorrection.FromImage(GameContext.ContentLoader.ReadStream(blob.GetString("corner_d")));
                    var index = 0;

                    // Row slot blends A toward C and B toward D by slot / 31, then spreads 32
                    // steps across that row, so entry slot*32 + j is a bilinear mix. Entry 0 is
                    // exactly corner A and entry 992 exactly corner C, while entries 31 and 1023
                    // come within one fixed-point unit of B and D.
                    for (var slot = 0; slot < 32; slot++)
                    {
                        var from = ColorCorrection.Lerp(cornerA, cornerC, (slot)/31f);
                        var to = ColorCorrection.Lerp(cornerB, cornerD, (slot)/31f);
                        ColorCorrection.Lerp(from, to, 32, result, index);
                        index += 32;
                    }

                    if (_variantsPalettes.ContainsKey(resource))
                    {
                        throw new Exception("Duplicate colorcorrection: " + resource);
                    }
                    _variantsPalettes.Add(resource, result);
                }
                else
                {
                    throw new ContentBuildException("Error while processing color correction palette: Mode is not \"mesh\"", resource);
                }
                Blob.Deallocate(ref blob);
            }
        }
        
        /// <summary>
        /// Returns the stored array itself, so a change one caller makes is seen by every other
        /// caller. Unknown names throw.
        /// </summary>
        public Wrapper<ColorCorrection>[] LoadVariantsPalette(string paletteResource)
        {
            Wrapper<ColorCorrection>[] result;
            if (_variantsPalettes.TryGetValue(paletteResource, out result))
            {
                return result;
            }
            throw new Exception("Unknown Variants Palette: " + paletteResource);
        }
    }
}
