// Stands in for Plukit.Base.VectorMath (the maker's base library). src/ only names it in a using
// alias (WorldGen/WorldGenConfiguration.cs) and calls none of its members, so it holds nothing.
namespace Plukit.Base
{
	public static class VectorMath
	{
	}
}
