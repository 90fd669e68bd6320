using System;
using Plukit.Base;

namespace Dornenor.Auth {
	/// <summary>
	/// Who a connection proved to be. Attributes holds the account attributes the server passes on
	/// to the client; no account service grants any here, so it stays empty.
	/// </summary>
	public sealed class PublicCredentials : IDisposable {
		public readonly string Username;
		public readonly string Uid;
		public readonly bool Valid;
		private Blob _attributes;

		public PublicCredentials(string username, string uid, bool valid) {
			Username = username;
			Uid = uid;
			Valid = valid;
			_attributes = BlobAllocator.Blob(true);
		}

		public Blob Attributes {
			get {
				if (_attributes == null) throw new ObjectDisposedException("PublicCredentials");
				return _attributes;
			}
		}

		public void Dispose() {
			if (_attributes != null) Blob.Deallocate(ref _attributes);
		}
	}
}
