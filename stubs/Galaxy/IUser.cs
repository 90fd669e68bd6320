// Stand-in for the GOG Galaxy SDK's IUser (Galaxy.Api namespace): signing in and the signed-in
// user. With no GOG Galaxy client nobody signs in: SignIn fails (its auth listener is never
// called), the user id is unassigned and the user is not logged on.
namespace Galaxy.Api {
	public class IUser {
		internal IUser() {
		}

		public void SignIn() {
			GalaxyInstance.SetNotRunning();
		}

		public GalaxyID GetGalaxyID() {
			GalaxyInstance.SetNotRunning();
			return new GalaxyID(GalaxyID.UNASSIGNED_VALUE);
		}

		public bool IsLoggedOn() {
			GalaxyInstance.SetNotRunning();
			return false;
		}
	}
}
