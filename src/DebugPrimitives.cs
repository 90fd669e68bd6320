namespace Dornenor {
	/// <summary>
	/// Record tags of the DebugGraphics stream.
	/// </summary>
	public enum DebugPrimitives : byte {
		Finish = 0,
		Clear = 1,
		Box = 2,
		Line = 3,
		Arrow = 4,
		Cylinder = 5,
		Sphere = 6,
		Point = 7
	}
}
