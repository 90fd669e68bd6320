using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.LivingWorld
{
    /// <summary>
    /// Saves a box of the world's tiles to a file (Constants.ImportExportFileExtension) and places
    /// such a file back into the world. The file is a JSON blob: "size", a "palette" of tile codes
    /// and one "tiles" entry per cell (x fastest, then z, then y) holding palette index and
    /// variant, or -1 for a cell that is left alone (sky, and the filler parts of multi-tile
    /// objects, which placing their core tile brings back).
    /// </summary>
    public static class ImportExportHelper
    {
        private const long Skip = -1;

        public static void Export(string directory, string name, EntityUniverseFacade facade, Vector3I cornerA, Vector3I cornerB)
        {
            var min = Vector3I.Min(cornerA, cornerB);
            var size = Vector3I.Max(cornerA, cornerB) - min + new Vector3I(1, 1, 1);
            var tiles = new Tile[size.X * size.Y * size.Z];
            if (!facade.ReadTileRegion(min, size, tiles, TileAccessFlags.SynchronousWait, ChunkFetchKind.ImportExport, EntityId.NullEntityId))
                throw new Exception("Unable to read the region " + min + " to " + (min + size) + " for export.");

            var blob = BlobAllocator.Blob(true);
            try
            {
                blob.FetchBlob("size").SetVector3I(size);
                var palette = blob.FetchList("palette");
                var paletteIndex = new Dictionary<string, int>();
                var cells = blob.FetchList("tiles");
                foreach (var tile in tiles)
                {
                    long value = Skip;
                    var configuration = tile.Configuration;
                    if (configuration != null && !configuration.CompoundFiller && configuration.Code != Constants.SkyCode)
                    {
                        int index;
                        if (!paletteIndex.TryGetValue(configuration.Code, out index))
                        {
                            index = paletteIndex.Count;
                            paletteIndex.Add(configuration.Code, index);
                            var codeEntry = BlobAllocator.ListEntry();
                            codeEntry.SetString(configuration.Code);
                            palette.Add(codeEntry);
                        }
                        value = ((long)index << 32) | tile.Variant();
                    }
                    var entry = BlobAllocator.ListEntry();
                    entry.SetLong(value);
                    cells.Add(entry);
                }

                using (var stream = new MemoryStream())
                {
                    blob.SaveJsonStream(stream);
                    AtomicFile.WriteBytes(directory + name + Constants.ImportExportFileExtension, stream.ToArray());
                }
            }
            finally
            {
                Blob.Deallocate(ref blob);
            }
        }

        /// <summary>
        /// Places the file's tiles with their lowest corner at origin, bottom layer first so
        /// supported tiles find their support. When restoring (a totem putting back the region it
        /// cleared) unbreakable tiles are placed too; otherwise a tile the world refuses is
        /// skipped.
        /// </summary>
        public static void Import(string file, EntityUniverseFacade facade, Vector3I origin, bool restoring)
        {
            var blob = BlobAllocator.Blob(true);
            try
            {
                using (var stream = AtomicFile.ReadStream(file))
                {
                    blob.LoadJsonStream(stream);
                }

                var size = blob.FetchBlob("size").GetVector3I();
                var palette = new List<TileConfiguration>();
                foreach (var entry in blob.FetchList("palette"))
                {
                    TileConfiguration configuration;
                    if (!GameContext.TileDatabase.TryGetTileConfiguration(entry.GetString(), out configuration))
                        Logger.WriteLine("Import of " + file + ": unknown tile " + entry.GetString() + " is left out.");
                    palette.Add(configuration);
                }

                var cells = blob.FetchList("tiles");
                if (cells.Count != size.X * size.Y * size.Z)
                    throw new Exception("Import file " + file + " holds " + cells.Count + " tiles for a size of " + size + ".");

                var flags = restoring ? TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait : TileAccessFlags.SynchronousWait;
                var skipped = 0;
                for (var y = 0; y < size.Y; y++)
                {
                    for (var z = 0; z < size.Z; z++)
                    {
                        for (var x = 0; x < size.X; x++)
                        {
                            var value = cells[x + z * size.X + y * size.X * size.Z].GetLong();
                            if (value == Skip) continue;
                            var configuration = palette[(int)(value >> 32)];
                            if (configuration == null) continue;

                            var tile = configuration.MakeTile((uint)(value & 0xFFFFFFFF));
                            var location = origin + new Vector3I(x, y, z);
                            if (!facade.CanServerPlaceTile(location, tile, flags, ChunkFetchKind.ImportExport, EntityId.NullEntityId))
                            {
                                skipped++;
                                continue;
                            }
                            facade.ServerPlaceTile(location, tile, flags, ChunkFetchKind.ImportExport, EntityId.NullEntityId);
                        }
                    }
                }

                if (skipped > 0) Logger.WriteLine("Import of " + file + ": " + skipped + " tiles could not be placed.");
            }
            finally
            {
                Blob.Deallocate(ref blob);
            }
        }
    }
}
