/*
 * Maps widget type codes to builders and turns config blobs into widget trees. Load dispatches on
 * the config's type entry, and builders call LoadChildren, which feeds each child blob back
 * through Load.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.UserInterface {
	public class WidgetLoader {
		private readonly Dictionary<string, IWidgetBuilder> _builders = new Dictionary<string, IWidgetBuilder>();

		public WidgetLoader() {
			foreach (var builder in Loader.Instance<IWidgetBuilder>()) {
				// Two builders that share a code abort construction.
				if (_builders.ContainsKey(builder.Code())) {
					throw new Exception("IWidgetBuilder with type " + builder.GetType() + " and " + _builders[builder.Code()].GetType() + " use the same type " + builder.Code());
				}
				_builders.Add(builder.Code(), builder);
			}
		}

		public Widget Load(DeviceContext context, Blob config) {
			var type = config.GetString("type");
			
			if (!_builders.TryGetValue(type, out IWidgetBuilder builder)) {
				throw new Exception("Widget builder with type: '" + type + "' not found.");
			}
			
			return builder.BuildWidget(context, config, this);
		}

		public void LoadChildren(Widget parent, DeviceContext context, Blob config) {
			if (!config.Contains("children")) {
				return;
			}

			// Adding through parent.Children puts children inside the ContainerPart when one is
			// set.
			var list = parent.Children;
			foreach (var conf in config.GetList("children")) {
				var widget = Load(context, conf.Blob());
				list.Add(widget);
			}
		}
	}
}
