/*
 * Internal choice between the normal view and the map view.
 */
namespace Dornenor.Logic {
	internal enum MapMode {
		Normal,
		Map
	}
}
