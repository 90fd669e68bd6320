/*
 * Provides the tile builder for the kind "aliasedobject". Its BuildDrawables ignores the
 * definition, revalidate flag and config, and fills every output with an empty placeholder. The
 * only call with an effect is cache invalidation, which hands the definition to CacheFile.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;

namespace Dornenor.Tiles {
	public sealed class AliasedObjectTileConfigurationBuilder : ITileConfigurationBuilder {
		public string Kind { get { return "aliasedobject"; } }
		public string CacheVersion { get { return "object.drawables.41"; } }

		public void InvalidateCache(string tileDefinition) {
			CacheFile.Invalidate(tileDefinition);
		}

		public TileConfigurationBinding CreateBinding()
		{
			return new TileConfigurationBinding();
		}
		
		public void BuildDrawables(
			string tileDefinition,
			bool revalidate,
			Blob config,
			out Wrapper<Wrapper<CompactVertexDrawable>[]>[] corners,
			out Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawables,
			out Vector3I drawablesOffset,
			out Dornenor.Draw.Drawable iconDrawable,
			out Vector4F[] sideColors,
			out bool[] sideSolid,
			out Wrapper<Wrapper<CollisionBoxF[]>[]>[] collisionBoxes,
			out float iconScale,
			out Vector3D iconCollisionOffset,
			out int[] materialTileBottomCutOff) {

			materialTileBottomCutOff = null;
			// Five slots left null; the aliased builder instead gives each slot its own 256-entry
			// array.
			corners = new Wrapper<Wrapper<CompactVertexDrawable>[]>[5];
			iconScale = 1.0f;
			iconCollisionOffset = Vector3D.Zero;

			//allocate memory
			drawables = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[5];

			drawablesOffset = Vector3I.Zero;
			iconDrawable = DefaultDrawableAllocator.NullVertexDrawable;

			sideColors = new Vector4F[6];
			// One flag per cube side, matching the six-entry sideColors; all start false.
			sideSolid = new bool[] { false, false, false, false, false, false };
			collisionBoxes = null;
		}
	}
}
