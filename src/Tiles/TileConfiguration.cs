/*
 * Loads one tile definition blob into a configuration and derives the rendering, collision,
 * lighting and placement data that the rest of the game queries per tile. The constructor runs in
 * a fixed order: it fetches the blob, copies plain settings through SetFromBinding, optionally
 * builds drawables and collision boxes, derives offsets and bounding boxes, attaches components,
 * runs Check and then may release the drawables. After loading, most methods decode a packed uint
 * variant. When Recoloration is on, the low 10 bits hold two 5-bit colour axes, bits 10–11 hold a
 * quarter-turn rotation, and the alt sits under AltMask at AltMaskShift. Compound helpers
 * translate between a multi-cell layout, its core cell and filler tiles whose variant encodes the
 * offset back to the core. Seasonal holders can share drawable and collision arrays with their
 * variants through CopySeasonalContentFrom and ResolveSeasonalContent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Draw;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles.TileComponents;
using Dornenor.Translation;

namespace Dornenor.Tiles {

    /// <summary>
    /// One instance per loaded tile definition. CanonicalConfiguration points at the instance
    /// itself unless ResolveSeasonalContent redirects it to a seasonal holder. Dispose may be
    /// called once.
    /// </summary>
    public sealed class TileConfiguration : IDisposable {
        /// <summary>
        /// A filler cell of a compound tile. When set, the constructor zeroes every offset, Check
        /// forbids attach and push-out flags, FetchBoundingBox throws, and only such tiles may be
        /// decoded by CompoundOffset.
        /// </summary>
        public bool CompoundFiller;
        /// <summary>
        /// Filled in the constructor from the registered component builders whose key appears in
        /// the blob. Dispose disposes it and sets it to null, so component queries fail after
        /// disposal.
        /// </summary>
        public Components Components = new Components();
        public bool Solid;
        public bool Open;
        public bool LightEmitter;
        /// <summary>
        /// Linear colour of the +Y face, taken from LinearFaceColor after drawables are built.
        /// </summary>
        public Vector4F LightingColor;
        /// <summary>
        /// EmissiveColor multiplied by Light with no clamping; EmissiveColorPreCalced is the
        /// clamped byte form of this value.
        /// </summary>
        public Vector4F EmissiveColorPreLighted;
        /// <summary>
        /// Sixteen set bits placed directly above the tile id bits, at VariantMaskShift;
        /// MakeTile(variant) shifts a variant into this range.
        /// </summary>
        public uint VariantMask;
        public int VariantMaskShift;
        /// <summary>
        /// Corner drawables indexed [scale][key + alt * 256], read by FetchCorner; the constructor
        /// rejects OrientationVariants when a scale-0 corner table exists.
        /// </summary>
        private Wrapper<Wrapper<CompactVertexDrawable>[]>[] _corners;
        /// <summary>
        /// Detail drawables indexed [scale][rotation][alt]; the constructor requires exactly 5
        /// scales when present. Any level may hold null.
        /// </summary>
        private Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] _drawables;
        /// <summary>
        /// In voxels, 16 per tile; divided by 16 to give DrawablesTileOffset and used unscaled in
        /// the render matrices.
        /// </summary>
        private Vector3I _drawablesOffset;
        public AutoTileInfo AutoTiles;
        public DockConfiguration DockDefinition;

        /// <summary>
        /// Number of alts. Check requires it to be above zero and at most AltMask + 1, and every
        /// alt read from a variant is reduced modulo this count.
        /// </summary>
        public int AltsCount;
        public bool QuestTSEAppearsOnMap;
        public bool AttachToBelow;
        public bool AttachToAbove;
        public bool AttachToSide;
        public bool WallPushOut;

        public float Bouncyness;
        public string Code;
        public string RepresentativeTile;
        public bool Collision;
        public string StepSoundGroup;
        public Wrapper<ColorCorrection>[] ColorCorrection;
        public string DamageSoundGroup;
        public string PullSoundGroup;
        /// <summary>
        /// sRGB colour of the +Y face.
        /// </summary>
        public Color ExportColor;
        /// <summary>
        /// Indexed by Axis; the sRGB conversion of LinearFaceColor, and the source of the colours
        /// in _faceColorCube.
        /// </summary>
        public Color[] FaceColor;
        public Vector4F[] LinearFaceColor;
        public bool[] FaceSolid;
        public bool FixedMapping;
        public Drawable Icon;
        public string Kind;
        public float Light;
        public Vector4F EmissiveColor;
        public RootedColor EmissiveColorPreCalced;
        public RootedColor LightEmitterColor;
        /// <summary>
        /// Base ChunkTile value used by MakeTile; FixedMapping is true whenever it is non-zero.
        /// </summary>
        public uint Mapping;
        public string PlaceSoundGroup;
        public string InteractEffect;
        public string InteractActionTrigger;
        public string InteractVerb;
        public long PlacementPreviewVariant;
        public long IconVariant;
        /// <summary>
        /// Divided by 255 to give the z-bias in FetchDrawable, so 51 becomes 0.2.
        /// </summary>
        public long Priority;
        public bool Recoloration;
        public bool OrientationVariants;
        public bool RandomizePosition;
        /// <summary>
        /// One flag per alt, sized AltsCount in SetFromBinding and indexed by the decoded alt.
        /// </summary>
        public bool[] RandomizeVerticalPosition;
        public string Source;
        public bool Unbreakable;
        public bool CanGrowFlowers;
        public string TileStateKind;
        public string MerchantKind;
        public bool PrefetchTileState;
        public string CustomRenderVoxels;
        public bool UseCustomRendering;
        public string Animation;
        public string SpawnAction;
        public bool Anchored;
        public bool SmoothRecolorationOnPlace;
        /// <summary>
        /// Cells of the compound along X, Y and Z; 1x1x1 means a single-cell tile unless
        /// CompoundFiller is set.
        /// </summary>
        public Vector3I CompoundSize;
        /// <summary>
        /// One entry per compound cell. X varies fastest, then Z, then Y, and SetFromBinding reads
        /// the layers with the top layer first.
        /// </summary>
        public CompoundTileSpecification[] CompoundSpecification;
        /// <summary>
        /// Cell coordinates of the Core entry. It is left equal to CompoundSize when no Core
        /// exists, which Check rejects.
        /// </summary>
        public Vector3I CompoundCoreOffset;
        public Wrapper<string>[] CompoundStandinCodes;
        public TileConfiguration[] CompoundStandin;
        /// <summary>
        /// Six one-quad drawables indexed by Axis, built by BuildFaceColorCube and appended by
        /// FetchFace.
        /// </summary>
        private Wrapper<CompactVertexDrawable>[] _faceColorCube;

        /// <summary>
        /// True when any drawable at any scale, rotation or alt has vertices; it is computed before
        /// drawables may be released.
        /// </summary>
        public bool HasDrawable;

        /// <summary>
        /// Indexed [rotation][alt][box] and scaled to tile units in the constructor.
        /// </summary>
        public Wrapper<Wrapper<CollisionBoxF[]>[]>[] CollisionBoxes;
        /// <summary>
        /// One union box per rotation and alt, with the same shape as CollisionBoxes. For the tile
        /// state kinds listed in the constructor, Max.Y is raised to cover the compound height.
        /// </summary>
        public Wrapper<CollisionBoxF[]>[] BoundingBoxes;
        /// <summary>
        /// Only set for the tile state kinds listed in the constructor, and holds their bounding
        /// boxes before the height stretch. FetchModelBoundingBox prefers it over BoundingBoxes.
        /// </summary>
        public Wrapper<CollisionBoxF[]>[] ModelBoundingBoxes;

        /// <summary>
        /// How far the collision reaches above one tile; zero for non-solid or filler tiles.
        /// </summary>
        public float TopOffset;
        public float BottomOffset;
        /// <summary>
        /// Four extents, for back (+Z) and right (+X) past one tile, then front (-Z) and left (-X)
        /// below zero, read by both SideOffset overloads.
        /// </summary>
        public float[] SideOffsets;
        public bool CompoundComponent;
        public int PathFindingPenalty;
        public bool PathFindingCollision;

        public int StackSizeLimit;

        public float IconScale;
        public Vector3D IconCollisionOffset;
        public HashSet<string> Categories;
        public bool Searchable;

        /// <summary>
        /// Stored unrotated; the public accessors rotate it by the tile's rotation bits when
        /// OrientationVariants is set.
        /// </summary>
        private DirectionMask _attachmentDirections;
        private DirectionMask _placementDirections;
        /// <summary>
        /// Union of placement and attachment directions, computed in SetFromBinding.
        /// </summary>
        private DirectionMask _connectableDirections;
        public bool Floats;
        public bool FloatingAnchor;
        public bool DestructionLogicNoSupport;
        public bool Material;
        public string DescriptionImage;

        /// <summary>
        /// Assigned only in the constructor. It is Constants.TileAltMask when recolorable,
        /// otherwise 1023 at shift 0, so the alt then shares the low 10 bits.
        /// </summary>
        private readonly uint AltMask;
        private readonly int AltMaskShift;
        public int[] MaterialTileBottomCutOff;
        private Vector3I _frontSide;
        /// <summary>
        /// The instance itself after construction; ResolveSeasonalContent points seasonal variants
        /// at their holder.
        /// </summary>
        public TileConfiguration CanonicalConfiguration;
        public bool TotemCeiling;
        public ItemConfiguration ItemConfiguration;
        /// <summary>
        /// _drawablesOffset converted to tile units, e.g. (8, 0, -16) voxels becomes (0.5, 0, -1).
        /// </summary>
        public Vector3F DrawablesTileOffset;
        /// <summary>
        /// Fast path for single-cell, non-rotating materials. FetchCollisionBoxes then returns the
        /// cached rotation-0, alt-0 data without decoding the variant.
        /// </summary>
        public bool BasicMaterialCollision;
        public CollisionBoxF[] BasicMaterialCollisionBoxes;
        public CollisionBoxF BasicMaterialBoundingBox;
        public bool CanBreakDuringFestival;
        public bool CanBeGifted;

        /// <summary>
        /// Role of each cell in CompoundSpecification. Empty cells are skipped by placement and
        /// occupancy, Compound cells become filler tiles, and the Core cell is the tile itself.
        /// </summary>
        public enum CompoundTileSpecification {
            Core,
            Empty,
            Compound
        }

        public enum CompoundTileHeading {
            Core,
            PositiveX,
            NegativeX,
            PositiveY,
            NegativeY,
            PositiveZ,
            NegativeZ
        }

        /// <summary>
        /// Set by the first Dispose; a second call throws ObjectDisposedException.
        /// </summary>
        public bool Disposed;
        /// <summary>
        /// Set in the constructor when Categories contains "stairs" or "steps".
        /// </summary>
        public bool PathFindingStairStep;
        /// <summary>
        /// True when the spreadable component was attached from the blob.
        /// </summary>
        public bool Spreadable;

        /// <summary>
        /// Builds a configuration from a resource path. revalidate is only passed on to
        /// BuildDrawables. construct controls whether drawables, face colours and collision boxes
        /// are built at all. disposeDrawables releases the built drawables once HasDrawable and the
        /// bounds are known. The blob is deallocated at the end, after every reader has used it.
        /// </summary>
        public TileConfiguration(string tileDefinition, bool revalidate, bool construct, bool disposeDrawables) {
            CanonicalConfiguration = this;
            Source = tileDefinition;
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, tileDefinition);
            Kind = blob.GetString("kind");
            var configurationBuilder = GameContext.TileDatabase.GetTileConfigurationBuilder(Kind);
            var binding = configurationBuilder.CreateBinding();
            binding.FromBlob(blob);
            binding.Source = tileDefinition;
            // Defaults to true when the blob has no such key.
            CanBreakDuringFestival = blob.GetBool("canBreakDuringFestival", true);
            // Must run before the construct block, because the Open, Solid, Collision and
            // OrientationVariants checks there read values it copies.
            SetFromBinding(binding);

            if (construct) {
                if (Open) {
                    if (Solid || Collision) {
                        throw new Exception("Open objects can not also be Solid or have Collision");
                    }
                }
                Drawable icon;
                // Fills the corner and detail tables, the icon, the per-face colours and solidity,
                // the collision boxes and the material cut-off array in one call, all in voxel
                // units.
                configurationBuilder.BuildDrawables(tileDefinition, revalidate, blob, out _corners, out _drawables, out _drawablesOffset, out icon,out  LinearFaceColor, out FaceSolid, out CollisionBoxes, out IconScale, out IconCollisionOffset, out MaterialTileBottomCutOff);
                DrawablesTileOffset = _drawablesOffset.ToVector3F() / 16;
                // Scales each collision box from voxels to tiles, so a box reaching (16, 32, 16)
                // ends at (1, 2, 1). Each element is written back after it is changed.
                if (CollisionBoxes != null) {
                    for (int i = 0; i < CollisionBoxes.Length; i++) {
                        for (int j = 0; j < CollisionBoxes[i].Value.Length; j++) {
                            for (int k = 0; k < CollisionBoxes[i].Value[j].Value.Length; k++) {
                                var collisionBox = CollisionBoxes[i].Value[j].Value[k];
                                collisionBox.Min = collisionBox.Min / 16f;
                                collisionBox.Max = collisionBox.Max / 16f;
                                CollisionBoxes[i].Value[j].Value[k] = collisionBox;
                            }
                        }
                    }
                }
                // Corner drawables cannot be rotated, so a tile with a scale-0 corner table may
                // not declare OrientationVariants.
                if (OrientationVariants && _corners[0].Value != null) {
                    throw new Exception("Not implemented, can't rotate tiles, only drawables");
                }
                Icon = icon;
                // One sRGB colour per face, converted from the linear colours BuildDrawables
                // produced.
                FaceColor = new Color[LinearFaceColor.Length];
                for (int i = 0; i < LinearFaceColor.Length; i++) {
                    FaceColor[i] = LinearFaceColor[i].FromLinearVec4ToSrgbColor();
                }
                // The top face gives both the export colour and the lighting colour.
                ExportColor = FaceColor[(int)Axis.PositiveY];
                LightingColor = LinearFaceColor[(int)Axis.PositiveY];
                // Needs FaceColor to be filled first, since every quad takes its colour from it.
                BuildFaceColorCube();
            }
            // Sets the sixteen-bit variant field to start at bit TileIdMaskSize. MakeTile(variant)
            // relies on this shift.
            VariantMaskShift = Constants.TileIdMaskSize;
            VariantMask = ((1u << 16) - 1) << VariantMaskShift;

            // Only these tile state kinds get ModelBoundingBoxes and the height-stretched
            // BoundingBoxes below.
            var lookForTSEBounds = TileStateKind == "dornenor.tileState.Dock"
                                   || TileStateKind == "dornenor.tileState.MerchantDock"
                                   || TileStateKind == "dornenor.tileState.MerchantSellBox"
                                   || TileStateKind == "dornenor.tileState.ShippingDock"
                                   || TileStateKind == "dornenor.tileState.ShopCounter";

            // Compute TopOffset, BottomOffset, SideOffsets from CollisionBoxes
            double TopMinOffset = 10000;
            // Sentinels of plus and minus 10000 let the first box replace them. Extremes are
            // gathered over every rotation and alt at once, not per variant.
            double TopMaxOffset = -10000;
            double LeftOffset = 10000;
            double RightOffset = -10000;
            double FrontOffset = 10000;
            double BackOffset = -10000;
            if (CollisionBoxes != null) {
                // Built with the same [rotation][alt] shape as CollisionBoxes, holding one merged
                // box per alt.
                BoundingBoxes = new Wrapper<CollisionBoxF[]>[CollisionBoxes.Length];
                for (int rotIndex = 0; rotIndex < CollisionBoxes.Length; rotIndex++) {
                    var rotBounds = new CollisionBoxF[CollisionBoxes[rotIndex].Value.Length];
                    BoundingBoxes[rotIndex] = new Wrapper<CollisionBoxF[]>(rotBounds);
                    for (int altIndex = 0; altIndex < CollisionBoxes[rotIndex].Value.Length; altIndex++) {
                        var boxes = CollisionBoxes[rotIndex].Value[altIndex].Value;
                        // An alt with no boxes keeps a default CollisionBoxF as its bounding box.
                        var combined = new CollisionBoxF();
                        if (boxes.Length > 0) {
                            combined = boxes[0];
                            // Each box widens the six running extremes and is merged into the
                            // alt's combined box.
                            for (int i = 0; i < boxes.Length; i++) {
                                TopMaxOffset = Math.Max(TopMaxOffset, boxes[i].Max.Y);
                                RightOffset = Math.Max(RightOffset, boxes[i].Max.X);
                                BackOffset = Math.Max(BackOffset, boxes[i].Max.Z);

                                TopMinOffset = Math.Min(TopMinOffset, boxes[i].Min.Y);
                                LeftOffset = Math.Min(LeftOffset, boxes[i].Min.X);
                                FrontOffset = Math.Min(FrontOffset, boxes[i].Min.Z);


                                combined = combined.Combine(boxes[i]);
                            }
                        }
                        rotBounds[altIndex] = combined;
                    }
                }
            }
            // Indexes BoundingBoxes directly, so these tile state kinds must have collision boxes.
            // The unstretched box is saved first, then Max.Y is raised to at least CompoundSize.Y
            // - CompoundCoreOffset.Y. For a 3-tall compound with its core at Y 0, a box ending at
            // 1.5 is raised to 3.
            if (lookForTSEBounds) {
                ModelBoundingBoxes = new Wrapper<CollisionBoxF[]>[BoundingBoxes.Length];
                for (int rotIndex = 0; rotIndex < BoundingBoxes.Length; rotIndex++) {
                    var rotBounds = new CollisionBoxF[BoundingBoxes[rotIndex].Value.Length];
                    ModelBoundingBoxes[rotIndex] = new Wrapper<CollisionBoxF[]>(rotBounds);
                    for (int altIndex = 0; altIndex < BoundingBoxes[rotIndex].Value.Length; altIndex++) {
                        ModelBoundingBoxes[rotIndex].Value[altIndex] = BoundingBoxes[rotIndex].Value[altIndex];
                        BoundingBoxes[rotIndex].Value[altIndex].Max = new Vector3F(ModelBoundingBoxes[rotIndex].Value[altIndex].Max.X, Math.Max(ModelBoundingBoxes[rotIndex].Value[altIndex].Max.Y, CompoundSize.Y - CompoundCoreOffset.Y), ModelBoundingBoxes[rotIndex].Value[altIndex].Max.Z);
                    }
                }
            }
            // Converts the extremes into overhangs. A highest Max.Y of 1.25 gives TopOffset 0.25.
            // A lowest Min.X of -0.125 gives SideOffsets[3] = 0.125. Back and right subtract the
            // one tile the cell already covers; front and left negate the minimum.
            TopOffset = (float)TopMaxOffset - 1f; // top is allowed to stick X block up
            BottomOffset = (float)TopMinOffset;
            SideOffsets = new float[4];
            SideOffsets[0] = (float)BackOffset - 1;
            SideOffsets[1] = (float)RightOffset - 1; // Right is allowed to stick X block 
            SideOffsets[2] = (float)-FrontOffset;
            SideOffsets[3] = (float)-LeftOffset;
            // Only solid, non-filler tiles keep overhangs; every other tile reports all zeros.
            if (!Solid || CompoundFiller) {
                TopOffset = 0;
                BottomOffset = 0;
                SideOffsets[0] = 0;
                SideOffsets[1] = 0;
                SideOffsets[2] = 0;
                SideOffsets[3] = 0;
            }
            // Attached tiles may not overhang on the side they attach through; the check runs
            // after the zeroing above.
            if (AttachToBelow)
                if (TopOffset != 0)
                    throw new Exception("TopOffset must be 0 when AttachToBelow is used");
            if (AttachToAbove)
                if (BottomOffset != 0)
                    throw new Exception("BottomOffset must be 0 when AttachToAbove is used");
            if (AttachToSide)
                for (int i = 0; i < SideOffsets.Length; i++)
                    if (SideOffsets[i] != 0)
                        throw new Exception("SideOffsets must be 0 when AttachToSide is used");

            // Walks every scale, rotation and alt, tolerating null at each level, and sets the
            // flag on the first drawable with vertices.
            HasDrawable = false;
            if (_drawables != null) {
                // The render code indexes five detail scales, so any other count is rejected at
                // load.
                if (_drawables.Length != 5) {
                    throw new Exception("Expected 5 detail scales for drawables.");
                }
                for (int i = 0; i < _drawables.Length; i++)
                    if (_drawables[i].Value != null)
                        for (int j = 0; j < _drawables[i].Value.Length; j++)
                            if (_drawables[i].Value[j].Value != null)
                                for (int k = 0; k < _drawables[i].Value[j].Value.Length; k++) {
                                    if (_drawables[i].Value[j].Value[k].Value != null)
                                        if (_drawables[i].Value[j].Value[k].Value.VerticesCount > 0)
                                            HasDrawable = true;
                                }
            }

            // Tile component builders receive this configuration and their own sub-blob. They run
            // before the general builders below, which receive only the sub-blob. Only keys
            // present in the blob create components.
            foreach (var builder in GameContext.TileComponentBuilders) {
                Blob componentBlob;
                if (blob.TryGetBlob(builder.Key, out componentBlob)) {
                    Components.SetTypeless(builder.Value.Instance(this, componentBlob));
                }
            }

            foreach (var builder in GameContext.GeneralComponentBuilders) {
                Blob componentBlob;
                if (blob.TryGetBlob(builder.Key, out componentBlob)) {
                    Components.SetTypeless(builder.Value.Instance(componentBlob));
                }
            }

            // Both flags depend on components, so they can only be set after both builder loops.
            Anchored = Components.Contains<AnchorHelperTileComponent>();
            Spreadable = Components.Contains<LivingWorld.SpreadableComponentBuilder.SpreadableComponent>();

            Material = Kind == "material";
            // Anything bigger than one cell, or any filler cell, takes the compound paths in
            // rendering and collision.
            CompoundComponent = CompoundSize != Vector3I.One || CompoundFiller;

            // Recolorable tiles use the shared alt field. Others read the alt from the low 10 bits
            // unshifted, where no colour data is stored for them.
            if (Recoloration) {
                AltMask = Constants.TileAltMask;
                AltMaskShift = Constants.TileAltMaskShift;
            } else {
                AltMask = 1023; // all the bits that arent keeping the alt
                AltMaskShift = 0;  // we will modify our desierd alt to just match up with this unchanged alt anyway
            }

            // Runs after components and the alt mask are set, because Check tests tool components,
            // Anchored and AltMask.
            Check();

            // Releases drawables, corners and the icon after HasDrawable and all bounds are known,
            // so the configuration keeps its flags and collision data without holding render data.
            if (disposeDrawables) {
                if (_drawables != null) {
                    for (int i = 0; i < _drawables.Length; i++)
                        if (_drawables[i].Value != null)
                            for (int j = 0; j < _drawables[i].Value.Length; j++)
                                if (_drawables[i].Value[j].Value != null)
                                    for (int k = 0; k < _drawables[i].Value[j].Value.Length; k++)
                                        if (_drawables[i].Value[j].Value[k].Value != null) {
                                            _drawables[i].Value[j].Value[k].Value.Dispose();
                                        }
                    _drawables = null;
                }
                if (_corners != null) {
                    for (int j = 0; j < _corners.Length; j++) {
                        var type = _corners[j].Value;
                        if (type != null) {
                            for (int i = 0; i < type.Length; i++) {
                                var v = type[i].Value;
                                if (v != null) {
                                    v.Dispose();
                                }
                            }
                        }
                    }
                    _corners = null;
                }
                if (Icon != null) {
                    Icon.Dispose();
                    Icon = null;
                }
            }

            // Light is capped at 1 for the emitted colour. Light 2.5 uses factor 1.0, and Light
            // 0.4 scales EmissiveColor by 0.4.
            if (LightEmitter) {
                LightEmitterColor = (EmissiveColor * Math.Min(1.0f, Light)).FromLinearVec4ToRootedColor();
            } else
                LightEmitterColor = RootedColor.Black;

            // Does nothing when the drawables were released above, since _drawables is then null.
            ApplyLightEmitterColorToDrawables();

            // Single-cell, non-rotating materials get their rotation-0, alt-0 boxes cached for
            // FetchCollisionBoxes. The cache stays null or zero when no boxes exist.
            BasicMaterialCollision = !CompoundComponent && Material && !OrientationVariants;
            if (BasicMaterialCollision) {
                BasicMaterialCollisionBoxes = CollisionBoxes != null ? CollisionBoxes[0].Value[0].Value : null;
                BasicMaterialBoundingBox = BoundingBoxes != null ? BoundingBoxes[0].Value[0] : CollisionBoxF.Zero;
            }

            // The sky, compound and compound collision codes and seasonal variant holders get no
            // item configuration; every other tile gets one built from this configuration.
            if (Code != Constants.SkyCode
                && Code != Constants.CompoundCode
                && Code != Constants.CompoundCollisionCode
                && !Components.Contains<SeasonVariantsTileComponent>()) {
                ItemConfiguration = new ItemConfiguration(this);
            }
            // Categories comes from the binding and must be non-null here.
            if (Categories.Contains("stairs") || Categories.Contains("steps")) {
                PathFindingStairStep = true;
            }

            // Released last, since the component builders above read sub-blobs from it.
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Writes LightEmitterColor into every non-null detail drawable; returns immediately when
        /// the drawables were released or never built.
        /// </summary>
        private void ApplyLightEmitterColorToDrawables() {
            if (_drawables == null) {
                return;
            }
            for (int i = 0; i < _drawables.Length; i++)
                if (_drawables[i].Value != null)
                    for (int j = 0; j < _drawables[i].Value.Length; j++)
                        if (_drawables[i].Value[j].Value != null)
                            for (int k = 0; k < _drawables[i].Value[j].Value.Length; k++)
                                if (_drawables[i].Value[j].Value[k].Value != null) {
                                    _drawables[i].Value[j].Value[k].Value.Emissive = LightEmitterColor;
                                }
        }

        /// <summary>
        /// Throws on the first violated loading rule, so only the first problem of a definition is
        /// reported. Also looks up every named sound, effect and animation so that each name is
        /// resolved during loading.
        /// </summary>
        public void Check() {
            // Colliding tiles must have bounding boxes. The rotation-0, alt-0 box may reach at
            // most one tile below zero or past the compound size on each axis. For size (2, 1, 2),
            // a Max.X of 2.5 passes at 0.5 and 3.25 fails at 1.25.
            if (Collision) {
                var box = BoundingBoxes[0].Value[0];
                var originalBoxMin = box.Min;
                var originalBoxMax = box.Max - CompoundSize.ToVector3F();
                if (originalBoxMin.MinAxisValue() < -1f || originalBoxMax.MaxAxisValue() > 1f) {
                    throw new Exception("The Size of the compound for " + Code + " does not match the Bounding Box of the Asset." +
                                        " Each axis of Size must be within 1 tile (+ or - 16 voxels) of the asset." +
                                        " The bounding box is " + box + " while the compound size is " + CompoundSize +
                                        ". Note that empty space does not count towards size.");
                }
            }
            // Each rotation-0 alt box is converted back to voxels, floored or ceiled, and shifted
            // by the drawable offset, then must fit the fixed render limits. For example a Max of
            // (3, 6, 3) with no offset becomes (48, 96, 48) and passes.
            if (BoundingBoxes != null) {
                var allRotationBoxes = BoundingBoxes[0].Value;
                foreach (var alts in allRotationBoxes) {
                    var bounds = alts;
                    var lower = Vector3I.QhFloor(bounds.Min * 16) + _drawablesOffset;
                    var upper = Vector3I.QhCeil(bounds.Max * 16) + _drawablesOffset;
                    if (upper.X <= 55 && upper.Y <= 103 && upper.Z <= 55 && lower.X >= -55 && lower.Y >= -32 && lower.Z >= -55) continue;
                    throw new Exception("Size of " + Code + " is too large to render correctly. " + "(" + lower + "," + upper + ")" + " should be atmost ({-55, -32, -55},{55, 103, 55})");
                }
            }

            // SetFromBinding leaves the core offset equal to the size only when no Core entry was
            // found.
            if (CompoundCoreOffset == CompoundSize) { throw new Exception("No tile compound core found."); }
            if (AltsCount == 0) { throw new Exception("AltsCount is not allowed to be 0"); }
            // Every alt must be encodable under AltMask. With the non-recolorable mask of 1023
            // that allows up to 1024 alts.
            if (AltsCount > AltMask + 1) { throw new Exception(Code + " has more than the maximum number of usable alts"); }
            // Attachment and push-out flags only make sense for tiles that are neither open, solid
            // nor compound fillers; the following checks also make the flags exclusive in pairs.
            if ((Open || Solid || CompoundFiller) && AttachToBelow) { throw new Exception("Open, solid or compoundfiller tiles cannot be an AttachToBelow tile."); }
            if ((Open || Solid || CompoundFiller) && AttachToAbove) { throw new Exception("Open, solid or compoundfiller tiles cannot be an AttachToAbove tile."); }
            if ((Open || Solid || CompoundFiller) && AttachToSide) { throw new Exception("Open, solid or compoundfiller tiles cannot be an AttachToSide tile."); }
            if ((Open || Solid || CompoundFiller) && WallPushOut) { throw new Exception("Open, solid or compoundfiller tiles cannot be an WallPushOut tile."); }
            if (AttachToBelow && AttachToAbove) { throw new Exception("Can't attach to both above and below"); }
            if (AttachToSide && WallPushOut) { throw new Exception("Can't attach to side and have wall pushout"); }
            // Anchored tiles must allow placement in the negative Y direction.
            if (Anchored && !_placementDirections.YN) { throw new Exception("Anchored tiles must have a downwards placement direction"); }


            // Checked at rotation 0. Materials share one box set for all alts, while other tiles
            // need exactly one box set per alt.
            if (CollisionBoxes != null) {
                int variants = CollisionBoxes[0].Value.Length;
                if (Material) {
                    if (variants != 1)
                        throw new Exception("Materials do not support a per alt CollisionBox");
                } else {
                    if (variants != AltsCount)
                        throw new Exception("CollisionBox count doesn't match AltCount");
                }
            }

            // Every tile that is neither filler nor open must be a plant, carry an IToolable
            // component, or be Unbreakable.
            if (!(CompoundFiller || Open)) {
                if (!Components.Contains<PlantComponent>())
                    if (!Components.Select<IToolable>().Any())
                        if (!Unbreakable)
                            throw new Exception("Tile has no tool defined that can break it.");
            }

            // PlaceSoundGroup is mandatory; the other groups and the interact effect are only
            // looked up when named.
            if (PlaceSoundGroup.IsNullOrEmpty()) { throw new Exception("PlaceSoundGroup is required."); }
            GameContext.SoundDatabase.GetSoundDefinition(PlaceSoundGroup);
            if (!StepSoundGroup.IsNullOrEmpty()) GameContext.SoundDatabase.GetSoundDefinition(StepSoundGroup);
            if (!DamageSoundGroup.IsNullOrEmpty()) GameContext.SoundDatabase.GetSoundDefinition(DamageSoundGroup);
            if (!PullSoundGroup.IsNullOrEmpty()) GameContext.SoundDatabase.GetSoundDefinition(PullSoundGroup);
            if (!InteractEffect.IsNullOrEmpty()) GameContext.EffectDatabase.CheckEffect(InteractEffect);

            if (!CustomRenderVoxels.IsNullOrEmpty()) {
                // The extension is stripped so both asset file types are probed under the same
                // base name.
                var trimmedInputName = System.IO.Path.GetFileNameWithoutExtension(CustomRenderVoxels);
                if (GameContext.AssetBundleManager.ContainsResource(trimmedInputName + ".qbasset") || GameContext.AssetBundleManager.ContainsResource(trimmedInputName + ".qblayeredasset"))
                    throw new Exception("The tile: " + Code + " has specified \"customRendererVoxels\" yet there the model :" + CustomRenderVoxels +
                                        " is missing a .qblayeredasset or .qbasset file to go with it.");
            }
            if (!Animation.IsNullOrEmpty()) GameContext.AnimationDatabase.GetBoneDefinition(Animation);
        }

        /// <summary>
        /// Unlike Check, this resolves another tile by code in TileDatabase, then lets every tile
        /// component validate itself.
        /// </summary>
        public void Validate() {
            if (!RepresentativeTile.IsNullOrEmpty() && !GameContext.TileDatabase.TryGetTileConfiguration(RepresentativeTile, out TileConfiguration _))
                throw new Exception("Unable to find the tile with code: " + RepresentativeTile);
            foreach (var component in Components.Select<ITileComponent>()) {
                component.Validate();
            }
        }

        /// <summary>
        /// Leaves every field at its default except the new empty Components; nothing is loaded,
        /// checked or built.
        /// </summary>
        public TileConfiguration() {
        }

        /// <summary>
        /// Disposes components, corners, detail drawables and the icon, then clears the references.
        /// A configuration with SeasonVariantsTileComponent drops those render references without
        /// disposing them, since CopySeasonalContentFrom can make them the same objects a variant
        /// holds.
        /// </summary>
        public void Dispose() {
            if (Disposed) {
                throw new ObjectDisposedException("TileConfiguration");
            }
            Disposed = true;
            var variants = Components.GetOrDefault<SeasonVariantsTileComponent>();
            if (variants != null) {
                _corners = null;
                _drawables = null;
                Icon = null;
            }
            // Components must be read before this point, because SeasonVariantsTileComponent is
            // looked up through it above.
            if (Components != null) {
                Components.Dispose();
                Components = null;
            }
            if (_corners != null) {
                for (int j = 0; j < _corners.Length; j++) {
                    var type = _corners[j].Value;
                    if (type != null) {
                        for (int i = 0; i < type.Length; i++) {
                            var v = type[i].Value;
                            if (v != null) {
                                v.Dispose();
                            }
                        }
                    }
                }
                _corners = null;
            }
            if (_drawables != null) {
                for (int i = 0; i < _drawables.Length; i++)
                    if (_drawables[i].Value != null)
                        for (int j = 0; j < _drawables[i].Value.Length; j++)
                            if (_drawables[i].Value[j].Value != null)
                                for (int k = 0; k < _drawables[i].Value[j].Value.Length; k++)
                                    if (_drawables[i].Value[j].Value[k].Value != null) {
                                        _drawables[i].Value[j].Value[k].Value.Dispose();
                                    }
                _drawables = null;
            }
            if (Icon != null) {
                Icon.Dispose();
                Icon = null;
            }
        }

        /// <summary>
        /// Builds one four-vertex quad per axis, with corners on the 0 and 16 voxel planes and
        /// colours from FaceColor. The alpha byte of each vertex is replaced by the Axis value, so
        /// the face identity travels in the colour rather than the face's own alpha.
        /// </summary>
        private void BuildFaceColorCube() {
            _faceColorCube = new Wrapper<CompactVertexDrawable>[6];
            Func<Axis, Color> setAlpha = face => {
                var c = FaceColor[(int)face];
                c.A = (byte)face;
                return c;
            };
            _faceColorCube[(int)Axis.PositiveX] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.PositiveX)),
                    new CompactVoxelVertex(new Byte4(16, 16, 0, 0), setAlpha(Axis.PositiveX)),
                    new CompactVoxelVertex(new Byte4(16, 0, 0, 0), setAlpha(Axis.PositiveX)),
                    new CompactVoxelVertex(new Byte4(16, 0, 16, 0), setAlpha(Axis.PositiveX))
                }));
            _faceColorCube[(int)Axis.NegativeX] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(16, 16, 0, 0), setAlpha(Axis.NegativeX)),
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.NegativeX)),
                    new CompactVoxelVertex(new Byte4(16, 0, 16, 0), setAlpha(Axis.NegativeX)),
                    new CompactVoxelVertex(new Byte4(16, 0, 0, 0), setAlpha(Axis.NegativeX))
                }));
            _faceColorCube[(int)Axis.PositiveZ] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(0, 16, 16, 0), setAlpha(Axis.PositiveZ)),
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.PositiveZ)),
                    new CompactVoxelVertex(new Byte4(16, 0, 16, 0), setAlpha(Axis.PositiveZ)),
                    new CompactVoxelVertex(new Byte4(0, 0, 16, 0), setAlpha(Axis.PositiveZ))
                }));
            _faceColorCube[(int)Axis.NegativeZ] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.NegativeZ)),
                    new CompactVoxelVertex(new Byte4(0, 16, 16, 0), setAlpha(Axis.NegativeZ)),
                    new CompactVoxelVertex(new Byte4(0, 0, 16, 0), setAlpha(Axis.NegativeZ)),
                    new CompactVoxelVertex(new Byte4(16, 0, 16, 0), setAlpha(Axis.NegativeZ))
                }));
            _faceColorCube[(int)Axis.NegativeY] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(0, 16, 16, 0), setAlpha(Axis.NegativeY)),
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.NegativeY)),
                    new CompactVoxelVertex(new Byte4(16, 16, 0, 0), setAlpha(Axis.NegativeY)),
                    new CompactVoxelVertex(new Byte4(0, 16, 0, 0), setAlpha(Axis.NegativeY))
                }));
            _faceColorCube[(int)Axis.PositiveY] = new Wrapper<CompactVertexDrawable>(
                new CompactVertexDrawable(new[] {
                    new CompactVoxelVertex(new Byte4(16, 16, 16, 0), setAlpha(Axis.PositiveY)),
                    new CompactVoxelVertex(new Byte4(0, 16, 16, 0), setAlpha(Axis.PositiveY)),
                    new CompactVoxelVertex(new Byte4(0, 16, 0, 0), setAlpha(Axis.PositiveY)),
                    new CompactVoxelVertex(new Byte4(16, 16, 0, 0), setAlpha(Axis.PositiveY))
                }));
        }

        /// <summary>
        /// Copies the binding into fields and derives the dependent values: emissive colours,
        /// recoloration, per-alt vertical randomisation, connectable directions and the compound
        /// core offset. It throws on palette size, randomisation length or smooth-recolour
        /// mismatches.
        /// </summary>
        public void SetFromBinding(TileConfigurationBinding binding) {
            AttachToBelow = binding.AttachToBelow;
            AttachToAbove = binding.AttachToAbove;
            AttachToSide = binding.AttachToSide;
            WallPushOut = binding.WallPushOut;

            Floats = binding.Floats;
            FloatingAnchor = binding.FloatingAnchor;
            DestructionLogicNoSupport = binding.DestructionLogicNoSupport;

            Bouncyness = binding.Bouncyness;
            Code = binding.Code;
            Collision = binding.Collision;
            DamageSoundGroup = binding.DamageSoundGroup;
            PullSoundGroup = binding.PullSoundGroup;
            PlaceSoundGroup = binding.PlaceSoundGroup;
            StepSoundGroup = binding.StepSoundGroup;
            RepresentativeTile = binding.RepresentativeTile;

            AutoTiles = binding.AutoTileInfo != null ? new AutoTileInfo(binding.AutoTileInfo) : null;

            InteractEffect = binding.InteractEffect;
            InteractActionTrigger = binding.InteractActionTrigger;
            InteractVerb = binding.InteractVerb;
            PlacementPreviewVariant = binding.PlacementPreviewVariant;
            IconVariant = binding.IconVariant;
            Mapping = binding.Mapping;
            // A mapping of zero means none was fixed in the definition.
            FixedMapping = Mapping != 0;
            Open = binding.Open;
            Priority = binding.Priority;
            Solid = binding.Solid;
            Source = binding.Source;
            Unbreakable = binding.Unbreakable;

            Kind = binding.Kind;
            Light = binding.Light;
            // The emissive colour string is parsed as sRGB and stored linear; Light then scales
            // it.
            EmissiveColor = binding.EmissiveColor.ParseString().FromSrgbColorToLinearVec4();
            EmissiveColorPreLighted = EmissiveColor * Light;
            // Each channel is scaled to 0–255, clamped, then truncated by the int cast. A value of
            // 0.5 becomes 127 and 1.2 becomes 255.
            EmissiveColorPreCalced = new RootedColor(
                (int)Plukit.Base.Extensions.Clamp(EmissiveColorPreLighted.X * 255, 0, 255),
                (int)Plukit.Base.Extensions.Clamp(EmissiveColorPreLighted.Y * 255, 0, 255),
                (int)Plukit.Base.Extensions.Clamp(EmissiveColorPreLighted.Z * 255, 0, 255),
                (int)Plukit.Base.Extensions.Clamp(EmissiveColorPreLighted.W * 255, 0, 255)
            );
            LightEmitter = Light > 0;
            // A named palette turns on recoloration. The palette must have exactly 1024 entries,
            // one for each value of the low 10 variant bits that FetchCorner, GetDrawable and
            // FetchFace index with.
            Recoloration = binding.Palette.IsNullOrEmpty() == false;
            if (Recoloration) {
                ColorCorrection = GameContext.ColorCorrectionDatabase.LoadVariantsPalette(binding.Palette);
                if (ColorCorrection.Length != 1024) {
                    throw new Exception("Assertion failed, ColorCorrection.Length != 0x400");
                }
            }
            OrientationVariants = binding.OrientationVariants;
            RandomizePosition = binding.RandomizePosition;
            AltsCount = binding.AltsCount;
            QuestTSEAppearsOnMap = binding.QuestTSEAppearsOnMap;
            CanGrowFlowers = binding.CanGrowFlowers;
            TileStateKind = binding.TileStateKind;
            MerchantKind = binding.MerchantKind;
            PrefetchTileState = binding.PrefetchTileState;
            CustomRenderVoxels = binding.CustomRendererVoxels;
            // Naming custom render voxels turns on custom rendering even when the binding's own
            // flag is false.
            UseCustomRendering = !CustomRenderVoxels.IsNullOrEmpty() || binding.UseCustomRendering;
            Animation = binding.Animation;
            SpawnAction = binding.SpawnAction;
            SmoothRecolorationOnPlace = binding.SmoothRecolorationOnPlace;
            PathFindingPenalty = binding.PathFindingPenalty;
            // Path finding only treats the tile as blocking when it collides and the binding does
            // not opt out.
            PathFindingCollision = binding.Collision && !binding.PathFindingNoCollision;
            StackSizeLimit = binding.StackSizeLimit;
            DescriptionImage = binding.DescriptionImage;
            // A missing front side becomes the zero vector, so GetFront then returns zero at any
            // rotation.
            _frontSide = binding.FrontSide ?? Vector3I.Zero;
            TotemCeiling = binding.TotemCeiling;
            CanBeGifted = binding.CanBeGifted;

            // An empty per-variant list broadcasts the single flag to every alt; for AltsCount 3
            // and a true flag this gives [true, true, true]. A non-empty list must have exactly
            // AltsCount entries.
            RandomizeVerticalPosition = new bool[AltsCount];
            if (binding.VariantsRandomizeVerticalPosition.Length != 0) {
                if (binding.VariantsRandomizeVerticalPosition.Length != RandomizeVerticalPosition.Length)
                    throw new Exception("VariantsRandomizeVerticalPosition length doesn't match the AltsCount");
                for (int i = 0; i < RandomizeVerticalPosition.Length; i++) {
                    RandomizeVerticalPosition[i] = binding.VariantsRandomizeVerticalPosition[i];
                }
            } else {
                for (int i = 0; i < RandomizeVerticalPosition.Length; i++) {
                    RandomizeVerticalPosition[i] = binding.RandomizeVerticalPosition;
                }
            }

            _placementDirections = binding.PlacementDirections;
            _attachmentDirections = binding.AttachmentDirections;
            // Connectable directions are the union, so a tile connects both where it may be placed
            // and where it attaches.
            _connectableDirections = _placementDirections | _attachmentDirections;

            // Smoothing averages colour bits, so it needs the recoloration bits to exist.
            if (SmoothRecolorationOnPlace && !Recoloration)
                throw new Exception("Can only SmoothRecolorationOnPlace when configured with Recoloration");

            CompoundFiller = binding.CompoundFiller;
            CompoundSize = binding.CompoundSize;
            CompoundSpecification = binding.CompoundSpecification;
            CompoundStandinCodes = binding.CompoundStandinCodes;

            // Starts at CompoundSize so that a missing Core is detectable in Check. Height i
            // counts from the bottom, while the array layer sk counts from the top. For size (1,
            // 2, 1), the bottom row reads index 1 and the top row index 0. When several Core
            // entries exist, the last one visited wins.
            CompoundCoreOffset = CompoundSize;
            for (int i = 0; i < CompoundSize.Y; i++) {
                for (int j = 0; j < CompoundSize.Z; j++) {
                    for (int k = 0; k < CompoundSize.X; k++) {
                        int sk = CompoundSize.Y - 1 - i;
                        int index = k + j * CompoundSize.X + sk * CompoundSize.X * CompoundSize.Z;
                        if (CompoundSpecification[index] == CompoundTileSpecification.Core) {
                            CompoundCoreOffset = new Vector3I(k, i, j);
                        }
                    }
                }
            }

            Searchable = binding.Searchable;
            Categories = binding.Categories;

            // The dock definition is resolved through DockDatabase only when a path is given;
            // otherwise the field stays null.
            var dockDefinitionPath = binding.DockDefinition;
            if (!dockDefinitionPath.IsNullOrEmpty())
                DockDefinition = GameContext.DockDatabase.GetDockDefinition(dockDefinitionPath);

        }

        /// <summary>
        /// Builds a tile whose variant bits are all zero: colour 0, rotation 0 and alt 0.
        /// </summary>
        public Tile MakeTile() {
            return new Tile(new ChunkTile(Mapping), this);

        }

        /// <summary>
        /// Places the variant in the bits above the tile id; bits of variant that shift past 32 are
        /// lost.
        /// </summary>
        public Tile MakeTile(uint variant) {
            return new Tile(new ChunkTile(Mapping | variant << VariantMaskShift), this);

        }

        /// <summary>
        /// Rounds to the centre of the 1/16-tile cell that contains the value. 0.01 gives
        /// floor(0.16) = 0, so 0.5 / 16 = 0.03125. -0.01 gives floor(-0.16) = -1, so -0.03125.
        /// </summary>
        private float SnapToSubvoxelCentre(float value) {
            value = (float)Math.Floor(value * 16) + 0.5f;
            value = value / 16;
            return value;
        }

        /// <summary>
        /// Gives a deterministic jitter per world position from three simplex samples at Y, Y-50
        /// and Y-100, each scaled by 1/64 and snapped to subvoxel centres. Horizontal jitter uses
        /// the Y and Y-100 samples. Vertical jitter first subtracts 1 from its sample, so a sample
        /// of 0.5 gives -0.0078125, which snaps to -0.03125. The alt picks the per-alt vertical
        /// flag.
        /// </summary>
        public Vector3F PositionAdjustment(Vector3I worldPosition, uint variant) {
            uint alt = (uint)(((variant >> this.AltMaskShift) & this.AltMask) % this.AltsCount);
            if (RandomizePosition && RandomizeVerticalPosition[alt]) {
                var altLowFrequencyNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y) * .015625f);
                var altHighFrequencyNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y - 50) - 1f) * .015625f;
                var altVertNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y - 100) * .015625f);

                return new Vector3F(SnapToSubvoxelCentre(altLowFrequencyNoise),
                    SnapToSubvoxelCentre(altHighFrequencyNoise),
                    SnapToSubvoxelCentre(altVertNoise));
            } else if (RandomizePosition) {
                var altLowFrequencyNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y) * .015625f);
                var altVertNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y - 100) * .015625f);

                return new Vector3F(SnapToSubvoxelCentre(altLowFrequencyNoise),
                    0,
                    SnapToSubvoxelCentre(altVertNoise));
            } else if (RandomizeVerticalPosition[alt]) {
                var altHighFrequencyNoise = (Simplex.Noise.Generate(worldPosition.X, worldPosition.Z, worldPosition.Y - 50) - 1f) * .015625f;
                return new Vector3F(0, SnapToSubvoxelCentre(altHighFrequencyNoise), 0);
            }
            return Vector3F.Zero;
        }

        /// <summary>
        /// Appends one corner drawable for a corner key. Each alt owns 256 consecutive slots, so
        /// key 5 at alt 2 reads slot 517. When the key exceeds the table length, nothing is
        /// appended, or the call throws under an attached debugger. Recolorable tiles pass the
        /// palette entry picked by the low 10 variant bits.
        /// </summary>
        public void FetchCorner(uint key, int scale, uint variant, VertexDrawableBuilder builder,
                                ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives,
                                float? zbias, uint? emissive, int bottomCutOff) {
            Wrapper<CompactVertexDrawable>[] theType = _corners[scale].Value;
            uint alt = (uint)(((variant >> AltMaskShift) & AltMask) % AltsCount);
            key = key + alt * 256;
            if (key > theType.Length) {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("Out of range value: " + "key" + key.ToString("X") + " alt:" + alt.ToString("X") + " scale:" + scale + " variant:" + variant.ToString("X"));
                return;
            }
            var drawable = theType[key].Value;
            if (drawable != null) {
                ColorCorrection filter = null;
                if (Recoloration) {
                    uint colorCorrection = variant & 1023;
                    filter = ColorCorrection[colorCorrection].Value;
                }

                builder.Append(drawable, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
            }
        }

        /// <summary>
        /// Returns the detail drawable for this variant, or null when the scale has none. It adds
        /// the placement translation straight into the caller's matrix, unlike FetchDrawable, which
        /// works on a copy. The colour filter is returned through filter, which stays null without
        /// recoloration.
        /// </summary>
        public CompactVertexDrawable GetDrawable(int scale, uint variant,Vector3I worldPosition, Vector3F tileSubvoxelOffset, ref Matrix4F matrix, out ColorCorrection filter) {
            filter = null;


            var type = _drawables[scale].Value;
            if(type == null) { return null; }

            uint colorCorrection = variant & 1023;
            uint rot = (variant >> 10) & 3;

            if (!OrientationVariants) rot = 0;

            uint alt = (uint)(((variant >> AltMaskShift) & AltMask) % AltsCount);
            if (Recoloration) filter = ColorCorrection[colorCorrection].Value;
            Wrapper<CompactVertexDrawable>[] alts = type[rot].Value;

            // The alt wraps on the table for this rotation, so with two entries alt 3 uses entry
            // 1.
            var drawable = alts[(uint)alt % alts.Length].Value;

            Vector3F drawOffset = _drawablesOffset.ToVector3F();
            // The offset is stored in unrotated axes, so quarter and three-quarter turns swap X
            // and Z.
            if (rot ==
                1 || rot == 3) // drawOffset is "absolute direction" and not relative.
            {
                var temp = drawOffset.X;
                drawOffset.X = drawOffset.Z;
                drawOffset.Z = temp;
            }
            // Shifts by half the extra compound width in voxels, rotated with the tile. For size
            // (3, 1, 1), rotation 0 gives px 16 and pz 0, and rotation 1 gives px 0 and pz -16.
            int px, pz;
            switch (rot) {
                case 0:
                    px = (CompoundSize.X - 1) * 8;
                    pz = (CompoundSize.Z - 1) * 8;
                    break;
                case 1:
                    px = (CompoundSize.Z - 1) * 8;
                    pz = (-CompoundSize.X + 1) * 8;
                    break;
                case 2:
                    px = (-CompoundSize.X + 1) * 8;
                    pz = (-CompoundSize.Z + 1) * 8;
                    break;
                case 3:
                    px = (-CompoundSize.Z + 1) * 8;
                    pz = (CompoundSize.X - 1) * 8;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rot);
            }
            // Compound tiles are drawn from their core, so the rotated core cell offset is
            // subtracted in voxels.
            if (CompoundComponent)
                drawOffset += RotatePosition(rot, CompoundCoreOffset).ToVector3F() * -16;
            // The -8 and +8 terms plus the subvoxel offset in voxels shift the model relative to
            // the tile origin; Y has no compound term.
            matrix.M41 += (-8 + drawOffset.X + px + (tileSubvoxelOffset.X * 16));
            matrix.M42 += (8 + drawOffset.Y + (tileSubvoxelOffset.Y * 16));
            matrix.M43 += (-8 + drawOffset.Z + pz + (tileSubvoxelOffset.Z * 16));
            // Jitter is post-multiplied as a translation in voxels, so a jitter of 0.03125 tiles
            // moves the model by 0.5 voxel.
            if (RandomizePosition || RandomizeVerticalPosition[alt]) {
                matrix = Matrix4F.Multiply(matrix, Matrix4F.CreateTranslation(PositionAdjustment(worldPosition, variant) * 16));
            }
            return drawable;
        }

        /// <summary>
        /// Same placement as GetDrawable, but it works on a copy of the matrix so the caller's
        /// matrix is unchanged. It skips null or empty drawables, and appends with a z-bias from
        /// Priority and no bottom cut-off.
        /// </summary>
        public void FetchDrawable(int scale, uint variant,
                                  VertexDrawableBuilder builder, ref Matrix4F matrix, Vector3F tileSubvoxelOffset, Vector4F[] lighting,
                                  Vector4F[] emissives, Vector3I worldPosition, uint? emissive) {
            Wrapper<CompactVertexDrawable>[][] alts = null;
            var scaleAlts = _drawables[scale].Value;

            if (scaleAlts == null) return;
            uint rot = OrientationVariants ? (variant >> 10) & 3 : 0;

            uint alt = (uint)(((variant >> AltMaskShift) & AltMask) % AltsCount);
            Wrapper<CompactVertexDrawable>[] type = scaleAlts[rot].Value;

            CompactVertexDrawable drawable = type[alt % type.Length].Value;

            if (drawable == null || drawable.VerticesCount == 0) {
                return;
            }
            ColorCorrection filter = null;
            if (Recoloration) {
                uint colorCorrection = variant & 1023;
                filter = ColorCorrection[colorCorrection].Value;
            }
            Vector3F drawOffset = _drawablesOffset.ToVector3F();
            if (rot ==
                1 || rot == 3) // DrawOffset is "absolute direction" and not relative.
            {
                var temp = drawOffset.X;
                drawOffset.X = drawOffset.Z;
                drawOffset.Z = temp;
            }
            int px, pz;
            switch (rot) {
                case 0:
                    px = (CompoundSize.X - 1) * 8;
                    pz = (CompoundSize.Z - 1) * 8;
                    break;
                case 1:
                    px = (CompoundSize.Z - 1) * 8;
                    pz = (-CompoundSize.X + 1) * 8;
                    break;
                case 2:
                    px = (-CompoundSize.X + 1) * 8;
                    pz = (-CompoundSize.Z + 1) * 8;
                    break;
                case 3:
                    px = (-CompoundSize.Z + 1) * 8;
                    pz = (CompoundSize.X - 1) * 8;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rot);
            }
            if (CompoundComponent)
                drawOffset += RotatePosition(rot, CompoundCoreOffset).ToVector3F() * -16;
            var matrix2 = matrix;
            matrix2.M41 += (-8 + drawOffset.X + px + (tileSubvoxelOffset.X * 16));
            matrix2.M42 += (8 + drawOffset.Y + (tileSubvoxelOffset.Y * 16));
            matrix2.M43 += (-8 + drawOffset.Z + pz + (tileSubvoxelOffset.Z * 16));
            if (RandomizePosition || RandomizeVerticalPosition[alt]) {
                matrix2 = Matrix4F.Multiply(matrix2, Matrix4F.CreateTranslation(PositionAdjustment(worldPosition, variant) * 16));
            }
            var zBias = Priority / 255f;

            builder.Append(drawable, ref matrix2, lighting, emissives, filter, zBias, emissive, 0);
        }

        /// <summary>
        /// Appends the quad for one face with no lighting or emissive arrays; recolorable tiles
        /// filter it by the low 10 variant bits.
        /// </summary>
        public void FetchFace(VertexDrawableBuilder builder, ref Matrix4F matrix,
                              uint variant, Axis face, float? zbias,
                              uint? emissive) {
            ColorCorrection filter = null;
            if (Recoloration) filter = ColorCorrection[variant & 1023].Value;
            builder.Append(_faceColorCube[(int)face].Value, ref matrix, null, null, filter, zbias, emissive, 0);
        }

        /// <summary>
        /// Shared translation by 64 voxels on each axis. It is passed by ref to FetchDrawable,
        /// which copies it before any change.
        /// </summary>
        private static Matrix4F Matrix64 = Matrix4F.CreateTranslation(new Vector3F(64, 64, 64));
        /// <summary>
        /// Draws a cursor overlay from a 3x3x3 tile region indexed x + z*3 + y*9, with index 13 as
        /// the centre. Solid centres are drawn as eight corner cells, and other tiles through
        /// FetchDrawable at scale 0.
        /// </summary>
        public void BuildOverlayCursor(Vector3I cursor, Tile[] cursorTileRegion,
            Vector4F[] lighting, Vector4F[] emissives,
            VertexDrawableBuilder builder, Vector3F tileOffset, CornerBuilder cornerBuilder) {
            if (cursorTileRegion[13].Configuration.Solid) {
                // Neighbours that are not the same tile id as the centre are replaced by sky, so
                // the corners outline only the cursor tile.
                var skySubstitute = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky").MakeTile();
                var corners = new Tile[8];
                var matrix = Matrix4F.Identity;
                for (int xx = 0; xx < 2; xx++) {
                    for (int yy = 0; yy < 2; yy++) {
                        for (int zz = 0; zz < 2; zz++) {
                            for (int x = 0; x < 2; x++)
                                for (int y = 0; y < 2; y++)
                                    for (int z = 0; z < 2; z++) {
                                        // Corner bits are x, then z, then y. For xx 1, yy 0, zz 1
                                        // and x 1, y 1, z 0, the corner is slot 5 and reads region
                                        // index 2 + 3 + 9 = 14.
                                        int cornerOffset = x | (z << 1) | (y << 2);
                                        int regionIndex = x + xx + ((z + zz) * 3) + (((y + yy) * 9));
                                        if (cursorTileRegion[regionIndex].TileId == cursorTileRegion[13].TileId) {
                                            corners[cornerOffset] = cursorTileRegion[regionIndex];
                                        } else {
                                            corners[cornerOffset] = skySubstitute;
                                        }
                                    }
                            // Each of the eight corners is placed 16 voxels apart around the
                            // 64-voxel origin, with X and Z shifted back by one cell.
                            matrix.M41 = 64 + xx * 16 - 16;
                            matrix.M42 = 64 + yy * 16;
                            matrix.M43 = 64 + zz * 16 - 16;
                            cornerBuilder.BuildCorner(corners, lighting, emissives, builder, ref matrix, (1 << 8) - 1, 0);
                        }
                    }
                }
            }
            else {
                FetchDrawable(0, cursorTileRegion[13].Variant(), builder, ref Matrix64, tileOffset, lighting, emissives, cursor, null);
            }
        }

        /// <summary>
        /// Packs four 0–1 fractions into a variant and throws on any value outside that range.
        /// Colour axes become 0–31 by truncating value * 31.999. Rotation becomes 0–3 by truncating
        /// value * 3.999. The alt becomes truncate(alt * 0.999 * AltsCount). So rotation 0.5 gives
        /// 1, and alt 1.0 with four alts gives 3.
        /// </summary>
        public uint BuildVariant(float colorCorrectionAxisA, float colorCorrectionAxisB,
                                 float rotation, float alt) {
            if (alt < 0 || alt > 1) {
                throw new Exception("Colouration Alt is out of bounds. Was: " + alt);
            }
            if (rotation < 0 || rotation > 1) {
                throw new Exception("Colouration Rotation is out of bounds. Was: " + rotation);
            }
            if (colorCorrectionAxisA < 0 || colorCorrectionAxisA > 1) {
                throw new Exception("Colouration Axis A is out of bounds. Was: " + colorCorrectionAxisA);
            }
            if (colorCorrectionAxisB < 0 || colorCorrectionAxisB > 1) {
                throw new Exception("Colouration Axis B is out of bounds. Was: " + colorCorrectionAxisB);
            }

            uint variant = 0;
            // Without recoloration the colour bits stay zero.
            if (Recoloration) {
                variant |= (uint)((colorCorrectionAxisA * 31.999f)) + (((uint)(colorCorrectionAxisB * 31.999f)) << 5);
            }
            variant |= ((uint)(rotation * 3.999f)) << 10;
            variant |= ((uint)(alt * 0.999f * this.AltsCount)) << (int)AltMaskShift;
            return variant;
        }

        /// <summary>
        /// Reads the two 5-bit colour axes back as fractions of 32. An axis built from 1.0 stores
        /// 31, which reads back as 0.96875.
        /// </summary>
        public Vector2F ColorCorrectionFromVariant(uint variant) {
            float a = (variant & 31) / (32f);
            float b = ((variant >> 5) & 31) / (32f);
            return new Vector2F(a, b);
        }

        /// <summary>
        /// Returns only the alt bits. Out-of-range alts wrap modulo AltsCount, or throw under an
        /// attached debugger, so alt 5 with four alts becomes 1.
        /// </summary>
        public uint BuildAltVariant(uint alt) {
            if (alt >= AltsCount) {
                if (System.Diagnostics.Debugger.IsAttached) throw new Exception("alt out of range " + alt + " " + AltsCount);
                alt = (uint)(alt % AltsCount);
            }
            return alt << AltMaskShift;
        }

        /// <summary>
        /// Rotation occupies bits 10–11, so only 0–3 are accepted.
        /// </summary>
        public uint BuildRotationVariant(uint rotation) {
            if (rotation >= 4) { throw new ArgumentOutOfRangeException("rotation " + rotation); }
            return rotation << 10;
        }

        /// <summary>
        /// Keeps only the fields this tile uses. The colour bits are kept when recolorable, and the
        /// rotation bits when orientable. The alt is normalised, or forced to 0 for frame-animated
        /// tiles. Without recoloration, with three alts and orientation, 0x405 keeps 0x400 and
        /// reads alt 5 % 3 = 2, giving 0x402.
        /// </summary>
        public uint MaskPlacementVariant(uint variant) {
            uint keepMask = 0;
            if (Recoloration) {
                keepMask |= 1023;
            }
            if (OrientationVariants) {
                keepMask |= 3 << 10;
            }
            var alt = Components.Contains<FrameAnimatedTileComponent>() ? 0 : (uint)(((variant >> this.AltMaskShift) & this.AltMask) % this.AltsCount);
            return (variant & keepMask) | (alt << AltMaskShift);
        }

        /// <summary>
        /// Extracts the alt under AltMask. Out-of-range values wrap modulo AltsCount, or throw
        /// under an attached debugger.
        /// </summary>
        public uint Alt(uint variant) {
            var alt = (variant >> this.AltMaskShift);
            alt &= AltMask;
            if (alt >= AltsCount) {
                if (System.Diagnostics.Debugger.IsAttached) throw new Exception("alt out of range " + alt + " " + AltsCount + " " + Code);
                alt = (uint)(alt % AltsCount);
            }
            return alt;
        }

        /// <summary>
        /// Tiles without orientation variants always report rotation 0, whatever bits the variant
        /// carries.
        /// </summary>
        public uint Rotation(uint variant) {
            if (!OrientationVariants) return 0;
            uint rot = variant >> 10;
            rot &= 3;
            return rot;
        }

        /// <summary>
        /// Clears the whole AltMask field at AltMaskShift before writing. Without recoloration that
        /// clears the low 10 bits, so 0x7FF with alt 2 becomes 0x402.
        /// </summary>
        public uint UpdateVariantWithNewAlt(uint variant, uint alt) {
            if (alt >= AltsCount) {
                if (System.Diagnostics.Debugger.IsAttached) throw new Exception("alt out of range " + alt + " " + AltsCount);
                alt = (uint)(alt % AltsCount);
            }
            variant &= uint.MaxValue - (this.AltMask << this.AltMaskShift);
            variant |= (alt << (int)AltMaskShift);
            return variant;
        }

        /// <summary>
        /// Clears bits 10–11 and writes the new rotation; values of 4 or more throw.
        /// </summary>
        public uint UpdateVariantWithNewRotation(uint variant, uint rotation) {
            if (rotation >= 4) { throw new ArgumentOutOfRangeException("rotation " + rotation); }
            variant &= ~(3u << 10);
            variant |= rotation << 10;
            return variant;
        }

        /// <summary>
        /// Appends the rotated world position of every non-Empty cell to result without clearing it
        /// first. Positions are made relative to the core before rotation and then offset by
        /// location.
        /// </summary>
        public void OccupiedSpaces(Tile tile, Vector3I location, Lyst<Vector3I> result) {
            uint rotation = Rotation(tile.Variant());
            for (int i = 0; i < CompoundSize.Y; i++) {
                for (int j = 0; j < CompoundSize.Z; j++) {
                    for (int k = 0; k < CompoundSize.X; k++) {
                        int sk = CompoundSize.Y - 1 - i;
                        int index = k + j * CompoundSize.X + i * CompoundSize.X * CompoundSize.Z;
                        if (CompoundSpecification[index] != CompoundTileSpecification.Empty)
                            result.Add(location + RotatePosition(rotation, new Vector3I(k, sk, j) - CompoundCoreOffset));
                    }
                }
            }
        }

        /// <summary>
        /// Considers only the first X*Z entries of the specification, placed at relative height 0
        /// before the core offset is subtracted.
        /// </summary>
        public void BottomOccupiedSpaces(Tile tile, Vector3I location, Lyst<Vector3I> results) {
            uint rotation = Rotation(tile.Variant());
            results.EnsureCapacity(CompoundSize.X * CompoundSize.Z);
            for (int j = 0; j < CompoundSize.Z; j++) {
                for (int k = 0; k < CompoundSize.X; k++) {
                    int index = k + j * CompoundSize.X;
                    if (CompoundSpecification[index] != CompoundTileSpecification.Empty)
                        results.Add(location + RotatePosition(rotation, new Vector3I(k, 0, j) - CompoundCoreOffset));
                }
            }
        }

        /// <summary>
        /// Rotates the two opposite corners of the compound relative to the core and sorts them per
        /// axis, since a rotation can flip signs. For size (3, 1, 2), core at the origin and
        /// rotation 1, the bounds are lower (0, 0, -2) and upper (1, 0, 0).
        /// </summary>
        public void CompoundRelativeBounds(Tile tile, out Vector3I lower, out Vector3I upper) {
            uint rotation = Rotation(tile.Variant());
            Vector3I rawMin;
            rawMin.X = 0 - CompoundCoreOffset.X;
            rawMin.Y = 0 - CompoundCoreOffset.Y;
            rawMin.Z = 0 - CompoundCoreOffset.Z;
            Vector3I rotatedMin = RotatePosition(rotation, rawMin);
            Vector3I rawMax;
            rawMax.X = CompoundSize.X - 1 - CompoundCoreOffset.X;
            rawMax.Y = CompoundSize.Y - 1 - CompoundCoreOffset.Y;
            rawMax.Z = CompoundSize.Z - 1 - CompoundCoreOffset.Z;
            Vector3I rotatedMax = RotatePosition(rotation, rawMax);
            lower = Vector3I.Min(rotatedMin, rotatedMax);
            upper = Vector3I.Max(rotatedMin, rotatedMax);
        }

        /// <summary>
        /// Quarter turns about Y. Rotation 1 maps (x, y, z) to (z, y, -x), so (1, 0, 0) becomes (0,
        /// 0, -1), rotation 2 gives (-1, 0, 0), and rotation 3 gives (0, 0, 1).
        /// </summary>
        public Vector3I RotatePosition(uint rotation, Vector3I vec) {
            switch (rotation) {
                case 0:
                    return vec;
                case 1:
                    return new Vector3I(vec.Z, vec.Y, -vec.X);
                case 2:
                    return new Vector3I(-vec.X, vec.Y, -vec.Z);
                case 3:
                    return new Vector3I(-vec.Z, vec.Y, vec.X);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }

        public Vector3F RotatePosition(uint rotation, Vector3F vec) {
            switch (rotation) {
                case 0:
                    return vec;
                case 1:
                    return new Vector3F(vec.Z, vec.Y, -vec.X);
                case 2:
                    return new Vector3F(-vec.X, vec.Y, -vec.Z);
                case 3:
                    return new Vector3F(-vec.Z, vec.Y, vec.X);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }

        /// <summary>
        /// Reads the orientation flag from the tile's own configuration, not from this instance.
        /// </summary>
        public Vector3I RotatePosition(Tile tile, Vector3I vec) {
            if (!tile.Configuration.OrientationVariants)
                return vec;
            uint rotation = tile.Variant() >> 10;
            rotation &= 3;
            return RotatePosition(rotation, vec);
        }

        public Vector3F RotatePosition(Tile tile, Vector3F vec) {
            if (!tile.Configuration.OrientationVariants)
                return vec;
            uint rotation = tile.Variant() >> 10;
            rotation &= 3;
            return RotatePosition(rotation, vec);
        }

        public Vector3D RotatePosition(uint rotation, Vector3D vec) {
            switch (rotation) {
                case 0:
                    return vec;
                case 1:
                    return new Vector3D(vec.Z, vec.Y, -vec.X);
                case 2:
                    return new Vector3D(-vec.X, vec.Y, -vec.Z);
                case 3:
                    return new Vector3D(-vec.Z, vec.Y, vec.X);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }

        /// <summary>
        /// Uses the overhang stored at the tile's rotation index and points it along that
        /// rotation's horizontal axis. Rotation 0 gives +Z, 1 gives +X, 2 gives -Z and 3 gives -X.
        /// </summary>
        public Vector3F SideOffset(Tile tile) {
            uint rotation;
            if (tile.Configuration.OrientationVariants) {
                rotation = tile.Variant() >> 10;
                rotation &= 3;
            } else
                rotation = 0;
            var offset = SideOffsets[rotation];
            switch (rotation) {
                case 0:
                    return new Vector3F(0, 0, offset);
                case 1:
                    return new Vector3F(offset, 0, 0);
                case 2:
                    return new Vector3F(0, 0, -offset);
                case 3:
                    return new Vector3F(-offset, 0, 0);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }

        /// <summary>
        /// Maps each horizontal axis to its stored overhang, negated on the negative axes; Y axes
        /// throw.
        /// </summary>
        public Vector3F SideOffset(Axis axis) {
            switch (axis) {
                case Axis.PositiveX:
                    return new Vector3F(SideOffsets[1], 0, 0);
                case Axis.NegativeX:
                    return new Vector3F(-SideOffsets[3], 0, 0);
                case Axis.PositiveZ:
                    return new Vector3F(0, 0, SideOffsets[0]);
                case Axis.NegativeZ:
                    return new Vector3F(0, 0, -SideOffsets[2]);
                default:
                    throw new ArgumentOutOfRangeException("axis");
            }
        }

        /// <summary>
        /// Returns the stored directions rotated by the tile's rotation bits, or unrotated for
        /// tiles without orientation variants.
        /// </summary>
        public DirectionMask AttachmentDirections(Tile tile) {
            if (!OrientationVariants) return _attachmentDirections;
            uint rotation = tile.Variant() >> 10;
            rotation &= 3;
            return _attachmentDirections.TileRotate(rotation);
        }

        public DirectionMask PlacementDirections(Tile tile) {
            if (!OrientationVariants) return _placementDirections;
            uint rotation = tile.Variant() >> 10;
            rotation &= 3;
            return _placementDirections.TileRotate(rotation);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("")]
        public DirectionMask ConnectableDirections(Tile tile) {
            if (!OrientationVariants) return _connectableDirections;
            uint rotation = tile.Variant() >> 10;
            rotation &= 3;
            return _connectableDirections.TileRotate(rotation);
        }

        /// <summary>
        /// Clears result, then lists each non-Empty cell with its world position. The Core cell
        /// yields the given tile itself. Compound cells yield filler tiles whose variant packs the
        /// offset from the cell to the core, 4 bits per axis biased by 8.
        /// </summary>
        public void CompoundTiles(Tile tile, Vector3I location, Lyst<Pair<Vector3I, Tile>> result) {
            TileConfiguration subwaySystemConfiguration = GameContext.TileDatabase.GetTileConfiguration(Constants.CompoundCode);
            uint rotation = Rotation(tile.Variant());
            Vector3I rotatedCore = RotatePosition(rotation, CompoundCoreOffset);
            result.Clear();
            result.EnsureCapacity(CompoundSize.X * CompoundSize.Y * CompoundSize.Z);
            for (int i = 0; i < CompoundSize.Y; i++) {
                for (int j = 0; j < CompoundSize.Z; j++) {
                    for (int k = 0; k < CompoundSize.X; k++) {
                        int sk = CompoundSize.Y - 1 - i;
                        Vector3I rotatedOffset = RotatePosition(rotation, new Vector3I(k, sk, j));
                        int index = k + j * CompoundSize.X + i * CompoundSize.X * CompoundSize.Z;
                        Tile compoundElement;
                        switch (CompoundSpecification[index]) {
                            case CompoundTileSpecification.Core: {
                                    compoundElement = tile;
                                    break;
                                }
                            case CompoundTileSpecification.Empty: {
                                    continue;
                                }
                            case CompoundTileSpecification.Compound: {
                                    Vector3I mini = rotatedCore - rotatedOffset;
                                    // Each axis must lie in -8..7 to fit its 4 bits. An offset of
                                    // (-1, 0, 2) packs as 7 | 8<<4 | 10<<8 = 0xA87.
                                    uint variant = (uint)((mini.X + 8) | ((mini.Y + 8) << 4) | ((mini.Z + 8) << 8));
                                    compoundElement = subwaySystemConfiguration.MakeTile(variant);
                                    break;
                                }
                            default: {
                                    throw new ArgumentOutOfRangeException();
                                }
                        }
                        Vector3I exactElementLocation = location + rotatedOffset - rotatedCore;
                        result.Add(new Pair<Vector3I, Tile>(exactElementLocation, compoundElement));
                    }
                }
            }
        }

        /// <summary>
        /// True when the offset from the tile's location to compoundLocation lies inside the
        /// rotated bounds from CompoundRelativeBounds on every axis, boundaries included.
        /// </summary>
        public bool CompoundTileWithinCompoundBounds(Tile tile, Vector3I compoundLocation, Vector3I tileLocation) {
            Vector3I start;
            Vector3I end;
            CompoundRelativeBounds(tile, out start, out end);
            Vector3I offsetCompound = compoundLocation - tileLocation;
            return offsetCompound.X >= start.X && offsetCompound.X <= end.X &&
                   offsetCompound.Y >= start.Y && offsetCompound.Y <= end.Y &&
                   offsetCompound.Z >= start.Z && offsetCompound.Z <= end.Z;
        }

        /// <summary>
        /// Reverses the packing in CompoundTiles, so 0xA87 decodes to (-1, 0, 2); any tile that is
        /// not a filler throws.
        /// </summary>
        public Vector3I CompoundOffset(Tile tile) {
            if (!tile.Configuration.CompoundFiller)
                throw new Exception("Only CompoundFiller can have a CompoundOffset");
            Vector3I result;
            int variant = (int)tile.Variant();
            result.X = (variant & 0xF) - 8;
            result.Y = ((variant & 0xF0) >> 4) - 8;
            result.Z = ((variant & 0xF00) >> 8) - 8;
            return result;
        }

        /// <summary>
        /// For smooth-recolour tiles, reads the 5x5x5 region centred on position. It averages the
        /// two colour axes over tiles with this same configuration instance and replaces the low 10
        /// bits with the rounded averages. A-axis values of 4, 5 and 10 average to 6.33, which
        /// rounds to 6. The variant is returned unchanged when the read fails or no match is found.
        /// </summary>
        public uint UpdateVariantWithNeighbours(uint variant, EntityUniverseFacade facade, Vector3I position, ChunkFetchKind kind, EntityId entityId) {
            if (SmoothRecolorationOnPlace) {
                Tile[] region;
                if (!facade.ReadTile125Region(position - new Vector3I(2, 2, 2), TileAccessFlags.None, kind, entityId, out region))
                    return variant;
                var recolorSumA = 0u;
                var recolorSumB = 0u;
                var count = 0;
                foreach (var t in region) {
                    if (t.Configuration != this)
                        continue;
                    var v = t.Variant() & 1023;
                    recolorSumA += (v & 31);
                    recolorSumB += (v >> 5);
                    ++count;
                }
                if (count > 0) {
                    recolorSumA = (uint)Math.Round(((float)recolorSumA) / count);
                    recolorSumB = (uint)Math.Round(((float)recolorSumB) / count);
                    variant &= uint.MaxValue - (uint)((1 << 10) - 1);
                    variant |= (recolorSumB << 5);
                    variant |= recolorSumA;
                }
            }
            return variant;
        }

        /// <summary>
        /// Maps a rotated offset back into unrotated cell coordinates in 0..size-1 by reflecting
        /// through CompoundSize - 1. For rotation 2 and size (3, 1, 2), (0, 0, 0) maps to (2, 0,
        /// 1).
        /// </summary>
        private Vector3I ReverseRotateOffset(uint rotation, Vector3I vec) {
            switch (rotation) {
                case 0:
                    return vec;
                case 3:
                    return new Vector3I(vec.Z, vec.Y, (CompoundSize.Z - 1) - vec.X);
                case 2:
                    return new Vector3I((CompoundSize.X - 1) - vec.X, vec.Y, (CompoundSize.Z - 1) - vec.Z);
                case 1:
                    return new Vector3I((CompoundSize.X - 1) - vec.Z, vec.Y, vec.X);
                default:
                    throw new ArgumentOutOfRangeException("rotation " + rotation);
            }
        }

        public TileConfiguration LightingConfiguration(Tile core, Tile compound) {
            var offset = CompoundCoreOffset - compound.Configuration.CompoundOffset(compound);
            var rotation = Rotation(core.Variant());
            Vector3I reverseRotated = ReverseRotateOffset(rotation, offset);
            int index = reverseRotated.X + (reverseRotated.Z * CompoundSize.X) + reverseRotated.Y * CompoundSize.X * CompoundSize.Z;
            return CompoundStandin.Length <= index || index < 0 ? compound.Configuration : CompoundStandin[index];
        }

        /// <summary>
        /// Computes the collision offset in tiles. Tiles with neither orientation variants nor
        /// drawables get rotation 0 and a zero offset. For size (3, 1, 1) with its core at X 1 and
        /// rotation 0, the drawable offset becomes -16. Adding the rotational 16 and the 8 gives 8
        /// voxels, which is 0.5 tiles on X.
        /// </summary>
        public void CollisionRotationAndOffset(uint variant, out uint rotation, out Vector3F collisionOffset) {
            if (!OrientationVariants && !HasDrawable) {
                rotation = 0;
                collisionOffset = Vector3F.Zero;
                return;
            }

            rotation = variant >> 10;
            rotation &= 3;

            if (!OrientationVariants) rotation = 0;
            //this offset compensates for the voxels drawn being larger than the collision, a 8 voxel offset on each side
            Vector3I rotationalOffset = RotatePosition(rotation, this.CompoundSize - new Vector3I(1, 0, 1)) * 8;//X and Z need offsets, y doesnt

            var drawOffset = _drawablesOffset;

            if (rotation % 2 == 1) //swap X and Z
                drawOffset = new Vector3I(drawOffset.Z, drawOffset.Y, drawOffset.X);

            if (CompoundComponent)
                drawOffset += RotatePosition(rotation, CompoundCoreOffset) * -16;

            collisionOffset = new Vector3F(
                (drawOffset.X + rotationalOffset.X + 8),
                (drawOffset.Y),
                (drawOffset.Z + rotationalOffset.Z + 8)) / 16f;
        }

        /// <summary>
        /// Decodes rotation and alt, falling back to alt 0 for materials or out-of-range alts. It
        /// prefers the unstretched model boxes and returns an empty box when no boxes exist.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("")]
        public void FetchModelBoundingBox(uint variant, out CollisionBoxF boundingBox) {
            uint rotation = variant >> 10;
            rotation &= 3;
            if (!OrientationVariants) rotation = 0;

            uint alt = variant >> AltMaskShift;
            alt &= AltMask;
            if (alt >= AltsCount || Material) alt = 0;

            if (ModelBoundingBoxes != null)
                boundingBox = ModelBoundingBoxes[rotation].Value[alt];
            else if (BoundingBoxes != null)
                boundingBox = BoundingBoxes[rotation].Value[alt];
            else
                boundingBox = new CollisionBoxF();
        }

        /// <summary>
        /// Returns the collision boxes, bounding box and tile-unit offset for a variant. Basic
        /// materials return the cached rotation-0 data. Otherwise the offset follows the same
        /// placement as GetDrawable, divided by 16.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("")]
        public void FetchCollisionBoxes(uint variant, out CollisionBoxF[] boxes, out Vector3F collisionOffset, out CollisionBoxF boundingBox) {

            if (BasicMaterialCollision) {
                boxes = BasicMaterialCollisionBoxes;
                boundingBox = BasicMaterialBoundingBox;
                collisionOffset = DrawablesTileOffset;
                return;
            }
            uint rotation = variant >> 10;
            rotation &= 3;
            if (!OrientationVariants) rotation = 0;

            uint alt = variant >> AltMaskShift;
            alt &= AltMask;
            if (alt >= AltsCount || Material) alt = 0;


            boxes = CollisionBoxes != null ? CollisionBoxes[rotation].Value[alt].Value : null;
            boundingBox = BoundingBoxes != null ? BoundingBoxes[rotation].Value[alt] : CollisionBoxF.Zero;

            // Single-cell tiles only swap X and Z on odd rotations; their half-size terms would be
            // zero anyway.
            if (!CompoundComponent) {
                if ((rotation & 1) == 0) {
                    collisionOffset.X = DrawablesTileOffset.X;
                    collisionOffset.Y = DrawablesTileOffset.Y;
                    collisionOffset.Z = DrawablesTileOffset.Z;
                } else //swap X and Z
                  {
                    collisionOffset.Z = DrawablesTileOffset.X;
                    collisionOffset.Y = DrawablesTileOffset.Y;
                    collisionOffset.X = DrawablesTileOffset.Z;
                }
            } else {
                float offx, offy, offz;
                if ((rotation & 1) == 0) {
                    offx = DrawablesTileOffset.X;
                    offy = DrawablesTileOffset.Y;
                    offz = DrawablesTileOffset.Z;
                } else {
                    offz = DrawablesTileOffset.X;
                    offy = DrawablesTileOffset.Y;
                    offx = DrawablesTileOffset.Z;
                }

                // Half the extra compound width in tiles, rotated, minus the rotated core cell.
                // For size (3, 1, 1) with its core at X 1 and rotation 0, X is offx + 1 - 1 =
                // offx.
                switch (rotation) {
                    case 0:
                        collisionOffset.X = offx + (CompoundSize.X - 1) * .5f - CompoundCoreOffset.X;
                        collisionOffset.Y = offy - CompoundCoreOffset.Y;
                        collisionOffset.Z = offz + (CompoundSize.Z - 1) * .5f - CompoundCoreOffset.Z;
                        break;
                    case 1:
                        collisionOffset.X = offx + (CompoundSize.Z - 1) * .5f - CompoundCoreOffset.Z;
                        collisionOffset.Y = offy - CompoundCoreOffset.Y;
                        collisionOffset.Z = offz + (-CompoundSize.X + 1) * .5f + CompoundCoreOffset.X;
                        break;
                    case 2:
                        collisionOffset.X = offx + (-CompoundSize.X + 1) * .5f + CompoundCoreOffset.X;
                        collisionOffset.Y = offy - CompoundCoreOffset.Y;
                        collisionOffset.Z = offz + (-CompoundSize.Z + 1) * .5f + CompoundCoreOffset.Z;
                        break;
                    case 3:
                        collisionOffset.X = offx + (-CompoundSize.Z + 1) * .5f + CompoundCoreOffset.Z;
                        collisionOffset.Y = offy - CompoundCoreOffset.Y;
                        collisionOffset.Z = offz + (CompoundSize.X - 1) * .5f - CompoundCoreOffset.X;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("rotation " + rotation);
                }
            }
        }

        /// <summary>
        /// Returns the bounding box for a variant and writes the tile-unit offset of the model from
        /// the tile origin into coreOffset. Fillers throw because their box belongs to the core.
        /// With no bounding boxes the offset is still filled and a zero box is returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("")]
        public CollisionBoxF FetchBoundingBox(uint variant, out Vector3D coreOffset) {
            if (CompoundFiller) {
                throw new Exception("Cannot determine bounding box of Compound Filler, make sure you find the compound core first.");
            }
            uint rotation = variant >> 10;
            rotation &= 3;
            if (!OrientationVariants) rotation = 0;
            uint alt = variant >> AltMaskShift;
            alt &= AltMask;
            if (alt >= AltsCount || Material) alt = 0;
            Vector3D drawOffset;
            drawOffset.X = _drawablesOffset.X / 16d;
            drawOffset.Y = _drawablesOffset.Y / 16d;
            drawOffset.Z = _drawablesOffset.Z / 16d;
            float px, pz;
            if (rotation % 2 == 1) //Swap X and Z
            {
                var temp = drawOffset.X;
                drawOffset.X = drawOffset.Z;
                drawOffset.Z = temp;
            }
            switch (rotation) {
                case 0:
                    px = (CompoundSize.X - 1) * .5f;
                    pz = (CompoundSize.Z - 1) * .5f;
                    break;
                case 1:
                    px = (CompoundSize.Z - 1) * .5f;
                    pz = (-CompoundSize.X + 1) * .5f;
                    break;
                case 2:
                    px = (-CompoundSize.X + 1) * .5f;
                    pz = (-CompoundSize.Z + 1) * .5f;
                    break;
                case 3:
                    px = (-CompoundSize.Z + 1) * .5f;
                    pz = (CompoundSize.X - 1) * .5f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Rotation " + rotation);
            }

            if (CompoundComponent) {
                var rotatedCore = RotatePosition(rotation, CompoundCoreOffset);
                drawOffset.X -= rotatedCore.X;
                drawOffset.Y -= rotatedCore.Y;
                drawOffset.Z -= rotatedCore.Z;
            }

            coreOffset.X = drawOffset.X + px;
            coreOffset.Y = drawOffset.Y;//positive Y only
            coreOffset.Z = drawOffset.Z + pz;
            if (BoundingBoxes == null) return CollisionBoxF.Zero;
            var boxes = BoundingBoxes[rotation];
            if (boxes.Value == null) return CollisionBoxF.Zero;
            return boxes.Value[alt];
        }

        /// <summary>
        /// Open tiles use the centre of their unit cell plus jitter. Other tiles use their box
        /// centre. With no jitter or offset, location (10, 5, 3) and a box from (0, 0, 0) to (1, 2,
        /// 1) give (10.5, 6, 3.5).
        /// </summary>
        public Vector3D TileCenter(Vector3I location, uint variant) {
            if (Open) return location.ToVector3D() + PositionAdjustment(location, variant).ToVector3D() + new Vector3D(0.5);
            Vector3D tileOffset;
            var box = FetchBoundingBox(variant, out tileOffset);
            return location.ToVector3D() + (PositionAdjustment(location, variant).ToVector3D()) + (tileOffset) + box.Min.ToVector3D() + (box.Max - box.Min).ToVector3D() * 0.5;
        }

        /// <summary>
        /// Quarter turns in radians, so rotation 3 is 1.5π; non-orienting tiles return 0.
        /// </summary>
        public float GetRotationInRadians(uint variant) {
            return (float)(Math.PI / 2 * Rotation(variant));
        }

        /// <summary>
        /// Like TileCenter, but Y sits at the bottom of the box. The same example gives (10.5, 5,
        /// 3.5). Open tiles still return their cell centre with Y + 0.5.
        /// </summary>
        public Vector3D TileCenterBottom(Vector3I location, uint variant) {
            if (Open) {
                Vector3D tileCenter;
                var offset = PositionAdjustment(location, variant);
                tileCenter.X = location.X + offset.X + 0.5;
                tileCenter.Y = location.Y + offset.Y + 0.5;
                tileCenter.Z = location.Z + offset.Z + 0.5;
                return tileCenter;
            }
            Vector3D tileOffset;
            var box = FetchBoundingBox(variant, out tileOffset);

            Vector3D center;
            var positionAdjustment = PositionAdjustment(location, variant);
            center.X = location.X + positionAdjustment.X + tileOffset.X + box.Min.X + ((box.Max.X - box.Min.X) * 0.5);
            center.Y = location.Y + positionAdjustment.Y + tileOffset.Y + box.Min.Y;
            center.Z = location.Z + positionAdjustment.Z + tileOffset.Z + box.Min.Z + ((box.Max.Z - box.Min.Z) * 0.5);
            return center;
        }

        /// <summary>
        /// Horizontal box centre with Y at the top of the box. The box comes from the passed tile's
        /// configuration, while jitter and the Open test use this instance. Open tiles return the
        /// centre of the cell's top face.
        /// </summary>
        public Vector3D TileCenterTop(Vector3I location, Tile tile) {
            if (Open) return location.ToVector3D() + PositionAdjustment(location, tile.Variant()).ToVector3D() + new Vector3D(0.5, 1.0, 0.5);
            Vector3D tileOffset;
            var box = tile.Configuration.FetchBoundingBox(tile.Variant(), out tileOffset);
            return location.ToVector3D() + (PositionAdjustment(location, tile.Variant()).ToVector3D()) + tileOffset + (box.Min.ToVector3D() + (box.Max - box.Min).ToVector3D() * 0.5).X0Z() + box.Max.ToVector3D()._0Y0();
        }

        /// <summary>
        /// Clamps other into the tile's world box. With a box from (10, 5, 3) to (11, 7, 4), the
        /// point (12, 6, 0) becomes (11, 6, 3).
        /// </summary>
        public Vector3D NearestPointToBoundingBox(Vector3I location, uint variant, Vector3D other) {
            Vector3D min;
            Vector3D max;
            if (this.Open) {
                min = location.ToVector3D() + (this.PositionAdjustment(location, variant).ToVector3D());
                max = min + Vector3D.One;
            } else {
                Vector3D tileOffset;
                var bounds = this.FetchBoundingBox(variant, out tileOffset);
                min = location.ToVector3D() + (this.PositionAdjustment(location, variant).ToVector3D()) + tileOffset + bounds.Min.ToVector3D();
                max = min - bounds.Min.ToVector3D() + bounds.Max.ToVector3D();
            }

            return Vector3D.Max(Vector3D.Min(other, max), min);

        }

        /// <summary>
        /// Open wins over Unbreakable, so an open tile reports true even when unbreakable;
        /// otherwise it needs the flower or plant category.
        /// </summary>
        public bool IsBreakableFlowerOrSky() {
            if (Open)
                return true;
            if (Unbreakable)
                return false;
            return Categories.Contains("flower") || Categories.Contains("plant");
        }

        /// <summary>
        /// Rotates the configured front side by the variant's rotation.
        /// </summary>
        public Vector3I GetFront(uint variant) {
            return RotatePosition(Rotation(variant), this._frontSide);
        }

        /// <summary>
        /// Builds the notification shown when toolCode fails on a tile. The caller's codes and
        /// verbs lists collect candidate tools and are cleared on both notification paths that use
        /// them. Any entries already in them count as candidates. Plant growth-stage tools are
        /// listed first, then the tile's own tools not already listed.
        /// </summary>
        public static Notification GetFailNotification(Timestep step, Tile tile,
                                                        List<string> codes,
                                                        List<string> verbs,
                                                        string toolCode) {
            TileConfiguration config = tile.Configuration;
            PlantConfiguration plant;
            bool hit = false;
            string verb = null;
            if (GameContext.PlantDatabase.TryGetByTile(tile, out plant))
            {
                foreach (
                    IToolable toolable in
                    plant.GetGrowthStage(tile).Components.Select<IToolable>())
                {
                    if (toolable.ToolCode() == toolCode)
                    {
                        hit = true;
                        verb = toolable.VerbTranslationCode();
                    }

                    codes.Add(toolable.ToolCode());
                    verbs.Add(toolable.VerbTranslationCode());
                }
            }
            foreach (IToolable toolable in config.Components.Select<IToolable>()) {
                if (codes.Contains(toolable.ToolCode())) {
                    continue;
                }
                if (toolable.ToolCode() == toolCode) {
                    hit = true;
                    verb = toolable.VerbTranslationCode();
                }
                codes.Add(toolable.ToolCode());
                verbs.Add(toolable.VerbTranslationCode());
            }
            // A matching tool means the tool exists but is too weak, so the strength notification
            // names that tool and its verb.
            if (hit) {
                codes.Clear();
                verbs.Clear();
                NotificationParams p = new NotificationParams(2);
                p.SetTranslation(0, toolCode + ".name");
                p.SetTranslation(1, verb);
                return GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.DefaultToolStrengthNotifCode, step, p, false);
            }
            // Harvestable plants and tiles with the pickup or pull-weed trigger add the hands tool
            // with the matching verb.
            if (plant != null && plant.CanBePicked(tile)) {
                codes.Add("dornenor.item.tool.Hands");
                verbs.Add("dornenor.notifications.WrongTool.Verb.Harvest");
            } else if (config.InteractActionTrigger == "dornenor.entityAction.BreakAndPickupAction") {
                codes.Add("dornenor.item.tool.Hands");
                verbs.Add("dornenor.notifications.WrongTool.Verb.Pickup");
            } else if (config.InteractActionTrigger == "dornenor.entityAction.PullWeedAction") {
                codes.Add("dornenor.item.tool.Hands");
                verbs.Add("dornenor.notifications.WrongTool.Verb.Pull");
            }
            int count = codes.Count;
            if (count == 0) {
                return GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.CantBreak", step, NotificationParams.EmptyParams, false);
            }
            // At most five tools are named. The notification code ends with the count, so seven
            // candidates give five names, five verbs and code suffix 5.
            int used = Math.Min(5, count);
            var args = new NotificationParams(used + used);
            for (int i = 0; i < used; i++) {
                args.SetTranslation(i, codes[i] + ".name");
            }
            for (int i = 0; i < used; i++) {
                args.SetTranslation(i + used, verbs[i]);
            }
            codes.Clear();
            verbs.Clear();
            return GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.WrongToolUniversal" + used, step, args, false);
        }

        /// <summary>
        /// Shares the render, collision, sound, offset and item data of a seasonal variant by
        /// reference. The arrays and drawables then belong to both configurations, which is why
        /// Dispose skips them on seasonal holders.
        /// </summary>
        public void CopySeasonalContentFrom(TileConfiguration variant) {
            this._corners = variant._corners;
            this.MaterialTileBottomCutOff = variant.MaterialTileBottomCutOff;
            this._drawables = variant._drawables;
            this._drawablesOffset = variant._drawablesOffset;
            this.Icon = variant.Icon;
            this.FaceColor = variant.FaceColor;
            this._faceColorCube = variant._faceColorCube;
            this.LightingColor = variant.LightingColor;
            this.CollisionBoxes = variant.CollisionBoxes;
            this.BoundingBoxes = variant.BoundingBoxes;
            this.IconScale = variant.IconScale;
            this.IconCollisionOffset = variant.IconCollisionOffset;
            this.PullSoundGroup = variant.PullSoundGroup;
            this.DamageSoundGroup = variant.DamageSoundGroup;
            this.PlaceSoundGroup = variant.PlaceSoundGroup;
            this.StepSoundGroup = variant.StepSoundGroup;
            this.HasDrawable = variant.HasDrawable;
            this.Material = variant.Material;
            this.TopOffset = variant.TopOffset;
            this.BottomOffset = variant.BottomOffset;
            this.SideOffsets = variant.SideOffsets;
            this.ItemConfiguration = variant.ItemConfiguration;
        }

        /// <summary>
        /// Points every variant's canonical configuration at this holder and copies collision,
        /// path-finding and compound settings from the first variant. The sequence is enumerated
        /// twice, and First throws when it is empty.
        /// </summary>
        public void ResolveSeasonalContent(IEnumerable<TileConfiguration> variants) {
            foreach (var variant in variants) {
                variant.CanonicalConfiguration = this;
            }
            var anyVariant = variants.First();
            this.TotemCeiling = anyVariant.TotemCeiling;
            this.Collision = anyVariant.Collision;
            this.PathFindingCollision = anyVariant.PathFindingCollision;
            this.PathFindingPenalty = anyVariant.PathFindingPenalty;
            this.CompoundFiller = anyVariant.CompoundFiller;
            this.CompoundSize = anyVariant.CompoundSize;
            this.CompoundSpecification = anyVariant.CompoundSpecification;
            this.CompoundStandin = anyVariant.CompoundStandin;
            this.CompoundStandinCodes = anyVariant.CompoundStandinCodes;
            this.CompoundComponent = anyVariant.CompoundComponent;
            this.CompoundCoreOffset = anyVariant.CompoundCoreOffset;
        }

        /// <summary>
        /// Maps the queried axis through the rotation table before the FaceSolid lookup, so face
        /// solidity follows the tile's rotation.
        /// </summary>
        public bool CheckFaceSolid(uint variant, Axis axis) {
            uint rotation = variant >> 10;
            rotation &= 3;
            if (!OrientationVariants) rotation = 0;
            axis = AxisHelper.Rotations[rotation][(int)axis];
            return FaceSolid[(int)axis];
        }

        /// <summary>
        /// Translation key for a tile's name: the code with ".name" appended.
        /// </summary>
        public static string GetNameTranslationString(string code) {
            return code + ".name";
        }

        /// <summary>
        /// Translation key for a tile's description: the code with ".description" appended.
        /// </summary>
        public static string GetDescriptionTranslationString(string code) {
            return code + ".description";
        }

        public string GetTranslatedName(LanguageDatabase lang) {
            return lang.GetTranslationString(GetNameTranslationString(this.Code));
        }

        public string GetTranslatedDescription(LanguageDatabase lang) {
            return lang.GetTranslationString(GetDescriptionTranslationString(this.Code));
        }

        /// <summary>
        /// True for an empty category list; false on the first category missing from Categories.
        /// </summary>
        public bool HasAllCategories(IEnumerable<string> categories) {
            foreach (var category in categories)
                if (!Categories.Contains(category)) return false;
            return true;
        }

        /// <summary>
        /// Different configurations count as significant when solid or open differs, when either is
        /// a compound component, or when the clamped emissive colour differs. Two single-cell
        /// configurations matching on all three count as insignificant.
        /// </summary>
        public bool SignificantTileChange(TileConfiguration other) {
            if (other == this) {
                return false;
            }
            return Solid != other.Solid || Open != other.Open || (CompoundComponent || other.CompoundComponent) || EmissiveColorPreCalced != other.EmissiveColorPreCalced;
        }

    }
}
