/*
 * Provides the tile builder for the kind "aliased", which keeps no cache and builds the same
 * placeholder outputs whatever the definition or config. BuildDrawables allocates five corner
 * slots, each holding an empty 256-entry array, and leaves the five drawable slots null. It sets
 * an icon scale of 1 and zero offsets, and reports six non-solid, default-colored sides with no
 * collision boxes.
 */
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Tiles {
	public sealed class AliasedTileConfigurationBuilder : ITileConfigurationBuilder {
		public string Kind { get { return "aliased"; } }
		public string CacheVersion { get { return "none"; } }

		public void InvalidateCache(string tileDefinition) {
			// Nothing is cached for this kind, so there is nothing to drop.
			return;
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
			corners = new Wrapper<Wrapper<CompactVertexDrawable>[]>[5];
			// Each of the five corner slots gets a separate 256-entry array whose elements start
			// at their default value, so no slot is null even though nothing is drawn.
			corners[0] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[256]);
			corners[1] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[256]);
			corners[2] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[256]);
			corners[3] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[256]);
			corners[4] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[256]);
			iconScale = 1.0f;
			iconCollisionOffset = Vector3D.Zero;

			//allocate memory
			drawables = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[5];

			drawablesOffset = Vector3I.Zero;
			iconDrawable = DefaultDrawableAllocator.NullVertexDrawable;

			sideColors = new Vector4F[6];
			sideSolid = new bool[] { false, false, false, false, false, false };
			collisionBoxes = null;
		}

		public TileConfigurationBinding CreateBinding()
		{
			return new TileConfigurationBinding();
		}
	}
}
