// Stand-in for the GOG Galaxy SDK's IError (Galaxy.Api namespace): the error that
// GalaxyInstance.GetError reports for the last call on this thread.
namespace Galaxy.Api {
	public abstract class IError {
		public enum Type {
			UNAUTHORIZED_ACCESS,
			INVALID_ARGUMENT,
			INVALID_STATE,
			RUNTIME_ERROR
		}

		public abstract string GetName();
		public abstract string GetMsg();
		public abstract Type GetErrorType();
	}

	internal sealed class GalaxyError : IError {
		private readonly string _name;
		private readonly string _msg;
		private readonly Type _type;

		internal GalaxyError(Type type, string name, string msg) {
			_type = type;
			_name = name;
			_msg = msg;
		}

		public override string GetName() {
			return _name;
		}

		public override string GetMsg() {
			return _msg;
		}

		public override Type GetErrorType() {
			return _type;
		}

		public override string ToString() {
			return _type + " - " + _name + " " + _msg;
		}
	}
}
