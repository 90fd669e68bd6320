/*
 * Builder for tiles of kind "nothing" that keeps no cache and returns empty results: five detail
 * levels of 256 unset corner slots, a null-vertex icon, zeroed side colours, no solid sides, and
 * null collision boxes and cutoffs.
 */
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Tiles
{
    public sealed class NothingTileConfigurationBuilder : ITileConfigurationBuilder
    {
        public string Kind { get { return "nothing"; } }

        /// <summary>
        /// Update this value anytime you have made some breaking changes that require this tile to be revalidated.
        /// </summary>
        public string CacheVersion { get { return "none"; } }

        /// <summary>
        /// Nothing is cached for this kind, so there is nothing to invalidate.
        /// </summary>
        public void InvalidateCache(string tileDefinition) {}

        public void BuildDrawables(string tileDefinition, bool revalidate, Blob config, out Wrapper<Wrapper<CompactVertexDrawable>[]>[] corners, out Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawables, out Vector3I drawablesOffset, out Drawable iconDrawable, out Vector4F[] sideColors, out bool[] sideSolid, out Wrapper<Wrapper<CollisionBoxF[]>[]>[] collisionBoxes, out float iconScale, out Vector3D iconCollisionOffset, out int[] materialTileBottomCutOff)
        {
            materialTileBottomCutOff = null;
            // Five levels of 0x100 (256) slots each, the same shape as one material corner set,
            // with every slot left unset.
            corners = new[] {
                                new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[0x100]),
                                new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[0x100]),
                                new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[0x100]),
                                new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[0x100]),
                                new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[0x100]),
                            };

            iconScale = 1;
            iconCollisionOffset = Vector3D.Zero;
            drawables = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[5];
            drawablesOffset = Vector3I.Zero;
            iconDrawable = DefaultDrawableAllocator.NullVertexDrawable;
            sideColors = new Vector4F[6];
            // All six sides default to not solid, unlike material tiles; callers receive null for
            // collisionBoxes and materialTileBottomCutOff.
            sideSolid = new bool[6];
            collisionBoxes = null;
        }

        public TileConfigurationBinding CreateBinding()
        {
            // Uses the base binding type rather than a kind-specific one.
            return new TileConfigurationBinding();
        }
    }
}
