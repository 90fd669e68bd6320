/*
 * Lets a tile be grazed. The "grazable" builder clones the config blob into a GrazableComponent.
 * CheckGrazable tests whether the space above a tile is open. Consume swaps the tile for the
 * configured "turnsInto" tile while keeping its colour correction. TurnsInto reads from the cloned
 * blob that Dispose deallocates, so it relies on the component not having been disposed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.ItemComponents
{
    [Obfuscation(Exclude = true)]
    public sealed class GrazableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "grazable";
        }

        public object Instance(Blob config)
        {
            return new GrazableComponent(config);
        }
    }

    public sealed class GrazableComponent : IDisposable
    {
        private Blob _config;

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public GrazableComponent(Blob config)
        {
            // The component keeps its own copy of the blob; Dispose releases that copy.
            this._config = config.Clone();
        }

        public TileConfiguration TurnsInto()
        {
            // Looks the tile configuration up by code on each call instead of caching it.
            return GameContext.TileDatabase.GetTileConfiguration(this._config.GetString("turnsInto"));
        }

        public bool CheckGrazable(EntityUniverseFacade facade, Vector3I position)
        {
            Tile tile;
            // Reads the tile one step up in Y (position plus (0,1,0)); if that tile cannot be
            // read, the spot counts as not grazable.
            if (!facade.ReadTile(position + new Vector3I(0, 1, 0), TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tile))
            {
                return false;
            }

            // Grazable only when the tile above has an Open configuration.
            return tile.Configuration.Open;
        }

        public void Consume(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            Tile tile;
            if (!facade.ReadTile(position, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tile))
            {
                // Nothing is replaced if the target tile cannot be read.
                return;
            }

            var rand = GameContext.RandomSource;
            var targetTileConfig = TurnsInto();
            // The old variant's colour correction X and Y are passed into BuildVariant, so the
            // replacement keeps the replaced tile's colour correction. Two fresh random values
            // between 0 and 1 fill the other inputs.
            var previousColorCorrection = tile.Configuration.ColorCorrectionFromVariant(tile.Variant());
            var valueA = rand.NextFloat(0.0f, 1.0f);
            var valueB = rand.NextFloat(0.0f, 1.0f);
            var variant = targetTileConfig.BuildVariant(previousColorCorrection.X, previousColorCorrection.Y, valueA, valueB);

            facade.ReplaceTile(entity, position, targetTileConfig.MakeTile(variant), null, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId);
        }

        public void Dispose()
        {
            Blob.Deallocate(ref this._config);
        }
    }
}
