/*
 * Builds widgets for the "image" type code: it rejects any config without a texture entry, then
 * runs the shared widget build and loads the config's children into the new widget.
 */
using System;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.UserInterface {
	public class ImageWidgetBuilder : IWidgetBuilder {
		public string Code() {
			return "image";
		}
		
		public Widget BuildWidget(DeviceContext context, Blob config, WidgetLoader widgetLoader) {
			var widget = new Widget();
			if (!config.Contains("texture")) {
				throw new Exception("Image widget requires texture property");
			}

			widget.Build(context, config, widgetLoader);
			widgetLoader.LoadChildren(widget, context, config);
			
			return widget;
		}
	}
}
