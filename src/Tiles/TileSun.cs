/*
 * A tile's sunlight level stored as one byte from 0 to 255. Equality and hashing use that byte
 * alone, and White is full brightness.
 */
using System;
using System.Text;

namespace Dornenor.Tiles
{
	public struct TileSun : IEquatable<TileSun>
	{
		public byte Lighting;

		public static TileSun White = new TileSun
		{
			Lighting = 255
		};

		public bool Equals(TileSun other)
		{
			return this.Lighting.Equals(other.Lighting);
		}

		public override bool Equals(object obj)
		{
			return obj != null && obj is TileSun && this.Equals((TileSun)obj);
		}

		public override int GetHashCode()
		{
			return this.Lighting.GetHashCode();
		}

		public static bool operator ==(TileSun left, TileSun right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(TileSun left, TileSun right)
		{
			return !left.Equals(right);
		}

		/// <summary>
		/// Formats the value as the byte in braces, e.g. {255}.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append('{');
			stringBuilder.Append(this.Lighting);
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Keeps the brighter of the two levels, e.g. 100 and 200 give 200.
		/// </summary>
		public TileSun Max(TileSun temp)
		{
			return new TileSun
			{
				Lighting = Math.Max(this.Lighting, temp.Lighting)
			};
		}
	}
}
