/*
 * Disposable interface, keyed by Kind, that loads and builds a Notification from a blob, a
 * configuration, a spare notification and a timestep.
 */
using System;
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Notifications {
	[Obfuscation(Exclude = true)]
	public interface INotificationBuilder : IDisposable {
		void Load();
		Notification Build(Blob blob, NotificationConfiguration configuration, Notification spare, Timestep step);
		string Kind();
	}
}
