/*
 * Represents one notification on screen. A NotificationConfiguration, set by Restore, supplies the
 * code, kind, icon, box and timing, and NotificationParams fill in the translated text. Two
 * deadlines are kept: CleanupStep, fixed at construction or restored, decides ShouldCleanUp;
 * _expireStep, set only by Display for non-sticky notifications, decides HasExpired. The shown
 * builders call Restore right after construction, since most members read Info.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;

namespace Dornenor.Notifications {
	public class Notification {
		protected NotificationConfiguration Info;
		protected NotificationParams _params;
		private Timestep _expireStep;
		protected Timestep CleanupStep;
		public int CombinedCount;
		public bool Displayed;

		public int SoundTriggerCounter;

		internal Notification(Timestep step) {
			_params = NotificationParams.EmptyParams;
			Info = null;
			_expireStep = Timestep.Null;
			CleanupStep = step;
		}

		public string Code() {
			return Info.Code;
		}

		public string Kind() {
			return Info.Kind;
		}

		public string SoundEffect() {
			return Info.SoundEffect;
		}

		/// <summary>
		/// For example, DisplayTime 5 shown at step 20000 expires after step 25000. Sticky
		/// notifications leave _expireStep unchanged.
		/// </summary>
		public void Display(NotificationController display, int slot, Timestep now) {
			if (!Info.Sticky)
				_expireStep = now + Info.DisplayTime * 1000L;
			RefreshDisplay(display, slot);
		}

		public virtual string GetTranslatedText() {
			return _params.Format(ClientContext.LanguageDatabase.GetTranslationString(Info.LangCode));
		}

		/// <summary>
		/// The overlay message blob is allocated, filled, sent and then deallocated. Displayed is
		/// set only after sending.
		/// </summary>
		public void RefreshDisplay(NotificationController display, int slot) {
			var message = BlobAllocator.Blob(true);
			message.SetLong("slot", slot);
			message.SetString("text", GetTranslatedText());
			message.SetString("icon", Info.Icon);
			message.SetString("box", Info.Box);
			message.FetchBlob("boxDimensions").SetVector2F(Info.BoxDimensions);
			message.SetDouble("taWidth", Info.TextAreaWidth);
			display.SendNotificationToOverlay(message);
			Blob.Deallocate(ref message);
			Displayed = true;
		}

		public bool ShouldCleanUp(Timestep step) {
			return step > CleanupStep;
		}

		public virtual bool ShouldReplaceWith(Notification other) {
			// A replacement must clean up strictly later and have the same code and equal params.
			if (other.CleanupStep <= CleanupStep)
				return false;

			return Info.Code.Equals(other.Info.Code) && _params.Equals(other._params);
		}

		public bool HasExpired(Timestep step) {
			return _expireStep > Timestep.Null && step > _expireStep;
		}

		public virtual void AssignFrom(Notification other) {
			Info = other.Info;
			_params.AssignFrom(other._params);
			_expireStep = other._expireStep;
			CleanupStep = other.CleanupStep;
			CombinedCount = other.CombinedCount;
			Displayed = false;
		}

		public virtual void CombineFrom(Notification other) {
			CleanupStep = other.CleanupStep;
			// Counts the other notification plus everything it had absorbed: with 2 here and 1
			// there, the result is 2 + 1 + 1 = 4.
			CombinedCount = CombinedCount + 1 + other.CombinedCount;
		}

		public virtual void Store(Blob blob) {
			blob.SetString("code", Info.Code);
			blob.SetString("kind", Info.Kind);
			blob.SetTimestep("cleanupStep", CleanupStep);
			blob.SetLong("count", CombinedCount);
			var textBlob = blob.FetchBlob("textParams");
			_params.Store(textBlob);
		}

		public bool HasIcon() {
			return !Info.Icon.IsNullOrEmpty();
		}

		public virtual void Restore(NotificationConfiguration config, Blob blob) {
			Info = config;
			// Without "cleanupStep", the value given at construction is kept. The code and kind
			// come from config, not from the blob.
			if (blob.Contains("cleanupStep")) {
				CleanupStep = blob.GetTimestep("cleanupStep");
			}
			var paramsBlob = blob.GetBlob("textParams");
			CombinedCount = (int) blob.GetLong("count", 0);
			_params.Restore(paramsBlob);
		}

		public bool Sticky() {
			return Info.Sticky;
		}

		public override bool Equals(object not) {
			var notification = not as Notification;

			if (notification == null || Info == null || notification.Info == null)
				return false;

			if (!Info.Code.Equals(notification.Info.Code))
				return false;

			if (!_params.Equals(notification._params))
				return false;

			if (CleanupStep == notification.CleanupStep)
				return true;

			// Same code and params with different cleanup steps still match when AllowMultiple is
			// false and the steps are under 1000000 apart, such as 5000000 and 5600000.
			return !Info.AllowMultiple && System.Math.Abs(CleanupStep - notification.CleanupStep) < 1000000L;
		}

		public override int GetHashCode() {
			unchecked { return Info.Code.GetHashCode() ^ (int) CleanupStep.Step; }
		}
	}
}
