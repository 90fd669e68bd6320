/*
 * Registers the "spawnOnBreak" tile component kind and builds a SpawnOnBreakComponent from a tile
 * and its config.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Tiles
{
	[Obfuscation(Exclude = true)]
	internal sealed class SpawnOnBreakComponentBuilder : ITileComponentBuilder
	{
		public string Kind()
		{
			return "spawnOnBreak";
		}

		public object Instance(TileConfiguration tile, Blob config)
		{
			return new SpawnOnBreakComponent(tile, config);
		}
	}
}
