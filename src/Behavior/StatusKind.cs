namespace Dornenor.Behavior {
	/// <summary>
	/// What a personality Status measures. No content defines a status yet, so there are no kinds.
	/// </summary>
	public enum StatusKind {
	}
}
