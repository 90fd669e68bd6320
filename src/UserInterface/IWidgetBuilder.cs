/*
 * Builds a Widget for its Code from a blob, using a device context and a widget loader.
 */
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.UserInterface {
	public interface IWidgetBuilder {
		string Code();
		Widget BuildWidget(DeviceContext context, Blob config, WidgetLoader widgetLoader);
	}
}
