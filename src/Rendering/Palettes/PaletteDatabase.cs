/*
 * Loads every palette group and palette asset into lookup tables and resolves lists of palette
 * codes for callers. Initialize must run first: it registers all .palettegroup codes, then loads
 * each .palette file, builds its Palette from the config and bitmap, and appends its code to each
 * group it names. AddGroupPalettes and SortPalettes read those tables and throw for codes
 * Initialize did not load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Rendering.Palettes
{
    public sealed class PaletteDatabase
    {
        private readonly Dictionary<string, Palette> _palettes = new Dictionary<string, Palette>();
        /// <summary>
        /// Maps a group code to the palette codes that name it, filled as palettes load.
        /// </summary>
        private readonly Dictionary<string, List<string>> _paletteGroups = new Dictionary<string, List<string>>();

        public bool TryGetPalette(string identifier, out Palette palette)
        {
            return _palettes.TryGetValue(identifier, out palette);
        }

        public void Initialize()
        {
            _paletteGroups.Clear();
            // Each group file is read through the worker's Foreach into a (file, code) pair and
            // its blob freed at once; only the code is kept.
            foreach (var paletteGroup in GameContext.Worker.Foreach(GameContext.AssetBundleManager.FindByExtension(".palettegroup"),
                file =>
                    {
                        var config = GameContext.Resources.FetchBlob(file);
                        var pair = new Pair<string, string>(file, config.GetString("code"));
                        Plukit.Base.Blob.Deallocate(ref config);
                        return pair;
                    }))
            {
                // A group code found in two files stops loading with a content build exception
                // naming the code and one of the files.
                if (_paletteGroups.ContainsKey(paletteGroup.B)) throw new ContentBuildException("Duplicate palettegroup: " + paletteGroup.B + " (one of the files involved is " + paletteGroup.A + ")", paletteGroup.B);
                _paletteGroups.Add(paletteGroup.B, new List<string>());
            }

            // Groups are registered before any palette loads, because each palette's groups are
            // checked against _paletteGroups.
            _palettes.Clear();
            var files = GameContext.AssetBundleManager.FindByExtension(".palette");
            foreach (var file in files)
            {
                try
                {
                    var config = GameContext.Resources.FetchBlob(file);
                    var paletteStream = GameContext.ContentLoader.ReadStream(config.GetString("palette"));
                    System.Drawing.Bitmap paletteBitmap = null;
                    // The nested try blocks release the memory stream once the bitmap is decoded,
                    // and free the config blob and dispose the bitmap even when building or
                    // registering the palette throws.
                    try
                    {
                        try
                        {
                            paletteBitmap = BitmapLoader.LoadFromStream(paletteStream);
                        }
                        finally
                        {
                            Allocator.MemoryStreamAllocator.Release(ref paletteStream);
                        }

                        var palette = new Palette(config, paletteBitmap, file);
                        Palette storedPalette;
                        // A duplicate palette code is logged and the later file skipped, so the
                        // first file loaded keeps the code; the continue still runs the finally
                        // block.
                        if (_palettes.TryGetValue(palette.Code, out storedPalette))
                        {
                            Logger.LogException(new Exception("Palette code " + palette.Code + " defined in both " + file + " and " + storedPalette.Resource));
                            continue;
                        }

                        _palettes.Add(palette.Code, palette);
                        foreach (var group in palette.Groups)
                        {
                            // Naming a group with no .palettegroup file is fatal; the catch below
                            // wraps the exception into a content build exception for this file.
                            if (!_paletteGroups.ContainsKey(group)) throw new Exception("Missing Palette Group: " + group + ". Caused by: " + palette.Code);
                            _paletteGroups[group].Add(palette.Code);
                        }
                    }
                    finally
                    {
                        Plukit.Base.Blob.Deallocate(ref config);
                        if (paletteBitmap != null) paletteBitmap.Dispose();
                    }
                }
                catch (Exception e)
                {
                    throw new ContentBuildException("Exception loading palette: ", file, e);
                }
            }
        }

        public List<string> AddGroupPalettes(IEnumerable<string> singlePalettes, IEnumerable<string> paletteGroups)
        {
            // The set drops codes that appear both in a group and in the single list, or in
            // several groups; the returned order follows the set, so callers pass the result to
            // SortPalettes for a defined order.
            var returnSet = new HashSet<string>();

            foreach (var group in paletteGroups)
            {
                if (!_paletteGroups.ContainsKey(group)) throw new Exception("Palette Group does not exist: " + group);
                returnSet.AddAll(_paletteGroups[group]);
            }

            foreach (var palette in singlePalettes)
            {
                if (!_palettes.ContainsKey(palette)) throw new Exception("Palette does not exist: " + palette);
                returnSet.Add(palette);
            }

            return returnSet.ToList();
        }

        public List<string> SortPalettes(List<string> palettes)
        {
            // Orders ascending by Priority, so lower numbers come first; OrderBy is stable, so
            // equal priorities keep their input order.
            return palettes.OrderBy(x => _palettes[x].Priority).ToList();
        }
    }
}
