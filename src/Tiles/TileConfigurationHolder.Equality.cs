/*
 * Gives the holder identity equality: Equals, both operators and the hash all depend only on which
 * configuration object V refers to, never on its contents.
 */
namespace Dornenor.Tiles
{
	public partial struct TileConfigurationHolder
	{
		/// <summary>
		/// Two holders are equal when they hold the same configuration object.
		/// </summary>
		public bool Equals(TileConfigurationHolder other)
		{
			return ReferenceEquals(this.V, other.V);
		}

		public override bool Equals(object obj)
		{
			return obj is TileConfigurationHolder && Equals((TileConfigurationHolder)obj);
		}

		public override int GetHashCode()
		{
			// A null V hashes to 0, and two holders with null V are equal because
			// ReferenceEquals(null, null) is true.
			return this.V == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this.V);
		}

		public static bool operator ==(TileConfigurationHolder a, TileConfigurationHolder b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(TileConfigurationHolder a, TileConfigurationHolder b)
		{
			return !a.Equals(b);
		}
	}
}
