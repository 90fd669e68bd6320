/*
 * Holds one notification definition read from a Blob at construction; only LangCode stays writable
 * afterwards. Icon, translation code and sound effect default to an empty string, display time to
 * Constants.DefaultNotificationDisplayTime, and the sticky and allow-multiple flags to false.
 * Code, kind, box, box dimensions and text area width are read without defaults.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Notifications {
	public class NotificationConfiguration {

		public string Code { get; private set; }

		public string Kind { get; private set; }

		public string Icon { get; private set; }

		public string Box { get; private set; }

		public Vector2F BoxDimensions { get; private set; }

		public int DisplayTime { get; private set; }

		public string LangCode;

		public bool Sticky { get; private set; }

		public bool AllowMultiple { get; private set; }

		public string SoundEffect { get; private set; }

		public float TextAreaWidth { get; private set; }

		public NotificationConfiguration(Blob config) {
			Code = config.GetString("code");
			Kind = config.GetString("kind");
			Icon = config.GetString("icon", "");
			Box = config.GetString("box");
			BoxDimensions = config.FetchBlob("boxDimensions").GetVector2F();
			DisplayTime = (int) config.GetLong("displayTime", Constants.DefaultNotificationDisplayTime);
			LangCode = config.GetString("translationCode", "");
			Sticky = config.GetBool("sticky", false);
			AllowMultiple = config.GetBool("allowMultiple", false);
			SoundEffect = config.GetString("soundEffect", "");
			TextAreaWidth = (float)config.GetDouble("textAreaWidth");
		}
	}
}
