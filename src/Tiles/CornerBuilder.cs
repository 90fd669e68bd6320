/*
 * Emits the solid geometry meeting at one corner shared by eight tiles. BuildCorner returns early
 * when the eight tiles are all open or all solid. Otherwise it copies them into scratch arrays
 * that every call overwrites, so one builder serves one call at a time. It sorts them by
 * descending priority. Then each solid configuration selected by cornerMask draws its corner piece
 * through FetchCorner, told which of the eight tiles share it.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Tiles
{
	public sealed class CornerBuilder
	{
		private const int CornersNo = 8;

		private readonly int[] _inversePrioritySortedIndices = new int[CornersNo];
		private readonly Tile[] _tiles = new Tile[CornersNo];

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		private int Compare(TileConfiguration x, TileConfiguration y)
		{
			var result = -x.Priority.CompareTo(y.Priority);
			if (result != 0) return result;
			return -x.Mapping.CompareTo(y.Mapping);
		}

		// ReSharper disable once InconsistentNaming
		private void InversePrioritySortedIndices(int aa, int bb)
		{
			var a = aa;
			var b = bb;
			var left = a;
			var right = b;
			var pivotConfiguration = this._tiles[this._inversePrioritySortedIndices[(a + b) / 2]].Configuration;
			do
			{

				while (true)
				{
					var leftConfiguration = this._tiles[this._inversePrioritySortedIndices[left]].Configuration;
					if (this.Compare(leftConfiguration, pivotConfiguration) >= 0)
					{
						break;
					}
					left++;
				}
				while (true)
				{
					var rightConfiguration = this._tiles[this._inversePrioritySortedIndices[right]].Configuration;
					if (this.Compare(rightConfiguration, pivotConfiguration) <= 0)
					{
						break;
					}
					right--;
				}
				if (left <= right)
				{
					var swapped = this._inversePrioritySortedIndices[left];
					this._inversePrioritySortedIndices[left] = this._inversePrioritySortedIndices[right];
					this._inversePrioritySortedIndices[right] = swapped;
					left++;
					right--;
				}
			}
			while (left <= right);
			if (a < right)
			{
				InversePrioritySortedIndices(a, right);
			}
			if (left < b)
			{
				InversePrioritySortedIndices(left, b);
			}
		}

		// ReSharper disable once InconsistentNaming
		public void BuildCorner(Tile[] cornerTiles, Vector4F[] cornerLighting, Vector4F[] cornerEmissives, VertexDrawableBuilder builder, ref Matrix4F matrix, int cornerMask, int scale)
		{
			// Nothing is emitted when all eight tiles are open or all eight are solid.
			var allOpen = true;
			foreach (var t in cornerTiles)
			{
				if (t.Configuration.Open) continue;
				allOpen = false;
				break;
			}
			if (allOpen) return;
			var allSolid = true;
			foreach (var t in cornerTiles)
			{
				if (t.Configuration.Solid) continue;
				allSolid = false;
				break;
			}
			if (allSolid) return;
			for (var i = 0; i < CornersNo; i++)
			{
				_inversePrioritySortedIndices[i] = i;
				var tile = cornerTiles[i];
				_tiles[i] = tile;
			}
			InversePrioritySortedIndices(0, 7);
			TileConfiguration previousConfiguration = null;
			var drawIndex = 0;

			// Each bit marks a corner tile that is solid.
			var solidMask = 0u;
			for (var i = 0; i < CornersNo; i++)
			{
				if (cornerTiles[i].Configuration.Solid) solidMask |= 1u << i;
			}

			var cutOff = 0;
			// A cut-off applies only when tiles 0-3 are all solid: it is the smallest
			// MaterialTileBottomCutOff among them at this scale. Otherwise it stays 0.
			if ((solidMask & 0xF) == 0xF)
			{
				cutOff = cornerTiles[0].Configuration.MaterialTileBottomCutOff[scale];
				for (var i = 1; i < 4; i++)
				{
					cutOff = Math.Min(cutOff, cornerTiles[i].Configuration.MaterialTileBottomCutOff[scale]);
				}
			}

			foreach (var index in _inversePrioritySortedIndices)
			{
				// Tiles outside cornerMask and non-solid tiles never draw, even though they still
				// take part in the matching mask below.
				if ((1 << index & cornerMask) == 0)
				{
					continue;
				}
				var tile = _tiles[index];
				var currentConfiguration = tile.Configuration;
				if (!currentConfiguration.Solid)
				{
					continue;
				}
				// Equal configurations share Priority and Mapping and so sort next to each other.
				// This skip drops such repeats that follow one another in sorted order.
				if (previousConfiguration == currentConfiguration)
				{
					continue;
				}
				var tilesWithMatchingConfigurations = 0u;
				previousConfiguration = currentConfiguration;
				var cornerTile = cornerTiles[index];
				// Bit j is set for each of the eight tiles whose configuration equals this one,
				// including the tile itself.
				for (var j = 0; j < CornersNo; j++)
				{
					if (cornerTile.Configuration == cornerTiles[j].Configuration)
					{
						tilesWithMatchingConfigurations |= 1u << j;
					}
				}
				// Each drawn configuration gets a larger z-bias in priority order: 0.25, then
				// 0.3125, then 0.375, and so on.
				float zbias = 0.25f + drawIndex / 16f;
				drawIndex++;

				currentConfiguration.FetchCorner(tilesWithMatchingConfigurations, scale, tile.Variant(), builder, ref matrix, cornerLighting, cornerEmissives, zbias, null, cutOff);
			}
		}
	}
}
