namespace Dornenor.TileStates.Docks {
	/// <summary>
	/// Default is the last member, not the zero value; zero is Open.
	/// </summary>
	public enum ContainerState {
		Open,
		Changing,
		Closed,
		Default,
		OpenCooking
	}
}
