/*
 * Holds a sign's text and layout and copies it to and from a blob under fixed keys; FromBlob
 * builds a fresh instance from stored data.
 */
using Plukit.Base;

namespace Dornenor.TileStates.Sign {
    public class SignData {
        public Vector3D TextPosition = new Vector3D();
        public float Angle = 0;
        public int MaxLineLength = 0;
        public int MaxLines = 0;
        public int Width = 0;
        public int Height = 0;
        public string Text { get; private set; }

        public SignData() {
            Text = "";
        }

        /// <summary>
        /// Writes every field, with the offset as a nested blob and the angle widened to a double.
        /// </summary>
        public void Store(Blob blob) {
            blob.SetString("text", Text);
            blob.SetDouble("angle", Angle);
            var vec = blob.FetchBlob("offset");
            vec.SetVector3D(TextPosition);
			blob.SetLong("maxLineLength", MaxLineLength);
			blob.SetLong("maxLines", MaxLines);
	        blob.SetLong("width", Width);
	        blob.SetLong("height", Height);
        }

        /// <summary>
        /// Text defaults to empty. Every other field is overwritten only when its key exists, so
        /// missing keys keep current values, which are zeros for a new instance.
        /// </summary>
        public void Restore(Blob blob) {
            Text = blob.GetString("text", "");
            if (blob.Contains("offset"))
                TextPosition = blob.GetBlob("offset").GetVector3D();
            if (blob.Contains("angle"))
                Angle = (float) blob.GetDouble("angle");
            if (blob.Contains("maxLineLength"))
				MaxLineLength = (int) blob.GetLong("maxLineLength");
			if (blob.Contains("maxLines"))
				MaxLines = (int)blob.GetLong("maxLines");
			if (blob.Contains("width"))
			    Width = (int) blob.GetLong("width");
			if (blob.Contains("height"))
			    Height = (int) blob.GetLong("height");
		}

        public static SignData FromBlob(Blob b) {
            var data = new SignData();
            data.Restore(b);
            return data;
        }
    }
}
