// Stands in for Plukit.Base.MathF (the maker's base library): float forms of the circle constants
// (System.MathF is not in net48). Written from the callers in src/ (CharacterPainter).
namespace Plukit.Base
{
	public static class MathF
	{
		public const float Pi = (float)System.Math.PI;
		public const float HalfPi = (float)(System.Math.PI / 2);
	}
}
