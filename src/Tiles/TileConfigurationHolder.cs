/*
 * Wraps a single TileConfiguration reference in a value type through field V.
 */
using System;

namespace Dornenor.Tiles
{
	public partial struct TileConfigurationHolder : IEquatable<TileConfigurationHolder>
	{
		public TileConfigurationHolder(TileConfiguration v)
		{
			this.V = v;
		}

		public TileConfiguration V;
	}
}
