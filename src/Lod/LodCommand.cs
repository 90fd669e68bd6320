/*
 * Three Lod commands with implicit values: Delete is zero, Set is one and Done is two.
 */
namespace Dornenor.Lod {
	public enum LodCommand {
		Delete,
		Set,
		Done,
	}
}
