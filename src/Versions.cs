/*
 * Static version strings; ContentUploadVersionCheck copies ContentFormatVersion once, when the
 * type initializes.
 */
namespace Dornenor {
	public static class Versions {
		public static string VoxelDrawableVersion = "voxeldrawable.10";
		public static string ContentFormatVersion = "sc-0.1";
		public static string ContentUploadVersionCheck = Versions.ContentFormatVersion;
	}
}
