/*
 * Turns an object tile's voxel models into render, collision and icon data, caching the expensive
 * results per tile definition. BuildDrawables either reloads drawables, side colours, solid-side
 * flags, offsets and collision boxes from a CacheFile opened with CacheVersion, or, when
 * revalidating, rebuilds and saves them. A rebuild loads each variant model, derives five detail
 * levels and three extra quarter-turn rotations, works out face solidity and collision boxes, then
 * minimizes every mesh. Both paths finish by building the icon from detail level 0, rotation 0 of
 * one chosen variant. RotateModel, DetermineSideSolid and MinimizeFaces serve only the rebuild
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Voxel;

namespace Dornenor.Tiles
{
	public sealed class ObjectTileConfigurationBuilder : ITileConfigurationBuilder
	{
		public string Kind
		{
			get
			{
				return "object";
			}
		}

		public string CacheVersion
		{
			get
			{
				return "object.drawables.43";
			}
		}

		public void InvalidateCache(string tileDefinition)
		{
			CacheFile.Invalidate(tileDefinition);
		}

		public TileConfigurationBinding CreateBinding()
		{
			return new ObjectTileConfigurationBinding();
		}

		/// <summary>
		/// Drawables are indexed [detail level 0..4].Value[rotation 0..3].Value[variant] and
		/// collision boxes [rotation].Value[variant]. If revalidate is false, an invalid cache
		/// throws instead of being rebuilt.
		/// </summary>
		public void BuildDrawables(string tileDefinition, bool revalidate, Blob config, out Wrapper<Wrapper<CompactVertexDrawable>[]>[] corners, out Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawables, out Vector3I drawablesOffset, out Drawable iconDrawable, out Vector4F[] sideColors, out bool[] sideSolid, out Wrapper<Wrapper<CollisionBoxF[]>[]>[] collisionBoxes, out float iconScale, out Vector3D iconCollisionOffset, out int[] materialTileBottomCutOff)
		{
			materialTileBottomCutOff = null;
			corners = new Wrapper<Wrapper<CompactVertexDrawable>[]>[5];
			Vector3I objectSize;
			CacheFile cacheFile = new CacheFile(tileDefinition, this.CacheVersion);
			if (cacheFile.IsValid())
			{
				drawables = cacheFile.GetCompactVertexDrawableA3("drawables");
				sideColors = cacheFile.GetVector4Array("sideColors");
				sideSolid = cacheFile.GetBoolArray("sideSolid");
				drawablesOffset = cacheFile.GetVector3I("drawablesOffset");
				iconCollisionOffset = cacheFile.GetVector3D("iconCollisionOffset");
				objectSize = cacheFile.GetVector3I("objectSize");
				// The cache stores no variant count; it is recovered from the length of level 0,
				// rotation 0.
				int variantCount = drawables[0].Value[0].Value.Length;
				collisionBoxes = new Wrapper<Wrapper<CollisionBoxF[]>[]>[4];
				for (int i = 0; i < 4; i++)
				{
					collisionBoxes[i] = new Wrapper<Wrapper<CollisionBoxF[]>[]>(new Wrapper<CollisionBoxF[]>[variantCount]);
					for (int j = 0; j < variantCount; j++)
					{
						// Each box was saved as two consecutive Vector4 values, Min then Max, so a
						// 6-entry array yields 3 boxes; the w component is dropped.
						Vector4F[] boxCorners = cacheFile.GetVector4Array(string.Concat(new string[]
						{
							"collisionBoxes-",
							IntegerStrings.ToString(i),
							"-",
							IntegerStrings.ToString(j)
						}));
						collisionBoxes[i].Value[j] = new Wrapper<CollisionBoxF[]>(new CollisionBoxF[boxCorners.Length / 2]);
						for (int k = 0; k < collisionBoxes[i].Value[j].Value.Length; k++)
						{
							collisionBoxes[i].Value[j].Value[k] = new CollisionBoxF
							{
								Min = boxCorners[k * 2].ToVector3F(),
								Max = boxCorners[k * 2 + 1].ToVector3F()
							};
						}
					}
				}
			}
			else
			{
				// An invalid cache is an error here, and the message carries the cache's own
				// reason text.
				if (!revalidate)
				{
					throw new Exception(Messages.InvalidCacheFound.FormatInvariantCulture(new object[]
					{
						tileDefinition
					}) + " : " + cacheFile.NotValidReason());
				}
				cacheFile.Clear();
				List<string> voxelFiles = new List<string>();
				if (config.Contains("variants"))
				{
					foreach (BlobEntry current in config.GetList("variants"))
					{
						voxelFiles.Add(current.GetString());
					}
				}
				else if (config.Contains("voxels"))
				{
					voxelFiles.Add(config.GetString("voxels"));
				}
				// Every voxel file is registered as a dependency of the cache.
				foreach (string voxelFile in voxelFiles)
				{
					CacheFile.AddDependencyHelper(cacheFile, voxelFile);
				}
				// This check comes after Clear, so with no models the cache has been cleared but
				// is never saved.
				if (voxelFiles.Count == 0)
				{
					throw new Exception("No voxel models defined. (Missing 'variants' or 'voxels' entry in the config')");
				}
				// Five detail levels by four rotations, each with one slot per variant.
				drawables = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[5];
				for (int l = 0; l < drawables.Length; l++)
				{
					drawables[l] = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>(new Wrapper<Wrapper<CompactVertexDrawable>[]>[4]);
					for (int m = 0; m < 4; m++)
					{
						drawables[l].Value[m] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[voxelFiles.Count]);
					}
				}
				objectSize = Vector3I.Zero;
				Vector3I footprint = Vector3I.Zero;
				// aoFloor defaults to true and turns on the ambient floor for each loaded model.
				bool hasFloor = config.GetBool("aoFloor", true);
				int variantCount = voxelFiles.Count;
				// All faces start solid and DetermineSideSolid only clears flags, so a face stays
				// solid only if every variant is opaque on it.
				sideSolid = new bool[6];
				for (int n = 0; n < sideSolid.Length; n++)
				{
					sideSolid[n] = true;
				}
				if (voxelFiles.Count >= 1)
				{
					for (int variant = 0; variant < variantCount; variant++)
					{
						// objectSize and footprint are overwritten per variant and end up with the
						// last variant's dimensions, which feed the offsets below.
						VoxelObject voxelObject = VoxelResourceLoader.FetchVoxelObjectCopy(GameContext.Resources, voxelFiles[variant]);
						objectSize = voxelObject.Size;
						footprint = new Vector3I(voxelObject.Size.X, 0, voxelObject.Size.Z);
						voxelObject.DisableVertexMinimization();
						if (hasFloor)
						{
							voxelObject.HasAmbientFloor();
						}
						// Level 0 is the full-resolution mesh, or the shared null drawable when
						// BuildVertices returns null.
						drawables[0].Value[0].Value[variant] = new Wrapper<CompactVertexDrawable>(voxelObject.BuildVertices() ?? DefaultDrawableAllocator.NullCompactVertexDrawable);
						// Levels 1 to 4 resample level 0 with factors 2, 4, 8 and 16.
						drawables[1].Value[0].Value[variant] = new Wrapper<CompactVertexDrawable>(VertexDrawableRevoxilizationResampler.Process(drawables[0].Value[0].Value[variant].Value, 2, 2));
						drawables[2].Value[0].Value[variant] = new Wrapper<CompactVertexDrawable>(VertexDrawableRevoxilizationResampler.Process(drawables[0].Value[0].Value[variant].Value, 4, 4));
						drawables[3].Value[0].Value[variant] = new Wrapper<CompactVertexDrawable>(VertexDrawableRevoxilizationResampler.Process(drawables[0].Value[0].Value[variant].Value, 8, 8));
						drawables[4].Value[0].Value[variant] = new Wrapper<CompactVertexDrawable>(VertexDrawableRevoxilizationResampler.Process(drawables[0].Value[0].Value[variant].Value, 16, 16));
						// Rotations 1 to 3 of each level are derived from that level's rotation 0
						// mesh, not from each other.
						for (int lod = 0; lod < drawables.Length; lod++)
						{
							for (int rotation = 1; rotation < 4; rotation++)
							{
								drawables[lod].Value[rotation].Value[variant] = new Wrapper<CompactVertexDrawable>(ObjectTileConfigurationBuilder.RotateModel(rotation, drawables[lod].Value[0].Value[variant].Value, voxelObject.Size));
							}
						}
						this.DetermineSideSolid(sideSolid, voxelObject);
					}
				}
				// If any axis is under 16 voxels, e.g. a 16×8×16 model, every face becomes
				// non-solid whatever its opacity.
				if (objectSize.AnyFactorSmallerThan(new Vector3I(16)))
				{
					for (int side = 0; side < sideSolid.Length; side++)
					{
						sideSolid[side] = false;
					}
				}
				// Side colours come only from the first variant's unrotated full-detail mesh,
				// taken before minimization.
				sideColors = VertexDrawableRevoxilizationResampler.FaceColors(drawables[0].Value[0].Value[0].Value, false);
				// Collision boxes are computed from level 0 before MinimizeFaces runs, because
				// that step disposes these meshes and replaces them.
				collisionBoxes = new Wrapper<Wrapper<CollisionBoxF[]>[]>[4];
				for (int rotation = 0; rotation < 4; rotation++)
				{
					collisionBoxes[rotation] = new Wrapper<Wrapper<CollisionBoxF[]>[]>(new Wrapper<CollisionBoxF[]>[variantCount]);
					for (int variant = 0; variant < variantCount; variant++)
					{
						collisionBoxes[rotation].Value[variant] = new Wrapper<CollisionBoxF[]>(VertexDrawableScaler.DetermineBoundingBoxes(drawables[0].Value[rotation].Value[variant].Value, Vector3I.Zero, 4));
					}
				}
				// Every mesh at every level, rotation and variant is replaced by its minimized
				// form.
				for (int lod = 0; lod < 5; lod++)
				{
					for (int rotation = 0; rotation < 4; rotation++)
					{
						for (int variant = 0; variant < voxelFiles.Count; variant++)
						{
							drawables[lod].Value[rotation].Value[variant] = new Wrapper<CompactVertexDrawable>(ObjectTileConfigurationBuilder.MinimizeFaces(drawables[lod].Value[rotation].Value[variant].Value));
						}
					}
				}
				// Footprint is the X/Z size with Y zeroed, so a 16×16 footprint gives (-0.5, 0,
				// -0.5).
				iconCollisionOffset = footprint.ToVector3D() / -32.0;
				cacheFile.SetCompactVertexDrawableA3("drawables", drawables);
				cacheFile.SetVector4Array("sideColors", sideColors);
				cacheFile.SetBoolArray("sideSolid", sideSolid);
				// Centres the model in a 16-wide cell using integer division, e.g. X = 10 gives 8
				// - 5 = 3, and X = 11 also gives 3.
				drawablesOffset = new Vector3I(8 - objectSize.X / 2, 0, 8 - objectSize.Z / 2);
				cacheFile.SetVector3I("drawablesOffset", drawablesOffset);
				cacheFile.SetVector3I("objectSize", objectSize);
				cacheFile.SetVector3D("iconCollisionOffset", iconCollisionOffset);
				for (int rotation = 0; rotation < 4; rotation++)
				{
					for (int variant = 0; variant < variantCount; variant++)
					{
						// Flattens each box to Min then Max with w = 0, the layout the cache
						// branch reads back.
						Vector4F[] values = new Vector4F[collisionBoxes[rotation].Value[variant].Value.Length * 2];
						int index = 0;
						for (int box = 0; box < collisionBoxes[rotation].Value[variant].Value.Length; box++)
						{
							values[index++] = collisionBoxes[rotation].Value[variant].Value[box].Min.ToVector4F(0f);
							values[index++] = collisionBoxes[rotation].Value[variant].Value[box].Max.ToVector4F(0f);
						}
						cacheFile.SetVector4Array("collisionBoxes-" + IntegerStrings.ToString(rotation) + "-" + IntegerStrings.ToString(variant), values);
					}
				}
				// Save runs last, after every entry has been set.
				cacheFile.Save();
			}
			// Both paths reach this point; the icon uses the level 0, rotation 0 variants.
			Wrapper<CompactVertexDrawable>[] iconVariants = drawables[0].Value[0].Value;
			int iconVariantCount = iconVariants.Length;
			// iconVariant defaults to 0 and is capped at the last variant, e.g. 5 with three
			// variants picks index 2.
			int iconVariantIndex = Math.Min((int)config.GetLong("iconVariant", 0L), iconVariantCount - 1);
			CompactVertexDrawable iconModel = iconVariants[iconVariantIndex].Value;
			if (iconModel != null)
			{
				// Centres the model on X and Z; Y is then set so the lowest vertex sits at zero.
				Vector3F translation = new Vector3F(-objectSize.X / 2f, 0f, -objectSize.Z / 2f);
				Vector3I min;
				Vector3I max;
				VertexDrawableScaler.DetermineMinMax(iconModel, out min, out max);
				translation.Y = -min.Y;
				// The scale is chosen so the translated model fits an 8×16×8 box. The translation
				// is divided by 16 before it is applied, and the scaled result is compressed.
				iconScale = VertexDrawableScaler.DetermineScale(new Vector3F(8f, 16f, 8f), iconModel, translation);
				iconDrawable = iconModel.Translate(translation / 16f).Scale(iconScale).CompressMatrix();
			}
			else
			{
				iconScale = 1f;
				iconDrawable = DefaultDrawableAllocator.NullCompactVertexDrawable;
			}
			// The empty-variant check below runs only when revalidating, and only after the icon
			// has been built.
			if (!revalidate)
			{
				return;
			}
			for (int variantIndex = 0; variantIndex < iconVariants.Length; variantIndex++)
			{
				if (iconVariants[variantIndex].Value == null)
				{
					throw new Exception("Empty variant at index " + variantIndex + " for tile " + tileDefinition);
				}
			}
		}

		/// <summary>
		/// Clears the flag of each bounding-box face that holds any voxel with alpha below 255.
		/// Index 3 is the y = 0 layer, 2 the top layer, 5 the z = 0 layer, 4 the far Z layer, 1 the
		/// x = 0 layer and 0 the far X layer. Models under 16 on any axis are left untouched.
		/// </summary>
		private void DetermineSideSolid(bool[] sideSolid, VoxelObject voxelObject)
		{
			if (voxelObject.Size.AnyFactorSmallerThan(new Vector3I(16)))
			{
				return;
			}
			for (int i = 0; i < voxelObject.Size.X; i++)
			{
				for (int j = 0; j < voxelObject.Size.Z; j++)
				{
					if (voxelObject.Read(i, 0, j).A < 255)
					{
						sideSolid[3] = false;
						// Setting both counters to 9999 leaves both loops at the first non-opaque
						// voxel; each face scan below uses the same exit.
						j = (i = 9999);
					}
				}
			}
			for (int k = 0; k < voxelObject.Size.X; k++)
			{
				for (int l = 0; l < voxelObject.Size.Z; l++)
				{
					if (voxelObject.Read(k, voxelObject.Size.Y - 1, l).A < 255)
					{
						sideSolid[2] = false;
						l = (k = 9999);
					}
				}
			}
			for (int m = 0; m < voxelObject.Size.X; m++)
			{
				for (int n = 0; n < voxelObject.Size.Y; n++)
				{
					if (voxelObject.Read(m, n, 0).A < 255)
					{
						sideSolid[5] = false;
						n = (m = 9999);
					}
				}
			}
			for (int x = 0; x < voxelObject.Size.X; x++)
			{
				for (int y = 0; y < voxelObject.Size.Y; y++)
				{
					if (voxelObject.Read(x, y, voxelObject.Size.Z - 1).A < 255)
					{
						sideSolid[4] = false;
						y = (x = 9999);
					}
				}
			}
			for (int z = 0; z < voxelObject.Size.Z; z++)
			{
				for (int y = 0; y < voxelObject.Size.Y; y++)
				{
					if (voxelObject.Read(0, y, z).A < 255)
					{
						sideSolid[1] = false;
						y = (z = 9999);
					}
				}
			}
			for (int z = 0; z < voxelObject.Size.Z; z++)
			{
				for (int y = 0; y < voxelObject.Size.Y; y++)
				{
					if (voxelObject.Read(voxelObject.Size.X - 1, y, z).A < 255)
					{
						sideSolid[0] = false;
						y = (z = 9999);
					}
				}
			}
		}

		/// <summary>
		/// Turns a mesh by rotation quarter turns (1 to 3) about the vertical axis and shifts it by
		/// the model's extent. It then rewrites each vertex's face index, held in the top byte of
		/// the packed colour, to match the turned orientation.
		/// </summary>
		private static CompactVertexDrawable RotateModel(int rotation, CompactVertexDrawable vertexDrawable, Vector3I dimensions)
		{
			if (rotation <= 0 || rotation > 3)
			{
				throw new ArgumentOutOfRangeException("rotation " + rotation);
			}
			Matrix4F matrix;
			Vector3I offset;
			uint[] faceMap;
			switch (rotation)
			{
			case 0:
				matrix = new Matrix4F
				{
					M11 = 1f,
					M22 = 1f,
					M33 = 1f,
					M44 = 1f
				};
				offset = Vector3I.Zero;
				faceMap = new uint[]
				{
					0u,
					1u,
					2u,
					3u,
					4u,
					5u
				};
				break;
			case 1:
				matrix = new Matrix4F
				{
					M13 = -1f,
					M22 = 1f,
					M31 = 1f,
					M44 = 1f
				};
				// Each turn is paired with a shift by the model's X or Z extent.
				offset = new Vector3I(0, 0, dimensions.X);
				// Faces 2 and 3 (top and bottom) never change; the four side faces are permuted,
				// e.g. face 0 becomes face 5 after one turn.
				faceMap = new uint[]
				{
					5u,
					4u,
					2u,
					3u,
					0u,
					1u
				};
				break;
			case 2:
				matrix = new Matrix4F
				{
					M11 = -1f,
					M22 = 1f,
					M33 = -1f,
					M44 = 1f
				};
				offset = new Vector3I(dimensions.X, 0, dimensions.Z);
				faceMap = new uint[]
				{
					1u,
					0u,
					2u,
					3u,
					5u,
					4u
				};
				break;
			case 3:
				matrix = new Matrix4F
				{
					M13 = 1f,
					M22 = 1f,
					M31 = -1f,
					M44 = 1f
				};
				offset = new Vector3I(dimensions.Z, 0, 0);
				faceMap = new uint[]
				{
					4u,
					5u,
					2u,
					3u,
					1u,
					0u
				};
				break;
			default:
				throw new ArgumentOutOfRangeException("rotation " + rotation);
			}
			matrix = Matrix4F.Multiply(matrix, Matrix4F.CreateTranslation(offset.ToVector3F()));
			CompactVertexDrawable rotated = (CompactVertexDrawable)vertexDrawable.Compile(matrix);
			for (int i = 0; i < rotated.VerticesCount; i++)
			{
				uint packed = rotated.Vertices[i].Color.PackedValue;
				// Keeps the low 24 bits and maps the top byte through faceMap, e.g. 0x01AABBCC
				// with rotation 2 becomes 0x00AABBCC.
				packed = ((packed & 16777215u) | faceMap[(int)(packed >> 24)] << 24);
				rotated.Vertices[i].Color.PackedValue = packed;
			}
			VertexDrawableFaceMarker.MarkFaces(rotated);
			return rotated;
		}

		/// <summary>
		/// Returns a face-minimized copy and disposes the input, so callers must replace their
		/// reference. An empty result is disposed and swapped for the shared null drawable.
		/// </summary>
		private static CompactVertexDrawable MinimizeFaces(CompactVertexDrawable drawable)
		{
			CompactVertexDrawable compactVertexDrawable = VertexDrawableMinifier.MinimizeFaces(drawable);
			drawable.Dispose();
			if (compactVertexDrawable.VerticesCount == 0)
			{
				compactVertexDrawable.Dispose();
				compactVertexDrawable = DefaultDrawableAllocator.NullCompactVertexDrawable;
			}
			drawable = compactVertexDrawable;
			return drawable;
		}
	}
}
