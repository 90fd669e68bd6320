/*
 * Supplies placeholder output for "compound" tiles. BuildDrawables loads no models and writes no
 * cache. It fills every out parameter with neutral values in the same nested layout the object
 * builder uses, so callers that index the results still get well-formed arrays. CreateBinding
 * pairs this kind with a CompoundTileConfigurationBinding.
 */
namespace Dornenor.Tiles
{
	public sealed class CompoundTileConfigurationBuilder : ITileConfigurationBuilder
	{
		public string Kind
		{
			get
			{
				return "compound";
			}
		}

		public string CacheVersion
		{
			get
			{
				return "compound.drawables.1";
			}
		}

		public void InvalidateCache(string tileDefinition)
		{
		}

		public void BuildDrawables(string tileDefinition, bool revalidate, Plukit.Base.Blob config, out Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[] corners, out Plukit.Base.Wrapper<Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[]>[] drawables, out Plukit.Base.Vector3I drawablesOffset, out Dornenor.Draw.Drawable iconDrawable, out Plukit.Base.Vector4F[] sideColors, out bool[] sideSolid, out Plukit.Base.Wrapper<Plukit.Base.Wrapper<CollisionBoxF[]>[]>[] collisionBoxes, out float iconScale, out Plukit.Base.Vector3D iconCollisionOffset, out int[] materialTileBottomCutOff)
		{
			materialTileBottomCutOff = null;
			// Five corner slots, one per detail level, all left null.
			corners = new Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[5];
			drawables = new Plukit.Base.Wrapper<Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[]>[5];
			iconScale = 1f;
			iconCollisionOffset = Plukit.Base.Vector3D.Zero;
			// Builds five detail levels by four rotations, each holding a single variant that
			// points at the shared null drawable, so indexing [lod].Value[rotation].Value[0] is
			// valid for every lod and rotation.
			for (int i = 0; i < drawables.Length; i++)
			{
				drawables[i] = new Plukit.Base.Wrapper<Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[]>(new Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>[4]);
				for (int j = 0; j < 4; j++)
				{
					drawables[i].Value[j] = new Plukit.Base.Wrapper<Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]>(new Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>[]
					{
						new Plukit.Base.Wrapper<Dornenor.Draw.CompactVertexDrawable>(Dornenor.Draw.DefaultDrawableAllocator.NullCompactVertexDrawable)
					});
				}
			}
			drawablesOffset = Plukit.Base.Vector3I.Zero;
			// One white colour (Vector4F.One) for each of the six cube faces.
			sideColors = new Plukit.Base.Vector4F[]
			{
				Plukit.Base.Vector4F.One,
				Plukit.Base.Vector4F.One,
				Plukit.Base.Vector4F.One,
				Plukit.Base.Vector4F.One,
				Plukit.Base.Vector4F.One,
				Plukit.Base.Vector4F.One
			};
			// All six flags stay false, so no face is reported as solid.
			sideSolid = new bool[6];
			iconDrawable = Dornenor.Draw.DefaultDrawableAllocator.NullVertexDrawable;
			// No collision boxes are produced for this kind; callers receive null.
			collisionBoxes = null;
		}

		public TileConfigurationBinding CreateBinding()
		{
			return new CompoundTileConfigurationBinding();
		}
	}
}
