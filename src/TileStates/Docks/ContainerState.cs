namespace Dornenor.TileStates.Docks {
	/// <summary>
	/// Default is not the zero value; zero is Open.
	/// </summary>
	public enum ContainerState {
		Open,
		Changing,
		Closed,
		Default,
		OpenCooking
	}
}
