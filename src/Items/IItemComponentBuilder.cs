/*
 * Interface, keyed by Kind, that creates an untyped component object from an item configuration
 * and a blob.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Items {
	[Obfuscation(Exclude = true)]
	public interface IItemComponentBuilder {
		string Kind();
		object Instance(BaseItemConfiguration item, Blob config);
	}
}
