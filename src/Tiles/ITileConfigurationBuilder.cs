/*
 * Builds tile drawing data for a kind and exposes a cache version, cache invalidation for each
 * tile definition, and creation of a TileConfigurationBinding.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Tiles {
	[Obfuscation(Exclude = true)]
	public interface ITileConfigurationBuilder {
		string Kind { get; }
		string CacheVersion { get; }
		void InvalidateCache(string tileDefinition);

		/// <summary>
		/// Every result arrives through out parameters: nested wrapped arrays of corner and main
		/// drawables and collision boxes, plus an offset, icon data, side colors, side solidity and
		/// bottom cut-offs.
		/// </summary>
		void BuildDrawables(string tileDefinition, bool revalidate, Blob config, out Wrapper<Wrapper<CompactVertexDrawable>[]>[] corners,
			out Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawables, out Vector3I drawablesOffset, out Drawable iconDrawable,
			out Vector4F[] sideColors, out bool[] sideSolid, out Wrapper<Wrapper<CollisionBoxF[]>[]>[] collisionBoxes,
			out float iconScale, out Vector3D iconCollisionOffset, out int[] materialTileBottomCutOff);
		TileConfigurationBinding CreateBinding();
	}
}
