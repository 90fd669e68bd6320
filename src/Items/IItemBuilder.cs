/*
 * Interface, keyed by Kind and disposable, that loads and builds an Item from a blob, a
 * configuration and a spare item.
 */
using System;
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Items {
	[Obfuscation(Exclude = true)]
	public interface IItemBuilder : IDisposable {
		void Load();
		Item Build(Blob blob, ItemConfiguration configuration, Item spare);
		string Kind();
	}
}
