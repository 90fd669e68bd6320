namespace Dornenor.Data {
	/// <summary>
	/// One public server as the listing server describes it in a server list query.
	/// </summary>
	public sealed class MiniServerDefinition {
		public string Name;
		public bool HasPassword;
		public string Ip;
		public int Port;
		public int PlayerCount;
		public int PlayerLimit;
		public string BundleHash;
		public string ServerId;
	}
}
