// Stand-in for the GOG Galaxy SDK's InitParams (Galaxy.Api namespace): the client id and secret
// handed to GalaxyInstance.Init.
namespace Galaxy.Api {
	public class InitParams {
		internal readonly string clientID;
		internal readonly string clientSecret;

		public InitParams(string clientID, string clientSecret) {
			this.clientID = clientID;
			this.clientSecret = clientSecret;
		}
	}
}
