/*
 * Registers the "gatherable" component kind and builds a GatherableComponent from each
 * configuration blob passed to Instance.
 */
using Dornenor.Core;
using Plukit.Base;

namespace Dornenor.Gatherables {
	public sealed class GatherableComponentBuilder : IComponentBuilder {
		public string Kind() {
			return GatherableComponentBuilder.KindCode();
		}
		public static string KindCode() {
			return "gatherable";
		}
		public object Instance(Blob config) {
			return new GatherableComponent(config);
		}
	}
}
