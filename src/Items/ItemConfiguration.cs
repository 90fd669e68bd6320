/*
 * Builds the render, collision and gameplay data for one item kind, either by parsing a Blob
 * config or by adapting another configuration object (tile, plant, emote, recipe, accessory or one
 * of several special item configs). The Blob path loads voxel drawables synchronously, shifts the
 * icon and its bounding box by the same bottom offset, and derives a crude collision sphere or box
 * with a minimum size. The other paths copy what the source config already holds and fill the rest
 * with fixed values such as identity rotation and zero usage offset. Dispose releases the
 * drawables and the leftover blob the instance holds, and DetermineDockedMatrix turns an item's
 * icon scale plus a docked world position into a view-space matrix.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using static Dornenor.Gfx.AnimationDatabase;
using Dornenor.Voxel;
using GameContext = Dornenor.GameContext;

using Constants = Dornenor.Core.Constants;
using Dornenor.Tiles;
using Dornenor.Crafting;
using Dornenor.Characters;
using Dornenor.Farming;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Items {
    /// <summary>
    /// Every constructor except the parameterless one sets the same group of fields, so a new field
    /// must be assigned in each of them to avoid defaults leaking in.
    /// </summary>
    public class ItemConfiguration : BaseItemConfiguration {

        /// <summary>
        /// Icon scaled by Constants.CompactDrawableScalingFactor; null when Icon is null, in the
        /// accessory constructor, or after disposeDrawables.
        /// </summary>
        public Drawable CompactDrawable;
        /// <summary>
        /// Shape of the model's collision boxes; in the Blob constructor it is shifted by the same
        /// offset as Icon so the two stay aligned.
        /// </summary>
        public Shape ModelBoundingBox;
        /// <summary>
        /// Either a centered box or a sphere around ModelBoundingBox's center, each held to a
        /// minimum size from Constants.
        /// </summary>
        public Shape CrudeCollisionShape;
        public Shape CrudeBoundingBox;
        /// <summary>
        /// Only set from the optional "secondaryIcon" key in the Blob constructor; uses the icon's
        /// offset but not IconScale.
        /// </summary>
        public Drawable SecondaryIcon;

        public Drawable Icon;
        /// <summary>
        /// Multiplied into the icon and its box in the Blob constructor; DetermineDockedMatrix
        /// divides by it when it is above 1.
        /// </summary>
        public float IconScale;
        public ParamAnimation ParamAnimator;
        public Vector3F UsageOffset;
        public Vector3F InHandOffset;
        public Vector3F InHandRotation;
        public Vector3F InHandScale;
        /// <summary>
        /// Product of X, then Y, then Z rotations built from the in-hand rotation angles; identity
        /// where a source has none.
        /// </summary>
        public Matrix4F RotationMatrix;
        public Drawable InHandDrawable;

        /// <summary>
        /// Set by Dispose so a second Dispose call throws instead of freeing the drawables twice.
        /// </summary>
        public bool Disposed;
        /// <summary>
        /// Leaves every field and property at its default; callers must fill what they use.
        /// </summary>
        public ItemConfiguration() {
        }

        /// <summary>
        /// With disposeDrawables true, the drawables are still loaded so the boxes can be derived,
        /// then disposed at the end so only geometry and gameplay values remain; revalidate is
        /// passed through to the base constructor.
        /// </summary>
        public ItemConfiguration(Blob config, bool revalidate, bool disposeDrawables) : base(config, revalidate) {
            // Missing "iconScale" means 1.0, so the icon and its box keep model size.
            IconScale = (float)config.GetDouble("iconScale", 1.0);

            // The icon model's collision boxes give its extent; the box is scaled by IconScale so
            // it matches the scaled drawable.
            CollisionBoxF[] iconBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            Shape boxShape = CollisionBoxF.BoundingBox(iconBoxes).ToShape().Scale(IconScale);
            // Scaled first, then moved by the negated bottom offset of the scaled box, so the
            // offset is in scaled units; e.g. with IconScale 2 a bottom offset of 0.5 in model
            // units becomes 1.0 here.
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(IconScale).Translate((-BottomCenterOffset(boxShape, false))).CompressMatrix();
            if (config.Contains("secondaryIcon")) {
                // Reuses the offset of the scaled box although this drawable itself is not scaled.
                SecondaryIcon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("secondaryIcon")).Translate((-BottomCenterOffset(boxShape, false))).CompressMatrix();
            }
            // Derived from the already scaled and offset icon, so it inherits both.
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            // Must run after the drawable lines above, which read boxShape before this shift;
            // after it the box and Icon share the same origin.
            boxShape = boxShape.Translate(-BottomCenterOffset(boxShape, false).ToVector3D());
            ModelBoundingBox = boxShape;

            // Missing "useBoxCollider" means a sphere collider.
            if (config.GetBool("useBoxCollider", false)) {
                // Each axis of Radius is raised to at least DockedBoxCrudeCollisionMinimumSize, so
                // thin models still get a usable box.
                CrudeCollisionShape = Shape.MakeCenteredBox(ModelBoundingBox.Center, Vector3D.Max(ModelBoundingBox.Radius, new Vector3D(Constants.DockedBoxCrudeCollisionMinimumSize)));
            } else {
                // Sphere radius is the largest axis of Radius, at least
                // DockedSphereCrudeCollisionMinimumSize; e.g. Radius (0.2, 0.5, 0.1) gives 0.5
                // unless the minimum is larger.
                CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            }
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();

            // Read without a Contains check, unlike "inHandOffset" below.
            UsageOffset = config.GetBlob("usageOffset").GetVector3F();

            bool hasInhandOffset = config.Contains("inHandOffset");
            // Missing "inHandOffset" leaves the in-hand drawable untranslated.
            InHandOffset = hasInhandOffset ? config.GetBlob("inHandOffset").GetVector3F() : Vector3F.Zero;
            InHandRotation = config.GetBlob("inHandRotation").GetVector3F();
            InHandScale = config.Contains("inHandScale") ? config.GetBlob("inHandScale").GetVector3F() : Vector3F.One;
            // Composed in X, Y, Z order; changing the order changes the result for any rotation on
            // two or more axes.
            RotationMatrix = Matrix4F.Multiply(Matrix4F.Multiply(Matrix4F.CreateRotationX(InHandRotation.X), Matrix4F.CreateRotationY(InHandRotation.Y)), Matrix4F.CreateRotationZ(InHandRotation.Z));

            // Only InHandOffset is applied here; IconScale and InHandScale are not baked into this
            // drawable.
            InHandDrawable = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("inHand")).Translate(InHandOffset).CompressMatrix();

            if (config.Contains("paramAnimator")) {
                ParamAnimator = GameContext.AnimationDatabase.GetParamAnimation(config.GetString("paramAnimator"));
            }
            if (config.Contains("renderHeight")) {
                RenderHeight = config.GetBlob("renderHeight").GetVector3F();
            }
            // Edibility is driven by the presence of "eatTime" alone, and edible items also gain
            // the "edible" category for category lookups.
            IsEdible = config.Contains("eatTime");
            if (IsEdible) {
                EatTime = (uint)config.GetLong("eatTime");
                Categories.Add("edible");
            }
            if (config.Contains("leftOver")) {
                // The cloned blob is held by this instance and freed in Dispose through
                // Blob.Deallocate.
                LeftOver = config.FetchBlob("leftOver").Clone();
            }
            IsDrink = config.GetBool("isDrink", false);

            // Defaults to 999, the upper end of the range checked below.
            StackSizeLimit = (int)config.GetLong("stackSizeLimit", 999);
            DescriptionImage = config.GetString("descriptionImage", "");
            InteractVerb = config.GetString("interactVerb", Constants.ControlHintVerbUse);
            HitSound = config.GetString("hitSound", "");
            // Without "usableRange" the item falls back to Constants.DummyEyeRayLimit.
            UsableRange = (float)config.GetDouble("usableRange", Constants.DummyEyeRayLimit);

            // Inclusive range 1 to 999; checked after all values are read, so a bad value fails
            // the whole construction.
            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
            CanBeGifted = config.GetBool("canBeGifted", true);
            // Each drawable is nulled after disposal so a later Dispose call skips it.
            if (disposeDrawables) {
                if (Icon != null) {
                    Icon.Dispose();
                    Icon = null;
                }
                if (CompactDrawable != null) {
                    CompactDrawable.Dispose();
                    CompactDrawable = null;
                }
                if (SecondaryIcon != null) {
                    SecondaryIcon.Dispose();
                    SecondaryIcon = null;
                }
                if (InHandDrawable != null) {
                    InHandDrawable.Dispose();
                    InHandDrawable = null;
                }
            }
        }

        /// <summary>
        /// Adapts a tile config for a tile placer item; Categories is a new set holding the tile's
        /// categories plus "all" and "item", with duplicates collapsed by the HashSet.
        /// </summary>
        public ItemConfiguration(TileConfiguration config) {
            Code = null;
            Kind = TilePlacerItem.KindCode();
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = config.Searchable;
            Components = config.Components;
            Icon = config.Icon;

            CollisionBoxF collisionBoxes;
            // Only the first model (index 0) defines the item's bounding box.
            config.FetchModelBoundingBox(0, out collisionBoxes);
            IconScale = config.IconScale;

            // Shifted by the tile's IconCollisionOffset, then down by BottomOffset so the model
            // rests on y = 0.
            ModelBoundingBox = collisionBoxes.ToShape().Translate(config.IconCollisionOffset).Translate(new Vector3D(0.0, -config.BottomOffset, 0.0));
            // Only scales below 1 shrink the box; larger scales leave it unchanged, while
            // DetermineDockedMatrix shrinks such items by 1 / IconScale when rendering docked.
            if (IconScale < 1.0f) {
                ModelBoundingBox = ModelBoundingBox.Scale(IconScale);
            }
            // Tile items always get a box collider, raised per axis to MinBoxCollisionVector.
            CrudeCollisionShape = Shape.MakeCenteredBox(ModelBoundingBox.Center, Vector3D.Max(ModelBoundingBox.Radius, MinBoxCollisionVector));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();

            DescriptionImage = config.DescriptionImage;
            StackSizeLimit = config.StackSizeLimit;

            // The tile may have no icon, in which case CompactDrawable stays null.
            if (Icon != null) {
                CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();
            }
            UsageOffset = Vector3F.Zero;
            InHandDrawable = null;
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = config.InteractVerb;
            UsableRange = Constants.DummyEyeRayLimit;
            CanBeGifted = config.CanBeGifted;
            InHandScale = Vector3F.One;

            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
        }

        /// <summary>
        /// Variant taking an explicit kind: not searchable, stack limit fixed at 1, and CanBeGifted
        /// left at its default; Icon must be non-null since CompactDrawable is built from it
        /// unchecked.
        /// </summary>
        public ItemConfiguration(TileConfiguration config, string kind) {
            Code = null;
            Kind = kind;
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = config.DescriptionImage;
            Icon = config.Icon;
            IconScale = config.IconScale;

            CollisionBoxF[] collisionBoxes;
            Vector3F offset;
            CollisionBoxF boundingBox;
            // Only collisionBoxes is used; offset and boundingBox are ignored.
            config.FetchCollisionBoxes(0, out collisionBoxes, out offset, out boundingBox);
            // Translated before scaling, so IconCollisionOffset is scaled by IconScale too; e.g.
            // offset 0.5 with scale 0.5 ends as 0.25.
            ModelBoundingBox = CollisionBoxF.BoundingBox(collisionBoxes).ToShape().Translate(config.IconCollisionOffset).Scale(IconScale);

            CrudeCollisionShape = Shape.MakeCenteredBox(ModelBoundingBox.Center, Vector3D.Max(ModelBoundingBox.Radius, MinBoxCollisionVector));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            StackSizeLimit = 1;
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();
            UsageOffset = Vector3F.Zero;
            InHandDrawable = null;
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = config.InteractVerb;
            UsableRange = Constants.DummyEyeRayLimit;
            InHandScale = Vector3F.One;
        }

        /// <summary>
        /// Adapts a plant config; IconScale is fixed at 1 and the in-hand drawable and rotation
        /// come from the plant.
        /// </summary>
        public ItemConfiguration(PlantConfiguration config) {
            Code = null;
            Kind = TilePlacerItem.KindCode();
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = config.Searchable;
            Components = config.Components;
            StackSizeLimit = config.StackSizeLimit;
            DescriptionImage = config.DescriptionImage;
            IconScale = 1f;

            Shape boxShape = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();
            // The icon is moved by the negated bottom offset, while ModelBoundingBox keeps the
            // unshifted box.
            Icon = config.Icon.Translate((-BottomCenterOffset(boxShape, false)));
            ModelBoundingBox = boxShape;
            // Sphere sized as in the Blob path: largest Radius axis, at least the sphere minimum.
            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = config.UsageOffset;
            InHandDrawable = config.InHandDrawable;
            ParamAnimator = null;
            RotationMatrix = config.RotationMatrix;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            CanBeGifted = config.CanBeGifted;
            InHandScale = Vector3F.One;

            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
        }

        /// <summary>
        /// Adapts an emote config; the stack limit comes from Constants.EmoteStackSizeLimit and is
        /// still range-checked.
        /// </summary>
        public ItemConfiguration(EmoteConfiguration config) {
            Code = null;
            Kind = EmoteItem.KindCode();
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = config.Searchable;
            Components = config.Components;
            StackSizeLimit = Constants.EmoteStackSizeLimit;
            DescriptionImage = config.DescriptionImage;
            IconScale = config.IconScale;

            Shape boxShape = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();
            Icon = config.Icon.Translate(-BottomCenterOffset(boxShape, false));
            ModelBoundingBox = boxShape;

            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();
            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            // In-hand drawable is derived from the offset icon via Matrix() rather than loaded
            // separately.
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            InHandScale = Vector3F.One;

            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
        }
        /// <summary>
        /// Adapts a recipe config; like the emote path except the stack limit, gifting flag and
        /// in-hand rotation come from the recipe.
        /// </summary>
        public ItemConfiguration(RecipeConfiguration config) {
            Code = null;
            Kind = RecipeItem.KindCode();
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = config.Searchable;
            Components = config.Components;
            StackSizeLimit = config.StackSizeLimit;
            DescriptionImage = config.DescriptionImage;
            IconScale = config.IconScale;

            Shape boxShape = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();
            Icon = config.Icon.Translate(-BottomCenterOffset(boxShape, false));
            ModelBoundingBox = boxShape;

            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();
            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            // Same X, Y, Z rotation order as the Blob constructor.
            RotationMatrix = Matrix4F.Multiply(Matrix4F.Multiply(Matrix4F.CreateRotationX(config.InHandRotation.X), Matrix4F.CreateRotationY(config.InHandRotation.Y)), Matrix4F.CreateRotationZ(config.InHandRotation.Z));
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            CanBeGifted = config.CanBeGifted;
            InHandScale = Vector3F.One;

            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
        }

        /// <summary>
        /// Adapts a character accessory with the given palette; no icon, compact or in-hand
        /// drawable is created, and Palette is set only by this constructor.
        /// </summary>
        public ItemConfiguration(CharacterAccessory config, string palette) {
            Code = null;
            Kind = ClothingItem.KindCode();
            Categories = new HashSet<string>(config.Categories) { "all", "item" };
            Searchable = config.Searchable;
            Components = config.Components;
            StackSizeLimit = config.StackSizeLimit;
            DescriptionImage = config.DescriptionImage;
            Icon = null;
            IconScale = config.IconScale;
            Palette = palette;

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = null;
            UsageOffset = Vector3F.Zero;
            InHandDrawable = null;
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Multiply(Matrix4F.Multiply(Matrix4F.CreateRotationX(config.InHandRotation.X), Matrix4F.CreateRotationY(config.InHandRotation.Y)), Matrix4F.CreateRotationZ(config.InHandRotation.Z));
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            CanBeGifted = config.CanBeGifted;
            InHandScale = Vector3F.One;

            if (StackSizeLimit < 1 || StackSizeLimit > 999) {
                throw new Exception("StackSizeLimit must be between 1 and 999");
            }
        }

        /// <summary>
        /// Import items get only the "all" and "item" categories, are not searchable and stack to
        /// 1, so no range check is needed.
        /// </summary>
        public ItemConfiguration(ImportItemConfig config) {
            Code = null;
            Kind = ImportItem.KindCode();
            Categories = new HashSet<string> { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = "";
            IconScale = 1f;
            Icon = config.Icon;
            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            StackSizeLimit = 1;
            InHandScale = Vector3F.One;
        }

        /// <summary>
        /// Same fixed values as the import constructor, with the export kind.
        /// </summary>
        public ItemConfiguration(ExportItemConfig config) {
            Code = null;
            Kind = ExportItem.KindCode();
            Categories = new HashSet<string> { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = "";
            IconScale = 1f;
            Icon = config.Icon;
            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            StackSizeLimit = 1;
            InHandScale = Vector3F.One;
        }

        /// <summary>
        /// Same fixed values as the import constructor, with the mass replacer kind.
        /// </summary>
        public ItemConfiguration(MassReplacerItemConfig config) {
            Code = null;
            // The kind given here is MassReplacerItem's.
            Kind = MassReplacerItem.KindCode();
            Categories = new HashSet<string> { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = "";
            IconScale = 1f;
            Icon = config.Icon;
            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            StackSizeLimit = 1;
            InHandScale = Vector3F.One;
        }

        /// <summary>
        /// Same fixed values as the import constructor, with the debug location kind.
        /// </summary>
        public ItemConfiguration(DebugLocationItemConfig config) {
            Code = null;
            Kind = DebugLocationItem.KindCode();
            Categories = new HashSet<string> { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = "";
            IconScale = 1f;
            Icon = config.Icon;
            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            StackSizeLimit = 1;
            InHandScale = Vector3F.One;
        }
        /// <summary>
        /// Same fixed values as the import constructor, except the stack limit is 999.
        /// </summary>
        public ItemConfiguration(PlaceholderItemConfig config) {
            Code = null;
            Kind = PlaceholderItem.KindCode();
            Categories = new HashSet<string> { "all", "item" };
            Searchable = false;
            Components = config.Components;
            DescriptionImage = "";
            IconScale = 1f;
            Icon = config.Icon;
            ModelBoundingBox = CollisionBoxF.BoundingBox(config.CollisionBoxes).ToShape();

            CrudeCollisionShape = Shape.MakeSphere(ModelBoundingBox.Center, Math.Max(ModelBoundingBox.Radius.MaxAxisLength(), Constants.DockedSphereCrudeCollisionMinimumSize));
            CrudeBoundingBox = CrudeCollisionShape.BoundingBox();
            CompactDrawable = Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();

            UsageOffset = Vector3F.Zero;
            InHandDrawable = Icon.Matrix();
            ParamAnimator = null;
            RotationMatrix = Matrix4F.Identity;
            InteractVerb = Constants.ControlHintVerbUse;
            UsableRange = Constants.DummyEyeRayLimit;
            StackSizeLimit = 999;
            InHandScale = Vector3F.One;

        }

        /// <summary>
        /// Order is: optional shrink by 1 / IconScale, rotation, translation by docked position
        /// minus render origin, then view; Item.NullItem skips the scale and its configuration is
        /// never read. E.g. IconScale 2 scales by 0.5 first, and a docked position (1000.5, 64,
        /// 2000) with origin (1000, 60, 2000) translates by (0.5, 4, 0).
        /// </summary>
        public static Matrix4F DetermineDockedMatrix(ref Matrix4F rotationMatrix, ref Matrix4F viewMatrix, Vector3D renderOrigin, Item item, Vector3D dockedWorldPosition) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }
            Matrix4F result;
            if (Item.NullItem == item) {
                result = rotationMatrix;
            } else {
                if (item.Configuration == null) {
                    throw new ArgumentNullException("item.Configuration");
                }
                float iconScale = item.Configuration.IconScale;
                if (iconScale > 1f) {
                    result = Matrix4F.CreateScale(1f / iconScale);
                    result = Matrix4F.Multiply(result, rotationMatrix);
                } else {
                    result = rotationMatrix;
                }
            }
            // The difference is taken in double before casting to float, so large world
            // coordinates lose no precision in the small offset.
            double offsetX = dockedWorldPosition.X - renderOrigin.X;
            double offsetY = dockedWorldPosition.Y - renderOrigin.Y;
            double offsetZ = dockedWorldPosition.Z - renderOrigin.Z;
            result = result.Translate((float)offsetX, (float)offsetY, (float)offsetZ);
            result = Matrix4F.Multiply(result, viewMatrix);
            return result;
        }

        /// <summary>
        /// With compact true the offset is multiplied by CompactDrawableScalingFactor; every call
        /// in this class passes false.
        /// </summary>
        private Vector3F BottomCenterOffset(Shape bb, bool compact) {
            Vector3D bottomOffset = bb.BottomOffset();
            return (compact ? bottomOffset * Constants.CompactDrawableScalingFactor : bottomOffset).ToVector3F();
        }
        /// <summary>
        /// Set only by the Blob constructor, from the presence of "eatTime".
        /// </summary>
        public bool IsEdible {
            get;
            private set;
        }

        public uint EatTime {
            get;
            private set;
        }

        /// <summary>
        /// Range-checked to 1..999 in the Blob, tile, plant, emote, recipe and accessory
        /// constructors; the special item constructors assign 1 or 999 directly.
        /// </summary>
        public int StackSizeLimit {
            get;
            private set;
        }

        public bool IsDrink {
            get;
            private set;
        }

        /// <summary>
        /// Cloned config blob held by this instance; Dispose deallocates it and sets it to null.
        /// </summary>
        public Blob LeftOver {
            get;
            private set;
        }

        public Vector3F RenderHeight {
            get;
            private set;
        }

        public string DescriptionImage {
            get;
            private set;
        }

        public string InteractVerb {
            get;
            private set;
        }

        /// <summary>
        /// Set only by the accessory constructor; null elsewhere.
        /// </summary>
        public string Palette {
            get;
            private set;
        }

        public string HitSound {
            get;
            private set;
        }

        public float UsableRange {
            get;
            private set;
        }

        public bool CanBeGifted {
            get;
            private set;
        }

        /// <summary>
        /// Throws ObjectDisposedException on a second call; each non-null drawable is disposed,
        /// LeftOver is deallocated, then the base class releases its own state.
        /// </summary>
        public override void Dispose() {
            if (Disposed) {
                throw new ObjectDisposedException("ItemConfiguration");
            }
            Disposed = true;
            if (Icon != null) {
                Icon.Dispose();
            }
            if (CompactDrawable != null) {
                CompactDrawable.Dispose();
            }
            if (SecondaryIcon != null) {
                SecondaryIcon.Dispose();
            }
            if (InHandDrawable != null) {
                InHandDrawable.Dispose();
            }
            if (LeftOver != null) {
                // A local copy is needed because a property cannot be passed by ref to
                // Blob.Deallocate.
                Blob blob = LeftOver;
                Blob.Deallocate(ref blob);
                LeftOver = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Returns true for an empty sequence and stops at the first category this item lacks.
        /// </summary>
        public virtual bool HasAllCategories(IEnumerable<string> categories) {
            using (var enumerator = categories.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    string current = enumerator.Current;
                    if (!Categories.Contains(current)) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Static readonly, so it is set before any constructor runs; used by the tile constructors
        /// for the box collider minimum.
        /// </summary>
        private static readonly Vector3D MinBoxCollisionVector = new Vector3D(Constants.DockedBoxCrudeCollisionMinimumSize);
    }
}
