/*
 * Keeps notification configurations by code, matched ignoring case, and builders by kind, and
 * turns a code plus text parameters into a Notification. CreateNotification looks up the
 * configuration, picks the builder for its kind, writes the parameters and a display revision into
 * the info blob, and lets the builder restore a notification from it. The second overload rebuilds
 * from a stored blob and passes a spare the builder may reuse. Initialize replaces the builders
 * and reloads every ".notification" file, which the lookups depend on.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Notifications {
	public sealed class NotificationDatabase {
		private readonly Dictionary<string, INotificationBuilder> _notificationBuilders = new Dictionary<string, INotificationBuilder>();
		private readonly Dictionary<string, NotificationConfiguration> _notifications = new Dictionary<string, NotificationConfiguration>(StringComparer.OrdinalIgnoreCase);
		private long _displayRevisionSource;

		/// <summary>
		/// A fresh blob carrying only the code is built, passed on and then deallocated.
		/// </summary>
		public Notification CreateNotificationFromCode(string code, Timestep step, NotificationParams textParams, bool forceNewDisplay = false) {
			var config = BlobAllocator.Blob(true);
			config.SetString("code", code);
			var result = CreateNotification(config, step, textParams, forceNewDisplay);
			Blob.Deallocate(ref config);
			return result;
		}

		public Notification CreateNotification(Blob info, Timestep step, NotificationParams textParams, bool forceNewDisplay) {
			var code = info.GetString("code");

			NotificationConfiguration notificationConfiguration;

			if (!_notifications.TryGetValue(code, out notificationConfiguration)) {
				// Throwing and catching at once gives the logged exception a stack trace. The
				// caller then gets the missing-notification entry, with the unknown code as its
				// only text parameter, instead of an error.
				try {
					throw new Exception("No such notification: " + code);
				} catch (Exception e) {
					Logger.LogException(e);
				}
				return CreateNotificationFromCode("dornenor.notifications.MissingNotification", step, NotificationParams.CreateFromString(code), forceNewDisplay);
			}

			// Bumping the shared counter gives this and all later notifications a new display
			// revision, so item notifications stop equalling or replacing those made earlier.
			if (forceNewDisplay)
				_displayRevisionSource++;

			var kind = notificationConfiguration.Kind;

			INotificationBuilder notificationBuilder;

			if (!_notificationBuilders.TryGetValue(kind, out notificationBuilder)) {
				throw new Exception("No notification builder for kind: " + kind);
			}

			// Each parameter goes under a child named by its index ("0", "1", and so on), with a
			// "type" tag and its value under "string", "int", "float" or "blob". Both logical
			// button types share "int" and differ only by tag. The count is written after the
			// loop.
			var textBlob = info.FetchBlob("textParams");

			for (var i = 0; i < textParams.Count; i++) {
				var paramBlob = textBlob.FetchBlob(IntegerStrings.ToString(i));
				switch (textParams.Types[i]) {
				case NotificationParams.ParamType.String:
				case NotificationParams.ParamType.Translation:
					paramBlob.SetString("string", textParams.StrOrTra[i]);
					if (textParams.Types[i] == NotificationParams.ParamType.String) {
						paramBlob.SetString("type", "string");
					}
					else {
						paramBlob.SetString("type", "translation");
					}
					break;
				case NotificationParams.ParamType.Int:
					paramBlob.SetLong("int", textParams.Ints[i]);
					paramBlob.SetString("type", "int");
					break;
				case NotificationParams.ParamType.GameLogicalButton:
					paramBlob.SetLong("int", textParams.Ints[i]);
					paramBlob.SetString("type", "gameLogicalButton");
					break;
				case NotificationParams.ParamType.InterfaceLogicalButton:
					paramBlob.SetLong("int", textParams.Ints[i]);
					paramBlob.SetString("type", "interfaceLogicalButton");
					break;
				case NotificationParams.ParamType.Float:
					paramBlob.SetDouble("float", textParams.Floats[i]);
					paramBlob.SetString("type", "float");
					break;
				case NotificationParams.ParamType.Item:
					textParams.Items[i].Store(paramBlob.FetchBlob("blob"));
					paramBlob.SetString("type", "item");
					break;
				default:
					throw new ArgumentOutOfRangeException();
				}
			}

			textBlob.SetLong("count", textParams.Count);
			info.SetLong("displayRevision", _displayRevisionSource);

			// No spare is passed, so the builders always construct a new notification here.
			var notification = notificationBuilder.Build(info, notificationConfiguration, null, step);
			return notification;
		}

		/// <summary>
		/// With a code, the kind comes from its configuration, and an unknown code throws. Without
		/// a code, the blob's "kind" picks the builder and the configuration passed is null.
		/// </summary>
		public Notification CreateNotification(Blob config, Notification spare, Timestep step) {
			NotificationConfiguration notificationConfiguration = null;

			var code = config.GetString("code", null);
			string kind;

			if (!code.IsNullOrEmpty()) {
				if (!_notifications.TryGetValue(code, out notificationConfiguration)) {
					throw new Exception("No such notification: " + code);
				}

				kind = notificationConfiguration.Kind;
			} else {
				kind = config.GetString("kind");
			}

			INotificationBuilder notificationBuilder;

			if (!_notificationBuilders.TryGetValue(kind, out notificationBuilder)) {
				throw new Exception("No notification builder for kind: " + kind);
			}

			return notificationBuilder.Build(config, notificationConfiguration, spare, step);
		}

		public NotificationConfiguration GetNotificationConfig(string code) {
			NotificationConfiguration notificationConfiguration;

			if (!_notifications.TryGetValue(code, out notificationConfiguration)) {
				throw new Exception("No such notification: " + code);
			}

			return notificationConfiguration;
		}

		public bool TryGetNotificationConfig(string code, out NotificationConfiguration config) {
			return _notifications.TryGetValue(code, out config);
		}

		/// <summary>
		/// Old builders are disposed before being replaced by those from Loader.Instance. Each one
		/// is loaded and registered under its Kind, and a repeated kind makes Dictionary.Add throw.
		/// </summary>
		public void Initialize() {
			foreach (var disposable in _notificationBuilders) {
				disposable.Value.Dispose();
			}
			_notificationBuilders.Clear();
			foreach (var builder in Loader.Instance<INotificationBuilder>()) {
				builder.Load();
				_notificationBuilders.Add(builder.Kind(), builder);
			}

			_notifications.Clear();

			var files = GameContext.AssetBundleManager.FindByExtension(".notification");

			var futures = new List<Future<NotificationConfiguration>>();

			foreach (var file in files) {
				var fileCapture = file;
				// Each file is parsed on the worker, and any failure is wrapped in a
				// ContentBuildException naming the file.
				futures.Add(GameContext.Worker.Execute(delegate {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var ret = new NotificationConfiguration(blob);
						Blob.Deallocate(ref blob);
						return ret;
					}
					catch (Exception e) {
						throw new ContentBuildException("Exception while processing notification file: ", fileCapture, e);
					}
				}));
			}

			// Results are awaited in file order while pumping the worker. A code already present,
			// ignoring case, makes Dictionary.Add throw.
			foreach (var step in futures) {
				GameContext.Worker.PumpWhileWaiting(step);
				var notificationConfiguration = step.Result();
				_notifications.Add(notificationConfiguration.Code, notificationConfiguration);
			}
		}
	}
}
