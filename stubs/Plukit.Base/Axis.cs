// Stands in for Plukit.Base.Axis (the maker's base library): the six faces / directions of a
// tile. The value is an index 0..5 (face colour tables use (int)Axis) and is stored in a byte of
// vertex data. The alternative names are the same faces: X east-west, Y the first, Z the second
// index axis of the callers (RenderChunk's "NorthIsLessY" and "UpIsMoreZ").
namespace Plukit.Base
{
	public enum Axis : byte
	{
		PositiveX = 0,
		NegativeX = 1,
		PositiveY = 2,
		NegativeY = 3,
		PositiveZ = 4,
		NegativeZ = 5,
		None = 6,

		PosX = PositiveX,
		NegX = NegativeX,
		PosY = PositiveY,
		NegY = NegativeY,
		PosZ = PositiveZ,
		NegZ = NegativeZ,

		XPos = PositiveX,
		XNeg = NegativeX,
		YPos = PositiveY,
		YNeg = NegativeY,
		ZPos = PositiveZ,
		ZNeg = NegativeZ,

		EastIsMoreX = PositiveX,
		WestIsLessX = NegativeX,
		SouthIsMoreY = PositiveY,
		NorthIsLessY = NegativeY,
		UpIsMoreZ = PositiveZ,
		DownIsLessZ = NegativeZ,
	}
}
