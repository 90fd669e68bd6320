/*
 * Builds and caches the render, icon, collision and cutoff data for a voxel-modelled material
 * tile. BuildDrawables takes one of two paths. It reloads its outputs from a CacheFile keyed by
 * the tile definition and CacheVersion. Or, when allowed to revalidate, it loads the layout blob
 * and voxel model named in the config and builds 256 corner drawables per model (base plus each
 * alt) with BuildCornerDrawables. It then resamples those into four coarser levels, minifies every
 * level, derives the icon with BuildIconDrawable and the bottom cutoffs with
 * DetermineMaterialTileBottomCutOff, and saves all of it. BuildCornerDrawables assembles 256 small
 * 16-cubed patterns, then stitches 27 of them per pattern into a 48-cubed buffer through
 * MaskNeighbourVoxels before meshing the centre cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Plukit.Base.Platform;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.TileStates;
using Dornenor.Voxel;
using Color = Microsoft.Xna.Framework.Color;

namespace Dornenor.Tiles
{
    /// <summary>
    /// This guy is responsible for building all our drawables for use in our tile, as well as for
    /// providing additional info like the bounding boxes, last layer cutoffs, and the side color fill.
    /// </summary>
    public sealed class MaterialTileConfigurationBuilder : ITileConfigurationBuilder
    {
        public string Kind { get { return "material"; } }

        /// <summary>
        /// Update this value anytime you have made some breaking changes that require this tile to be revalidated.
        /// </summary>
        public string CacheVersion { get { return "material.drawables.25"; } }

        /// <summary>
        /// Delegates to CacheFile.Invalidate for this definition; if that leaves the cache invalid,
        /// the next BuildDrawables takes the rebuild path, which throws unless revalidate is true.
        /// </summary>
        public void InvalidateCache(string tileDefinition)
        {
            CacheFile.Invalidate(tileDefinition);
        }

        /// <summary>
        /// Only the rebuild path writes the cache, and it throws when revalidate is false.
        /// drawables comes back in both paths as a five-slot array with nothing assigned. sideSolid
        /// and iconCollisionOffset are set outside the cache branches, so neither is stored.
        /// </summary>
        public void BuildDrawables(string tileDefinition, bool revalidate, Blob config, out Wrapper<Wrapper<CompactVertexDrawable>[]>[] corners, out Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawables, out Vector3I drawablesOffset, out Drawable iconDrawable, out Vector4F[] sideColors, out bool[] sideSolid, out Wrapper<Wrapper<CollisionBoxF[]>[]>[] collisionBoxes, out float iconScale, out Vector3D iconCollisionOffset, out int[] materialTileBottomCutOff)
        {
            // Five detail levels: slot 0 is full resolution and slots 1 to 4 hold copies resampled
            // with factors 2, 4, 8 and 16.
            corners = new Wrapper<Wrapper<CompactVertexDrawable>[]>[5];
            drawables = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[5];
            iconScale = 1;
            // (16, 0, 16) / -32 gives (-0.5, 0, -0.5), returned unchanged by both paths.
            iconCollisionOffset = new Vector3D(16, 0, 16) / -32;

            //Check for a cached version
            var cache = new CacheFile(tileDefinition, CacheVersion);
            // Cache path: every key read here must match the key and format written in the rebuild
            // branch below.
            if (cache.IsValid())
            {
                corners = cache.GetCompactVertexDrawableA2("corners");
                iconDrawable = cache.GetDrawable("icon");
                sideColors = cache.GetVector4Array("sideColors");
                drawablesOffset = cache.GetVector3I("drawablesOffset");
                // iconScale is stored as text; parsing with the invariant culture matches the
                // invariant ToString on save, so a comma-decimal locale cannot misread it.
                iconScale = (float)Double.Parse(cache.GetString("iconScale"), CultureInfo.InvariantCulture);
                // Boxes come back as a flat Vector4 array of min/max pairs, so n boxes take 2n
                // entries; e.g. 6 entries give 3 boxes, box 1 using entries 2 and 3, and an odd
                // trailing entry is dropped by the integer division.
                var cbs = cache.GetVector4Array("collisionBoxes");
                collisionBoxes = new Wrapper<Wrapper<CollisionBoxF[]>[]>[1];
                collisionBoxes[0] = new Wrapper<Wrapper<CollisionBoxF[]>[]>(new Wrapper<CollisionBoxF[]>[1]);
                collisionBoxes[0].Value[0] = new Wrapper<CollisionBoxF[]>(new CollisionBoxF[cbs.Length / 2]);
                for (var i = 0; i < collisionBoxes[0].Value[0].Value.Length; i++)
                {
                    collisionBoxes[0].Value[0].Value[i] = new CollisionBoxF
                    {
                        Min = cbs[i*2].ToVector3F(),
                        Max = cbs[i*2+1].ToVector3F()
                    };
                }
                // One cutoff per detail level, as written by the rebuild path.
                materialTileBottomCutOff = cache.GetIntArray("materialTileBottomCutOff");
            }
            else
            {
                //Make sure we are allowed to rebuild the cache
                if (!revalidate) throw new Exception(string.Format(CultureInfo.InvariantCulture, "Material configuration '{0}' needs to be rebuild.", tileDefinition));

                //Now we mark our dependacies and all that
                cache.Clear();
                // The layout and voxel resources, and below each alt model, are registered as
                // dependencies of the cleared cache before anything is built.
                cache.AddDependency(config.GetString("layout"));
                CacheFile.AddDependencyHelper(cache, config.GetString("voxels"));

                var layout = BlobResourceLoader.FetchBlob(GameContext.Resources, config.GetString("layout"));
                var voxel = VoxelResourceLoader.FetchVoxelObjectCopy(GameContext.Resources, config.GetString("voxels"));
                // Runs before collision boxes, icon and corners are derived, so all of them see
                // the optimised model.
                voxel.OptimizeInsides();

                // This handles the 4 drawables that are different for LOD and scaling
                Func<Wrapper<CompactVertexDrawable>[], int, Wrapper<CompactVertexDrawable>[]> process = ((entries, scale) =>
                {
                    // Resamples each drawable of one level by the given factor, passing it twice
                    // to the resampler. Slots whose value is null stay default, so output index i
                    // always matches input index i.
                    var output = new Wrapper<CompactVertexDrawable>[entries.Length];
                    for (var i = 0; i < entries.Length; i++)
                    {
                        if (entries[i].Value == null) continue;
                        output[i] = new Wrapper<CompactVertexDrawable>(VertexDrawableRevoxilizationResampler.Process(entries[i].Value, scale, scale));
                    }
                    return output;
                });

                // Set up some stuff of ours
                collisionBoxes = new Wrapper<Wrapper<CollisionBoxF[]>[]>[1];
                collisionBoxes[0] = new Wrapper<Wrapper<CollisionBoxF[]>[]>(new Wrapper<CollisionBoxF[]>[1]);
                // A single collision set (one outer entry holding one inner entry) containing the
                // boxes DetermineBoundingBoxes finds over the given region of the model.
                collisionBoxes[0].Value[0] = new Wrapper<CollisionBoxF[]>(voxel.DetermineBoundingBoxes(new Vector3I(16 * 12, 0, 0), new Vector3I(48, 48, 48), new Vector3I(-16 * 13, -16, -16), new Vector3I(4, 4, 4)));

                // Set up our icon image
                var offset = new Vector3F();
                // newIcon keeps the raw mesh because the side colours below are taken from it;
                // only the minimised copy becomes the icon.
                var newIcon = BuildIconDrawable(voxel, out offset, out iconScale);
                var newerIcon = VertexDrawableMinifier.MinimizeFaces(newIcon);
                // The offset is in voxel units and is divided by 16 before scaling; e.g. an offset
                // of (-24, y, -24) becomes (-1.5, y / 16, -1.5).
                iconDrawable = newerIcon.Translate(offset / 16).Scale(iconScale).CompressMatrix();

                // Generate our corners, and then our drawables per state
                var cornerSets = new List<Wrapper<CompactVertexDrawable>[]>();
                // The base model's 256 corner drawables go first, then 256 more for each alt in
                // list order, so pattern p of alt k lands at index 256 * (k + 1) + p after
                // flattening.
                cornerSets.Add(BuildCornerDrawables(voxel, layout));
                if (config.Contains("alts"))
                {
                    foreach (var alt in config.GetList("alts"))
                    {
                        // Each alt model is also a cache dependency and gets the same
                        // OptimizeInsides and layout as the base model.
                        CacheFile.AddDependencyHelper(cache, alt.GetString());
                        var altVoxel = VoxelResourceLoader.FetchVoxelObjectCopy(GameContext.Resources, alt.GetString());
                        altVoxel.OptimizeInsides();
                        cornerSets.Add(BuildCornerDrawables(altVoxel, layout));
                    }
                }

                // Flattens all corner sets into one level-0 array whose length is the sum of the
                // set lengths.
                corners[0] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(new Wrapper<CompactVertexDrawable>[cornerSets.Sum(x => x.Length)]);
                var at = 0;
                foreach (var set in cornerSets)
                {
                    foreach (var drawable in set)
                        corners[0].Value[at++] = drawable;
                }

                // Coarser levels are resampled before level 0 is minified, so every level starts
                // from the unminified meshes.
                corners[1] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(process(corners[0].Value, 2));
                corners[2] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(process(corners[0].Value, 4));
                corners[3] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(process(corners[0].Value, 8));
                corners[4] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(process(corners[0].Value, 16));

                //Now minify those for drawing efficiency
                Minify(corners[0].Value, 8, 0.001f);
                // The coarser levels use the shared search horizon and a colour-distance tolerance
                // that grows with coarseness, from 0.02 at factor 2 to 0.1 at factor 16; level 0
                // used horizon 8 and 0.001.
                Minify(corners[1].Value, Constants.MinifierSearchHorizon, 0.02f);
                Minify(corners[2].Value, Constants.MinifierSearchHorizon, 0.05f);
                Minify(corners[3].Value, Constants.MinifierSearchHorizon, 0.075f);
                Minify(corners[4].Value, Constants.MinifierSearchHorizon, 0.1f);

                //Set up our side color
                sideColors = VertexDrawableRevoxilizationResampler.FaceColors(newIcon, true);
                // Disposed only after FaceColors has read it; the icon was already built from the
                // minimised copy.
                newIcon.Dispose();

                // Material tiles always report a zero drawables offset.
                drawablesOffset = Vector3I.Zero;

                // Save everything out to the file
                cache.SetCompactDrawableA2("corners", corners);
                cache.SetDrawable("icon", iconDrawable);
                cache.SetVector4Array("sideColors", sideColors);
                cache.SetVector3I("drawablesOffset", drawablesOffset);
                // Written with the invariant culture to match the invariant parse in the cache
                // path.
                cache.SetString("iconScale", iconScale.ToString(CultureInfo.InvariantCulture));

                // Flattens the boxes into min/max Vector4 pairs with w = 0, the layout the cache
                // path reads back.
                var cboxv4 = new Vector4F[collisionBoxes[0].Value[0].Value.Length * 2];
                for (var i = 0; i < collisionBoxes[0].Value[0].Value.Length; i++)
                {
                    cboxv4[i * 2] = collisionBoxes[0].Value[0].Value[i].Min.ToVector4F(0);
                    cboxv4[i*2+1] = collisionBoxes[0].Value[0].Value[i].Max.ToVector4F(0);
                }
                cache.SetVector4Array("collisionBoxes", cboxv4);

                // Computed after Minify, so the scan sees the minified meshes and skips slots that
                // minification emptied to null.
                materialTileBottomCutOff = DetermineMaterialTileBottomCutOff(corners);
                cache.SetIntArray("materialTileBottomCutOff", materialTileBottomCutOff);

                //And dump to disk
                cache.Save();
            }
            // Set after both branches: material tiles report all six sides solid whether or not
            // the cache was used.
            sideSolid = new[] { true, true, true, true, true, true };
        }

        public TileConfigurationBinding CreateBinding()
        {
            return new MaterialTileConfigurationBinding();
        }

        /// <summary>
        /// calculates cut off for every material tile
        /// </summary>
        private static int[] DetermineMaterialTileBottomCutOff(Wrapper<Wrapper<CompactVertexDrawable>[]>[] cornersArray)
        {
            // One cutoff per detail level: the smallest value of bits 8 to 15 of any vertex's
            // packed position, taken only from pattern indices whose low four bits are all set, or
            // 0 when no such vertex exists.
            var materialTileBottomCutOff = new int[cornersArray.Length];

            for (var i = 0; i < materialTileBottomCutOff.Length; i++)
            {
                Wrapper<CompactVertexDrawable>[] corners = cornersArray[i].Value;
                // corner = 256 means there is nothing here (non-existent), we don't want to take that info into consideration
                uint minCornerBottomCutOff = 256;

                if (corners != null)
                {
                    for (var xyz = 0; xyz < corners.Length; xyz += 1)
                    {
                        // Only indices 15, 31, 47 and so on pass, 16 in every 256-pattern set;
                        // with alt sets appended, index 271 (256 + 15) also passes.
                        if ((xyz & 0x0F) != 0x0F) // we want corner that has fully filled last layer
                            continue;

                        CompactVertexDrawable cornerDrawable = corners[xyz].Value;
                        if (cornerDrawable != null)
                        {
                            for (var vertIndex = 0; vertIndex < cornerDrawable.VerticesCount; vertIndex++)
                            {
                                // Only bits 8 to 15 of the packed position are compared; the other
                                // packed bits are ignored.
                                uint y = (cornerDrawable.Vertices[vertIndex].Position.PackedValue >> 8) & 0xFF; // only interested in y for now
                                if (y < minCornerBottomCutOff)
                                {
                                    minCornerBottomCutOff = y;
                                }
                            }
                        }
                    }
                }
                // 256 cannot come from an 8-bit field, so it marks that no qualifying vertex was
                // found; e.g. a level whose qualifying meshes were all minified to null ends with
                // cutoff 0.
                if (minCornerBottomCutOff == 256)
                    minCornerBottomCutOff = 0; // if there was no corner (whole tile drawable is emptym then we don't want to cut the tile, 256 - 16 would cut it
                materialTileBottomCutOff[i] = (int)minCornerBottomCutOff;
            }
            return materialTileBottomCutOff;
        }
        /// <summary>
        /// Meshes the fixed sub-box of the model from (192, 0, 0) to (240, 48, 48) with vertex
        /// minimisation turned off. The offset starts at minus half the box size, (-24, -24, -24).
        /// Its Y is then replaced by minus the mesh's lowest Y, so the mesh bottom lands at 0. The
        /// scale is what DetermineScale returns for target (8, 16, 8) with that offset.
        /// </summary>
        private static CompactVertexDrawable BuildIconDrawable(VoxelObject obj, out Vector3F iconOffset, out float iconScalar)
        {
            var origDims = obj.Dimensions;
            var origData = obj.ColorData;
            var start = new Vector3I(16 * 12, 0, 0);
            var end = new Vector3I(16 * 15, 3 * 16, 3 * 16);
            var discardOffset = -start;
            var whole = new VoxelObject(origDims, discardOffset, start, end, origData, false);
            whole.DisableVertexMinimization();
            iconOffset = -(end - start).ToVector3F() / 2;
            var iconDrawable = whole.BuildVertices();
            // start and end are reused here to receive the mesh bounds, overwriting the region
            // corners they held.
            VertexDrawableScaler.DetermineMinMax(iconDrawable, out start, out end);
            iconOffset.Y = -start.Y;
            iconScalar = VertexDrawableScaler.DetermineScale(new Vector3F(8, 16, 8), iconDrawable, iconOffset);
            return iconDrawable;
        }

        /// <summary>
        /// Replaces each slot in place with a face-minimised mesh and stores a null value when
        /// minimisation leaves zero vertices. A slot whose value is already null ends in an
        /// exception, so this cannot run twice over an array in which some mesh has emptied.
        /// </summary>
        private static void Minify(Wrapper<CompactVertexDrawable>[] tileDrawables, int minifierHorizon, float colorDistance)
        {
            for (var i = 0; i < tileDrawables.Length; i++)
            {
                if (tileDrawables[i].Value != null)
                {
                    var boop = tileDrawables[i].Value;
                    var newDrawable = VertexDrawableMinifier.MinimizeFaces(boop, minifierHorizon, colorDistance);
                    if (newDrawable.VerticesCount == 0) newDrawable = null;
                    tileDrawables[i] = new Wrapper<CompactVertexDrawable>(newDrawable);
                }
                else
                {
                    //This isn't expected, and likely means something is wrong upstream
                    throw new Exception("Encountered tileDrawable that isn't a CompactVertexDrawable: " + tileDrawables[i].Value.GetType().FullName);
                }
            }
        }

        /// <summary>
        /// Writes one 16-cubed neighbour pattern into one of the 27 cells of the 48-cubed buffer,
        /// each offset being 0 to 2. A row of 16 pattern voxels maps to 16 consecutive buffer
        /// entries, with buffer rows 48 apart and slices 48 * 48 apart.
        /// </summary>
        private static unsafe void MaskNeighbourVoxels(int xo, int yo, int zo, int group, uint* bufferp, Wrapper<uint[]>[] cornerGroups)
        {
            fixed (uint* neighbourp = cornerGroups[group].Value)
            {
                // Cell origin: the first offset steps 16 entries, the third 16 rows of 48 and the
                // second 16 slices of 48 * 48; e.g. (1, 1, 1) starts at 16 + 768 + 36864 = 37648.
                var rowPtrOffset = xo * 16 + zo * (16 * 48) + yo * (16 * 48 * 48) + 0;
                for (var z = 0; z < 16; z++)
                {
                    for (var x = 0; x < 16; x++)
                    {
                        var ptr = bufferp + rowPtrOffset + x * 48 + z * (48 * 48);
                        var nptr = neighbourp + x * 16 + (z) * (16 * 16);

                        // An entry is overwritten only while its top byte (alpha in the Color it
                        // is later copied into) is non-zero. Once a cell entry holds a value with
                        // a zero top byte, such as an empty 0 voxel, later calls for that cell
                        // leave it alone.
                        if ((ptr[0] & 0xff000000) != 0)
                            ptr[0] = nptr[0];
                        if ((ptr[1] & 0xff000000) != 0)
                            ptr[1] = nptr[1];
                        if ((ptr[2] & 0xff000000) != 0)
                            ptr[2] = nptr[2];
                        if ((ptr[3] & 0xff000000) != 0)
                            ptr[3] = nptr[3];
                        if ((ptr[4] & 0xff000000) != 0)
                            ptr[4] = nptr[4];
                        if ((ptr[5] & 0xff000000) != 0)
                            ptr[5] = nptr[5];
                        if ((ptr[6] & 0xff000000) != 0)
                            ptr[6] = nptr[6];
                        if ((ptr[7] & 0xff000000) != 0)
                            ptr[7] = nptr[7];
                        if ((ptr[8] & 0xff000000) != 0)
                            ptr[8] = nptr[8];
                        if ((ptr[9] & 0xff000000) != 0)
                            ptr[9] = nptr[9];
                        if ((ptr[10] & 0xff000000) != 0)
                            ptr[10] = nptr[10];
                        if ((ptr[11] & 0xff000000) != 0)
                            ptr[11] = nptr[11];
                        if ((ptr[12] & 0xff000000) != 0)
                            ptr[12] = nptr[12];
                        if ((ptr[13] & 0xff000000) != 0)
                            ptr[13] = nptr[13];
                        if ((ptr[14] & 0xff000000) != 0)
                            ptr[14] = nptr[14];
                        if ((ptr[15] & 0xff000000) != 0)
                            ptr[15] = nptr[15];
                    }
                }
            }
        }

        /// <summary>
        /// Function that takes in the voxel, and generates here subvoxel drawables for every individual corner.
        /// </summary>
        private static unsafe Wrapper<CompactVertexDrawable>[] BuildCornerDrawables(VoxelObject voxelObject, Blob layout)
        {
            var origDims = voxelObject.Dimensions;
            var origData = voxelObject.ColorData;

            // Stage one: for each 8-bit pattern i, builds a 16-cubed block from eight 8-cubed
            // octants, bit n of i choosing whether octant n is copied from the model core or
            // cleared to 0.
            var neighbourPatterns = new Wrapper<uint[]>[256];

            for (var i = 0; i < 256; i++)
            {
                var xnc = new uint[16 * 16 * 16];
                neighbourPatterns[i] = new Wrapper<uint[]>(xnc);
                for (var xyz = 0; xyz < 8; xyz++)
                {
                    // Octant n sits at 8 times bit 0, bit 1 and bit 2 of n along the block axes;
                    // e.g. n = 5 gives offsets (8, 0, 8).
                    var xo = (xyz & 1) * 8;
                    var yo  = (xyz & 2) * 4;
                    var zo = (xyz & 4) * 2;
                    var isSolid = (i & (1 << xyz)) != 0;
                    if (isSolid)
                    {
                        // Copy our voxels from the core of the model into this pattern
                        var pos = layout.GetList("coreOffset");
                        // The core start comes from the layout's coreOffset list; it is reread for
                        // each solid octant but does not change.
                        var startX = (int)pos[0].GetLong();
                        var startY = (int)pos[1].GetLong();
                        var startZ = (int)pos[2].GetLong();

                        for (var cnx = 0; cnx < 8; cnx++)
                            for (var cnz = 0; cnz < 8; cnz++)
                                for (var cny = 0; cny < 8; cny++)
                                {
                                    // Source data is indexed with its first axis fastest, then
                                    // strides of Dimensions.X and Dimensions.X * Dimensions.Z. The
                                    // read is shifted by 8 minus the octant offset, so octants at
                                    // offset 0 read core positions 8 to 15 past the start and
                                    // octants at offset 8 read positions 0 to 7.
                                    var from = cny + startX + 8 - xo + ((cnz + startZ + 8 - yo) * origDims.X) + (cnx + startY + 8 - zo) * (origDims.X * origDims.Z);
                                    // for 16**3 box, all coordinates are cut in half
                                    var targ1 = (cny + xo) + (cnz + yo) * (16) + (cnx + zo) * (16 * 16);

                                    xnc[targ1] = origData[from].PackedValue;
                                }
                    }
                    else
                    {
                        // Clear this part, as it is empty
                        for (var cnx = 0; cnx < 8; cnx++)
                            for (var cnz = 0; cnz < 8; cnz++)
                                for (var cny = 0; cny < 8; cny++)
                                {
                                    // for 16**3 box, all coordinates are cut in half
                                    var targ1 = (cny + xo) + (cnz + yo) * (16) + (cnx + zo) * (16 * 16);

                                    xnc[targ1] = 0;
                                }

                    }
                }

                // Now we iterate over our layout for which chunks contribute heavily to edges
                var nei = layout.GetBlob("layout").GetList(IntegerStrings.ToString(i));
                // The layout list under IntegerStrings.ToString(i) then overrides octants. Each
                // entry is [options, [cx, cy, cz]] and copies the 8-cubed source block at 8 * (cx,
                // cy, cz) into the octant named by the low three option bits, so later entries
                // overwrite earlier ones.
                foreach (var p in nei)
                {
                    var entry = p.List();
                    var options = (int)entry[0].GetLong();
                    var coordinates = entry[1].List();

                    var xo = (options & 1) * 8;
                    var yo = (options & 2) * 4;
                    var zo = (options & 4) * 2;

                    var startX = (int)coordinates[0].GetLong() * 8;
                    var startY = (int)coordinates[1].GetLong() * 8;
                    var startZ = (int)coordinates[2].GetLong() * 8;

                    for (var cnx = 0; cnx < 8; cnx ++)
                        for (var cnz = 0; cnz < 8; cnz++)
                            for (var cny = 0; cny < 8; cny++)
                            {
                                // Unlike the core copy, this read has no +8 shift and no
                                // octant-dependent offset; the block origin is the layout
                                // coordinates times 8.
                                var from = cny + startX + ((cnz + startZ) * origDims.X) + ((cnx + startY) * origDims.X * origDims.Z);
                                // for 16**3 box, all coordinates are cut in half
                                var targ1 = (cny + xo) + ((cnz + yo) * 16) + ((cnx + zo) * 16 * 16);
                                
                                xnc[targ1] = origData[from].PackedValue;
                            }
                }
            }

            var result = new Wrapper<CompactVertexDrawable>[256];
            // Stage two: one 48-cubed scratch buffer (110592 entries) and a matching Color buffer
            // are reused for all 256 patterns, which is why the buffer is refilled with 0xFFFFFFFF
            // at the start of each pass.
            var buffer = new uint[(16 * 3) * (16 * 3) * (16 * 3)];
            var colorBuffer = new Color[(16 * 3) * (16 * 3) * (16 * 3)];

            fixed (uint* bufferp = buffer)
            {
                for (var i = 0; i < 256; i++)
                {
                    // Clear all to white (0xFFFFFFFF)
                    for (var q = 0; q < buffer.Length; q++) bufferp[q] = 0xFFFFFFFF;

                    // expands for the -1 .. +1
                    for (var siz = -1; siz <= 1; siz++)
                        for (var xo = -1; xo <= 1; xo++)
                            for (var yo = -1; yo <= 1; yo++)
                            {
                                // For each of the 27 cells around the centre, i's occupancy bits
                                // are shifted toward that neighbour. Along each shifted axis, the
                                // neighbour's half touching the centre is set from i's bits on the
                                // side facing it. Its far half is cleared in the solid mask and
                                // flagged in the empty mask.
                                var maskedSolidMask = new bool[8];
                                var maskedEmptyMask = new bool[8];

                                for (var xyz = 0; xyz < 8; xyz++)
                                {
                                    maskedSolidMask[xyz] = (i & (1 << xyz)) != 0;
                                    maskedEmptyMask[xyz] = false;
                                }

                                if (xo == -1)
                                {
                                    for (var xyz = 0; xyz < 8; xyz += 2)
                                    {
                                        maskedSolidMask[xyz + 1] = maskedSolidMask[xyz];
                                        maskedSolidMask[xyz] = false;

                                        maskedEmptyMask[xyz + 1] = maskedEmptyMask[xyz];
                                        maskedEmptyMask[xyz] = true;
                                    }
                                }
                                if (xo == 1)
                                {
                                    for (var xyz = 0; xyz < 8; xyz += 2)
                                    {
                                        maskedSolidMask[xyz] = maskedSolidMask[xyz + 1];
                                        maskedSolidMask[xyz + 1] = false;

                                        maskedEmptyMask[xyz] = maskedEmptyMask[xyz + 1];
                                        maskedEmptyMask[xyz + 1] = true;
                                    }
                                }
                                if (yo == -1)
                                {
                                    for (var xyz = 0; xyz < 8; xyz += 4)
                                    {
                                        maskedSolidMask[xyz + 2] = maskedSolidMask[xyz + 0];
                                        maskedSolidMask[xyz + 0] = false;
                                        maskedSolidMask[xyz + 3] = maskedSolidMask[xyz + 1];
                                        maskedSolidMask[xyz + 1] = false;

                                        maskedEmptyMask[xyz + 2] = maskedEmptyMask[xyz + 0];
                                        maskedEmptyMask[xyz + 0] = true;
                                        maskedEmptyMask[xyz + 3] = maskedEmptyMask[xyz + 1];
                                        maskedEmptyMask[xyz + 1] = true;
                                    }
                                }
                                if (yo == 1)
                                {
                                    for (var xyz = 0; xyz < 8; xyz += 4)
                                    {
                                        maskedSolidMask[xyz + 0] = maskedSolidMask[xyz + 2];
                                        maskedSolidMask[xyz + 2] = false;
                                        maskedSolidMask[xyz + 1] = maskedSolidMask[xyz + 3];
                                        maskedSolidMask[xyz + 3] = false;

                                        maskedEmptyMask[xyz + 0] = maskedEmptyMask[xyz + 2];
                                        maskedEmptyMask[xyz + 2] = true;
                                        maskedEmptyMask[xyz + 1] = maskedEmptyMask[xyz + 3];
                                        maskedEmptyMask[xyz + 3] = true;
                                    }
                                }
                                if (siz == -1)
                                {
                                    for (var xyz = 0; xyz < 4; xyz++)
                                    {
                                        maskedSolidMask[xyz + 4] = maskedSolidMask[xyz + 0];
                                        maskedSolidMask[xyz + 0] = false;

                                        maskedEmptyMask[xyz + 4] = maskedEmptyMask[xyz + 0];
                                        maskedEmptyMask[xyz + 0] = true;
                                    }
                                }
                                if (siz == 1)
                                {
                                    for (var xyz = 0; xyz < 4; xyz++)
                                    {
                                        maskedSolidMask[xyz + 0] = maskedSolidMask[xyz + 4];
                                        maskedSolidMask[xyz + 4] = false;

                                        maskedEmptyMask[xyz + 0] = maskedEmptyMask[xyz + 4];
                                        maskedEmptyMask[xyz + 4] = true;
                                    }
                                }

                                // The two masks are disjoint: maskedFlips holds forced-solid
                                // octants and maskedReferenced the free ones; e.g. i = 1 with only
                                // xo = -1 gives flips 0b10 and referenced 0b01010101.
                                var maskedFlips = 0;
                                var maskedReferenced = 0;
                                for (var xyz = 0; xyz < 8; xyz++)
                                {
                                    if (maskedSolidMask[xyz]) maskedFlips |= (1 << xyz);
                                    if (maskedEmptyMask[xyz]) maskedReferenced |= (1 << xyz);
                                }

                                for (var f = 0; f < 256; f++)
                                {
                                    // Every f that is a subset of the free bits yields group =
                                    // flips + f, equal to flips | f since the sets are disjoint.
                                    // E.g. 4 free bits give 16 groups, and the centre cell, with
                                    // none free, gets only group i. Over 27 cells that is 1 + 6 *
                                    // 16 + 12 * 64 + 8 * 128 = 1889 calls per pattern, in
                                    // ascending group order.
                                    var group = maskedFlips + (f & maskedReferenced);
                                    var anyInGroup = (f & maskedReferenced) == f;
                                    if (anyInGroup)
                                    {
                                        // siz + 1 goes to the parameter with the 16 * 48 * 48
                                        // stride and yo + 1 to the one with the 16 * 48 stride.
                                        MaskNeighbourVoxels(xo + 1, siz + 1, yo + 1, group, bufferp, neighbourPatterns);
                                    }
                                }
                            }

                    fixed (void* byteSrcp = &buffer[0])
                    {
                        fixed (void* byteDstp = &colorBuffer[0])
                        {
                            // Copies the uint words byte for byte into the Color array, 4 bytes
                            // per entry, so each packed value becomes one Color.
                            MemOps.Copy(byteSrcp, 0, buffer.Length, sizeof(int), byteDstp, 0, colorBuffer.Length, sizeof(int), sizeof(int) * buffer.Length);
                        }
                    }
                    // Treats the buffer as a 48-cubed model offset by -16 and limited to the range
                    // 16 to 32, the centre cell; the surrounding cells stay in the data but
                    // outside that range.
                    var subVoxel = new VoxelObject(new Vector3I(48), new Vector3I(-16), new Vector3I(16), new Vector3I(32), colorBuffer, false);
                    subVoxel.CutOffBorders().UseModelBounds().DisableVertexMinimization();
                    subVoxel.OptimizeHoles();

                    // A null mesh is replaced by the shared empty drawable, so all 256 slots hold
                    // a non-null value when Minify first reads them.
                    result[i] = new Wrapper<CompactVertexDrawable>(subVoxel.BuildVertices() ?? DefaultDrawableAllocator.NullCompactVertexDrawable);
                }
            }
            return result;
        }
    }
}
