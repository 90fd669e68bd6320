/*
 * Holds a resolution choice with an id, can test a width and height for a match, and writes itself
 * into a blob.
 */
using Plukit.Base;

namespace Dornenor.Client {
	public struct ResolutionOption {
		private readonly int _width;
		private readonly int _height;
		private readonly int _id;

		public ResolutionOption(int id, int width, int height) {
			_width = width;
			_height = height;
			_id = id;
		}

		public int ID {
			get { return _id; }
		}

		public int Width {
			get { return _width; }
		}

		public int Height {
			get { return _height; }
		}

		public bool Matches(int width, int height) {
			return _width == width && height == _height;
		}

		public void Store(Blob blob) {
			// Stored under the id as key, e.g. id 2 at 1920 by 1080 gives "2" = "1920x1080".
			blob.SetString(IntegerStrings.ToString(_id), _width + "x" + _height);
		}
	}
}
