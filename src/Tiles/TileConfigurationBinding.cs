using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles
{
	/// <summary>
	/// Settings for one tile, with ComponentModel attributes on each property; SetDefault reads
	/// those attributes through TypeDescriptor, and ToBlob and FromBlob use explicit keys that must
	/// stay paired by name.
	/// </summary>
	public class TileConfigurationBinding
	{
	        [Description("Configuration file relative path")]
	        [Category("Base")]
	        [DefaultValue("/dornenor/tile/[...].config")]
	        [ReadOnly(true)]
	        public string Source { get; set; }

	        [Description("Material code")]
	        [Category("Base")]
	        [DefaultValue("dornenor.[...]")]
	        [ReadOnly(true)]
	        public string Code { get; set; }

	        [Description("Material kind")]
	        [Category("Base")]
	        [DefaultValue("material/flower")]
	        [ReadOnly(true)]
	        public string Kind { get; set; }

	        /// <summary>
	        /// When the blob has no attachToBelow key, FromBlob uses true, while SetDefault uses
	        /// this attribute's false.
	        /// </summary>
	        [Description("Moves this tile upwards to adjust for the topOffset of the block below it.")]
	        [DefaultValue(false)]
	        [Category("Attaching")]
	        public bool AttachToBelow { get; set; }

	        [Description("Moves this tile downwards to adjust for the bottomOffset of the block above it.")]
	        [DefaultValue(false)]
	        [Category("Attaching")]
	        public bool AttachToAbove { get; set; }

	        [Description("Moves this tile sideways to adjust for the sideOffset of the block next to it.")]
	        [DefaultValue(false)]
	        [Category("Attaching")]
	        public bool AttachToSide { get; set; }

	        [Description("Moves this tile sideways to adjust for the sideOffset of the blocks around to it.")]
	        [DefaultValue(false)]
	        [Category("Attaching")]
	        public bool WallPushOut { get; set; }

	        [Description("This tile may float in the air without other supporting tiles.")]
	        [DefaultValue(false)]
	        [Category("Destruction")]
	        public bool Floats { get; set; }

	        /// <summary>
	        /// FromBlob makes Floats default to this value and throws if this is true while Floats
	        /// is false, so an anchor always floats.
	        /// </summary>
	        [Description("This tile may float in the air without other supporting tiles and will support other tile to float.")]
	        [DefaultValue(false)]
	        [Category("Destruction")]
	        public bool FloatingAnchor { get; set; }

	        [Description("This tile isn't considered supporting other tiles if they are encountered on the edge of a supporting check. (still supported when below a tile.)")]
	        [DefaultValue(false)]
	        [Category("Destruction")]
	        public bool DestructionLogicNoSupport { get; set; }

	        [Description("How bouncy the material is -1 for not bouncy, 0 for normal, higher for extreme bouncyness")]
	        [Category("Physics")]
	        [DefaultValue(0)]
	        public float Bouncyness { get; set; }

	        [Description("If the player can stand on this tile.")]
	        [Category("Physics")]
	        [DefaultValue(true)]
	        public bool Collision { get; set; }

	        [Description("If the player can break this tile.")]
	        [Category("Usage")]
	        [DefaultValue(false)]
	        public bool Unbreakable { get; set; }

	        [Description("If the tile is fully open, only true for air blocks.")]
	        [Category("Rendering")]
	        [DefaultValue(false)]
	        public bool Open { get; set; }

	        [Description("If the tile is fully solid, true for materials like dirt, false for others.")]
	        [Category("Rendering")]
	        [DefaultValue(false)]
	        public bool Solid { get; set; }

	        [Description("Render sorting priority.")]
	        [Category("Rendering")]
	        [DefaultValue(1000)]
	        public long Priority { get; set; }

	        [Description("Pull sound group, used when pulling the tile e.g. for weeds.")]
	        [Category("Sound")]
	        [DefaultValue("")]
	        public string PullSoundGroup { get; set; }

	        [Description("Damage sound group, used when damaging the tile.")]
	        [Category("Sound")]
	        [DefaultValue("")]
	        public string DamageSoundGroup { get; set; }

	        [Description("Place sound group, used when placing the tile.")]
	        [Category("Sound")]
	        [DefaultValue("")]
	        public string PlaceSoundGroup { get; set; }

	        [Description("step sound group, used when stepping on the tile.")]
	        [Category("Sound")]
	        [DefaultValue("")]
	        public string StepSoundGroup { get; set; }

	        [Description("The tile you get when breaking or pressing G on this tile. Mostly used for autotile-only tiles.")]
	        [Category("Usage")]
	        [DefaultValue("")]
	        public string RepresentativeTile { get; set; }

	        [Description("The dock defintion code for this tile if it is a dock.")]
	        [Category("Usage")]
	        [DefaultValue("")]
	        public string DockDefinition { get; set; }

	        [Description("Autotile info, determines the type of tile for autotiling")]
	        [Category("Usage")]
	        [DefaultValue("")]
	        public List<BlobEntry> AutoTileInfo { get; set; }

	        [Description("interact effect, used when interacting with certain tiles")]
	        [Category("Sound")]
	        [DefaultValue("")]
	        public string InteractEffect { get; set; }

	        /// <summary>
	        /// Stored in the blob with SetLong and narrowed back with a uint cast in FromBlob.
	        /// </summary>
	        [Description("Material fixed mapping id, should be 0 for everything but a select set of special materials.")]
	        [Category("Engine")]
	        [DefaultValue(0)]
	        public uint Mapping { get; set; }

			 /// <summary>
			 /// The default is the string "0"; SetDefault turns it into 0f through
			 /// Convert.ChangeType.
			 /// </summary>
			 [Description("Factor of strength of light the tile gives off")]
	        [Category("Engine")]
	        [DefaultValue("0")]
	        public float Light { get; set; }

	        [Description("Color of the light the tile gives off")]
	        [Category("Engine")]
	        [DefaultValue("ffffffff")]
	        public string EmissiveColor { get; set; }

             [Description("Palette definition")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string Palette { get; set; }

	        /// <summary>
	        /// The string default "1" becomes the int 1 in SetDefault through Convert.ChangeType.
	        /// </summary>
	        [Description("Total number of tile alts")]
	        [Category("Engine")]
	        [DefaultValue("1")]
	        public int AltsCount { get; set; }

	        [Description("Is the TSE will appear on maps")]
	        [Category("Engine")]
	        [DefaultValue("false")]
	        public bool QuestTSEAppearsOnMap { get; set; }

			[Description("If the position is randomized when placed")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool OrientationVariants { get; set; }

	        [Description("If the position is randomized when placed")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool RandomizePosition { get; set; }

	        [Description("If the vertical position is randomized when placed")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool RandomizeVerticalPosition { get; set; }

	        /// <summary>
	        /// One flag per entry of the blob list, in list order; it is an empty array when the
	        /// key is missing, and SetDefault also sets it to empty, since it has no DefaultValue
	        /// for the loop to use.
	        /// </summary>
	        public bool[] VariantsRandomizeVerticalPosition { get; set; }

	        [Description("If the tile can have flowers growing on top of it in worldgen")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool CanGrowFlowers { get; set; }

	       	[Description("Use the tilestate's renderer for this tile using these voxels")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string CustomRendererVoxels { get; set; }

	        /// <summary>
	        /// A bool with an empty-string default, so the SetDefault loop skips it and it keeps
	        /// its current value.
	        /// </summary>
	        [Description("Custom renderer override for other tilestates")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public bool UseCustomRendering { get; set; }

	        [Description("animation for the tile")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string Animation { get; set; }

	        [Description("Action to trigger on spawning the tile (for animated tiles and TSEs)")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string SpawnAction { get; set; }

	        [Description("Sets this tile to act as a Merchant")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string MerchantKind { get; set; }

	        [Description("Specifies the builder for the stateful entity that will represent the tile when interacted with.")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string TileStateKind { get; set; }

	        /// <summary>
	        /// The setter is private, so outside this class the value comes only from FromBlob's
	        /// descriptionImage key.
	        /// </summary>
	        [Description("Path to an optional icon to display in the catalogue description box.")]
	        [Category("Catalogue")]
	        [DefaultValue("")]
	        public string DescriptionImage { get; private set; }

	        [Description("Determines whether or not the tilestate should be fetched on server start")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool PrefetchTileState { get; set; }

	        [Description("If the tile will smooth the recoloration to match neighbours on placement.")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool SmoothRecolorationOnPlace { get; set; }

	        /// <summary>
	        /// FromBlob treats -1, which is also its fallback when the key is missing, as "derive
	        /// from Kind and collision", and it throws unless the final value is at least 1.
	        /// </summary>
	        [Description("Point score used to make pathing prefer or avoid tiles.")]
	        [Category("Engine")]
	        [DefaultValue(0)]
	        public int PathFindingPenalty { get; set; }

	        [Description("Flag to make pathing ignore collision on this object.")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool PathFindingNoCollision { get; set; }

	        [Description("Stack limit amount.")]
	        [Category("Engine")]
	        [DefaultValue(999)]
	        public int StackSizeLimit { get; set; }

	        /// <summary>
	        /// A set, so repeated names in the blob's categories list collapse to one entry.
	        /// </summary>
	        [Description("Search terms used in the catalogue for the tile.")]
	        [Category("Catalogue")]
	        [DefaultValue("")]
	        public HashSet<string> Categories { get; set; }

	        [Description("True if the tile can be searched for in the catalogue.")]
	        [Category("Catalogue")]
	        [DefaultValue(true)]
	        public bool Searchable { get; set; }

	        [Description("Action to trigger on the tile when it is interacted with. Only works if the tile supports it and has a tilestateentity")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string InteractActionTrigger { get; set; }

	        [Description("Verb translation describing what will happen if the tile is interacted with.")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public string InteractVerb { get; set; }

	        /// <summary>
	        /// -1 is also FromBlob's fallback when the key is missing.
	        /// </summary>
	        [Description("Determines the variance used for the placement preview if you don't want them to cycle")]
	        [Category("Engine")]
	        [DefaultValue(-1)]
	        public int PlacementPreviewVariant { get; set; }

	        [Description("Determines the variance used for the tile icon while in use as an item")]
	        [Category("Engine")]
	        [DefaultValue(0)]
	        public int IconVariant { get; set; }

	        /// <summary>
	        /// The empty-string default is not applied by SetDefault because the type is not
	        /// string; FromBlob uses DirectionMask.All when the key is missing.
	        /// </summary>
	        [Description("Directions in which this tile needs another tile to be placed against.")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public DirectionMask PlacementDirections { get; set; }

	        /// <summary>
	        /// When the key is missing, FromBlob copies PlacementDirections into this property.
	        /// </summary>
	        [Description("Directions in which this tile needs another tile to be placed against.")]
	        [Category("Engine")]
	        [DefaultValue("")]
	        public DirectionMask AttachmentDirections { get; set; }

	        /// <summary>
	        /// Written to the blob only when it has a value; FromBlob assigns it only when the key
	        /// exists and otherwise leaves the earlier value unchanged.
	        /// </summary>
	        public Vector3I? FrontSide { get; set; }

	        [Description("If this tile is considered to be a ceiling for a totem.")]
	        [Category("Engine")]
	        [DefaultValue(false)]
	        public bool TotemCeiling { get; set; }

	        [Description("Can be gifted to a villager.")]
	        [Category("Engine")]
	        [DefaultValue(true)]
	        public bool CanBeGifted { get; set; }

	        /// <summary>
	        /// FromBlob assigns this only when the key is present, so a missing key keeps the value
	        /// the object already held, such as true after SetDefault.
	        /// </summary>
	        [Description("If the player can break this tile during a festival.")]
	        [Category("Engine")]
	        [DefaultValue(true)]
	        public bool CanBreakDuringFestival { get; set; }

	        /// <summary>
	        /// These compound members are fields, not properties, so TypeDescriptor does not see
	        /// them and SetDefault has to set them directly.
	        /// </summary>
	        public Vector3I CompoundSize;
	        /// <summary>
	        /// One entry per cell of CompoundSize, at index x + z*X + y*X*Z. FromBlob guarantees
	        /// that the length matches the size and that exactly one entry is Core.
	        /// </summary>
	        public TileConfiguration.CompoundTileSpecification[] CompoundSpecification;
	        public bool CompoundFiller;
	        public Wrapper<string>[] CompoundStandinCodes;

	        public Blob ToBlob() {
	            // Creates a new blob and fills it through the virtual overload, so an override's
	            // extra keys are included.
	            var result = BlobAllocator.Blob(true);
	            ToBlob(result);
	            return result;
	        }

	        /// <summary>
	        /// Writes every key that FromBlob reads, plus compoundFiller and the compound text,
	        /// into the given blob. Being virtual, an override can add keys after calling this one.
	        /// </summary>
	        protected virtual void ToBlob(Blob result)	{
	            result.SetString("code", Code);
	            result.SetLong("priority", Priority);
	            result.SetBool("open", Open);
	            result.SetBool("solid", Solid);
	            result.SetBool("collision", Collision);
	            // The uint widens to long here; FromBlob casts it back.
	            result.SetLong("mapping", Mapping);
	            result.SetDouble("bouncyness", Bouncyness);
	            result.SetBool("unbreakable", Unbreakable);
	            result.SetString("pullSoundGroup", PullSoundGroup);
	            result.SetString("damageSoundGroup", DamageSoundGroup);
	            result.SetString("placeSoundGroup", PlaceSoundGroup);
	            result.SetString("stepSoundGroup", StepSoundGroup);
	            result.SetString("representativeTile", RepresentativeTile);
	            result.SetString("dockDefinition", DockDefinition);
	            // A null AutoTileInfo writes no key at all, and FromBlob then reads it back as
	            // null.
	            if (AutoTileInfo != null)
	                result.FetchList("autoTileInfo").AddRange(AutoTileInfo);

	            result.SetString("interactEffect", InteractEffect);
	            result.SetString("interactActionTrigger", InteractActionTrigger);
	            result.SetString("interactVerb", InteractVerb);
	            result.SetLong("placementPreviewVariant", PlacementPreviewVariant);
	            result.SetLong("iconVariant", IconVariant);

	            result.SetBool("attachToBelow", AttachToBelow);
	            result.SetBool("attachToAbove", AttachToAbove);
	            result.SetBool("attachToSide", AttachToSide);
	            result.SetBool("wallPushOut", WallPushOut);
	            result.SetBool("floats", Floats);
	            result.SetBool("floatingAnchor", FloatingAnchor);
	            result.SetBool("destructionLogicNoSupport", DestructionLogicNoSupport);
	            // Directions are stored as a list of names, which FromBlob turns back into a mask
	            // with DirectionMask.Restore.
	            result.AppendStringList("placementDirections", PlacementDirections.Names());
	            result.AppendStringList("attachmentDirections", AttachmentDirections.Names());
	            result.SetBool("totemCeiling", TotemCeiling);

	            result.SetDouble("light", Light);
	            result.SetString("emissiveColor", EmissiveColor);
	            result.SetString("kind", Kind);
	            result.SetString("palette", Palette);
	            result.SetLong("altsCount", AltsCount);
	            result.SetBool("questTseAppearsOnMap", QuestTSEAppearsOnMap);
	            result.SetBool("orientationVariants", OrientationVariants);
	            result.SetBool("randomizePosition", RandomizePosition);
	            result.SetBool("randomizeVerticalPosition", RandomizeVerticalPosition);

	            if (FrontSide.HasValue)
	                result.FetchBlob("frontSide").SetVector3I(FrontSide.Value);

	            // The list is cleared first, so any list already under this key is replaced rather
	            // than extended.
	            var list = result.FetchList("variantsRandomizeVerticalPosition");
	            list.Clear();
	            foreach(var entry in VariantsRandomizeVerticalPosition) {
	                var listEntry = BlobAllocator.ListEntry();
	                listEntry.SetBool(entry);
	                list.Add(listEntry);
	            }
	            result.SetBool("canGrowFlowers", CanGrowFlowers);
	            result.SetString("tileStateKind", TileStateKind);
	            result.SetString("merchantKind", MerchantKind);
	            result.SetBool("prefetchTileState", PrefetchTileState);
	            result.SetString("customRendererVoxels", CustomRendererVoxels);
	            result.SetBool("useCustomRendering", UseCustomRendering);
	            result.SetString("animation", Animation);
	            result.SetString("spawnAction", SpawnAction);
	            result.SetString("descriptionImage", DescriptionImage);
	            result.SetBool("smoothRecolorationOnPlace", SmoothRecolorationOnPlace);
	            result.SetLong("pathFindingPenalty", PathFindingPenalty);
	            result.SetBool("pathFindingNoCollision", PathFindingNoCollision);
	            result.SetLong("stackSizeLimit", StackSizeLimit);
	            result.SetBool("canBreakDuringFestival", CanBreakDuringFestival);
	            result.SetBool("canBeGifted", CanBeGifted);

	            // Entries are added without clearing, so on the fresh blob from ToBlob() the list
	            // holds exactly the Categories set.
	            var categories = result.FetchList("categories");
	            foreach (var category in Categories) {
	                var entry = BlobAllocator.ListEntry();
	                entry.SetString(category);
	                categories.Add(entry);
	            }
	            result.SetBool("searchable", Searchable);

	            // Compounds
	            result.SetBool("compoundFiller", CompoundFiller);
	            var compound = result.FetchBlob("compound");
	            compound.FetchBlob("size").SetVector3I(CompoundSize);
	            // Builds one character per cell, X for Core, E for Empty and C for Compound, in
	            // rows of X characters. There is a newline after each z row, an extra newline
	            // after each y layer, and newlines at the start and end. For size (2,1,2) holding
	            // Core, Empty, Compound, Compound the text is "\nXE\nCC\n\n\n", and FromBlob
	            // strips the newlines back to "XECC".
	            var sb = new System.Text.StringBuilder();
	            sb.Append("\n");
	            for (var y = 0; y < CompoundSize.Y; ++y) {
	                for (var z = 0; z < CompoundSize.Z; ++z) {
	                    for (var x = 0; x < CompoundSize.X; ++x) {
	                        // Flattens the cell position with x fastest, then z, then y; for size
	                        // (3,2,2) the cell x=1, z=1, y=1 is index 1 + 1*3 + 1*3*2 = 10.
	                        var i = x + z * CompoundSize.X + y * CompoundSize.X * CompoundSize.Z;
	                        switch (CompoundSpecification[i]) {
	                            case TileConfiguration.CompoundTileSpecification.Core:
	                                sb.Append("X");
	                                break;
	                            case TileConfiguration.CompoundTileSpecification.Empty:
	                                sb.Append("E");
	                                break;
	                            case TileConfiguration.CompoundTileSpecification.Compound:
	                                sb.Append("C");
	                                break;
	                            default:
	                                // Any value other than the three named members cannot be
	                                // written as text, so serialisation stops with an exception.
	                                throw new ArgumentOutOfRangeException();
	                        }
	                    }
	                    sb.Append("\n");
	                }
	                sb.Append("\n");
	            }
	            sb.Append("\n");
	            compound.SetString("specification", sb.ToString());

	            sb = new System.Text.StringBuilder();
	            sb.Append("\n");
	            for (var y = 0; y < CompoundSize.Y; ++y) {
	                for (var z = 0; z < CompoundSize.Z; ++z) {
	                    for (var x = 0; x < CompoundSize.X; ++x) {
	                        var i = x + z * CompoundSize.X + y * CompoundSize.X * CompoundSize.Z;
	                        var code = CompoundStandinCodes[i].Value;
	                        // An empty code is written as a pair of quote characters, so its line
	                        // is not empty and is not dropped when FromBlob splits with
	                        // RemoveEmptyEntries, which keeps the line count equal to the cell
	                        // count.
	                        if (code.IsNullOrEmpty()) code = "\"\"";
	                        sb.Append(code);
	                        sb.Append("\n");
	                    }
	                    sb.Append("\n");
	                }
	                sb.Append("\n");
	            }
	            sb.Append("\n");
	            compound.SetString("standins", sb.ToString());
	        }

	        /// <summary>
	        /// Overwrites almost every property from the blob, using a fallback for most missing
	        /// keys. It derives Floats, AttachmentDirections and PathFindingPenalty from other
	        /// values, and it throws on a floating anchor with floats=false, a penalty below 1, or
	        /// a malformed compound. FrontSide, and CanBreakDuringFestival when its key is missing,
	        /// keep their previous values.
	        /// </summary>
	        public virtual void FromBlob(Blob config) {
	            Code = config.GetString("code");
	            Priority = config.GetLong("priority");
	            Open = config.GetBool("open");
	            Solid = config.GetBool("solid");
	            Collision = config.GetBool("collision");
	            // mapping is stored as a long, so it is narrowed back to uint here.
	            Mapping = (uint)config.GetLong("mapping", 0);
	            Bouncyness = (float)config.GetDouble("bouncyness");
	            Unbreakable = config.GetBool("unbreakable");
	            PullSoundGroup = config.GetString("pullSoundGroup", "");
	            DamageSoundGroup = config.GetString("damageSoundGroup", "");
	            PlaceSoundGroup = config.GetString("placeSoundGroup", "");
	            StepSoundGroup = config.GetString("stepSoundGroup", "");
	            RepresentativeTile = config.GetString("representativeTile", "");

	            InteractEffect = config.GetString("interactEffect", "");

	            InteractActionTrigger = config.GetString("interactActionTrigger", "");
	            // When the key is missing, the fallback is the Constants.ControlHintVerbInteract
	            // value rather than an empty string.
	            InteractVerb = config.GetString("interactVerb", Constants.ControlHintVerbInteract);
	            PlacementPreviewVariant = (int)config.GetLong("placementPreviewVariant", -1);
	            IconVariant = (int)config.GetLong("iconVariant", 0);

	            DockDefinition = config.GetString("dockDefinition", "");

	            // A missing key gives null rather than an empty list, and ToBlob then writes no
	            // key for it.
	            if (config.Contains("autoTileInfo"))
	                AutoTileInfo = config.GetList("autoTileInfo");
	            else
	                AutoTileInfo = null;

	            TotemCeiling = config.GetBool("totemCeiling", false);

	            AttachToBelow = config.GetBool("attachToBelow", true);
	            AttachToAbove = config.GetBool("attachToAbove", false);
	            AttachToSide = config.GetBool("attachToSide", false);
	            WallPushOut = config.GetBool("wallPushOut", false);
	            FloatingAnchor = config.GetBool("floatingAnchor", false);
	            // Floats falls back to FloatingAnchor: with floatingAnchor=true and no floats key,
	            // Floats is true, but an explicit floats=false with an anchor throws below.
	            Floats = config.GetBool("floats", FloatingAnchor);
	            if(FloatingAnchor && !Floats)
	                throw new Exception("A floatingAnchor must not be floats=false");
	            DestructionLogicNoSupport = config.GetBool("destructionLogicNoSupport", false);
	            if(config.Contains("placementDirections"))
	                PlacementDirections = DirectionMask.Restore(config.GetList("placementDirections"));
	            else
	                PlacementDirections = DirectionMask.All;
	            // AttachmentDirections falls back to the placement mask after that mask has been
	            // resolved, so a tile with neither key gets All for both.
	            if(config.Contains("attachmentDirections"))
	                AttachmentDirections = DirectionMask.Restore(config.GetList("attachmentDirections"));
	            else
	                AttachmentDirections = PlacementDirections;

				 Kind = config.GetString("kind");
	            Light = (float)config.GetDouble("light", 0);
	            EmissiveColor = config.GetString("emissiveColor", "ffffffff");
	            Palette = config.GetString("palette", "");
	            AltsCount = (int)config.GetLong("altsCount", 1);
	            QuestTSEAppearsOnMap = config.GetBool("questTseAppearsOnMap", false);
	            OrientationVariants = config.GetBool("orientationVariants", false);
	            RandomizePosition = config.GetBool("randomizePosition", false);
	            RandomizeVerticalPosition = config.GetBool("randomizeVerticalPosition", false);
	            // The array is sized from the list count and filled in order, so the index of each
	            // flag matches its list position.
	            if (config.Contains("variantsRandomizeVerticalPosition")) {
	                var variantsRandomizeVerticalPosition = config.GetList("variantsRandomizeVerticalPosition");
	                VariantsRandomizeVerticalPosition = new bool[variantsRandomizeVerticalPosition.Count];
	                var idx = 0;
	                foreach(var entry in variantsRandomizeVerticalPosition)
	                    VariantsRandomizeVerticalPosition[idx++] = entry.GetBool();
	            } else {
	                VariantsRandomizeVerticalPosition = new bool[0];
	            }
	            CanGrowFlowers = config.GetBool("canGrowFlowers", false);
	            CanBeGifted = config.GetBool("canBeGifted", true);
	            TileStateKind = config.GetString("tileStateKind", "");
	            MerchantKind = config.GetString("merchantKind", "");
	            PrefetchTileState = config.GetBool("prefetchTileState", false);
	            CustomRendererVoxels = config.GetString("customRendererVoxels", "");
	            UseCustomRendering = config.GetBool("useCustomRendering", false);
	            Animation = config.GetString("animation", "");
	            SpawnAction = config.GetString("spawnAction", "");
	            SmoothRecolorationOnPlace = config.GetBool("smoothRecolorationOnPlace", false);
	            PathFindingPenalty = (int)config.GetLong("pathFindingPenalty", -1);
	            PathFindingNoCollision = config.GetBool("pathFindingNoCollision", false);
	            // Derivation of the penalty when it was missing or given as -1. Kind "compound"
	            // gives 100. Kind "object" gives 100 when it has effective collision and 15
	            // otherwise. Kind "nothing" gives 1. Any other kind gives 10 with effective
	            // collision and 3 without. For example, Kind "object" with Collision true and
	            // PathFindingNoCollision false gives 100.
	            if(PathFindingPenalty == -1) {
		            // PathFindingNoCollision cancels Collision for this choice only; the Collision
		            // property itself is not changed.
		            var actualCollision = Collision && !PathFindingNoCollision ;
		            if (Kind == "compound") {
		                PathFindingPenalty = 100;
		            } else if (Kind == "object") {
		               	if (actualCollision)
		                    PathFindingPenalty = 100;
		                else
		                    PathFindingPenalty = 15;
		            } else if (Kind == "nothing") {
		               	PathFindingPenalty = 1;
		            } else {
		          		  if(actualCollision)
		               		PathFindingPenalty = 10;
		                else
		                    PathFindingPenalty = 3;
		            }
	            }
	            // Catches explicit values such as 0 or -5; an explicit -1 never reaches here,
	            // because it was replaced by the derived value above.
	            if(PathFindingPenalty < 1)
	                throw new Exception("PathFindingPenalty must be 1 or greater.");

	            StackSizeLimit = (int)config.GetLong("stackSizeLimit", 999);
	            DescriptionImage = config.GetString("descriptionImage", "");

                if (config.Contains("canBreakDuringFestival")) {
                    CanBreakDuringFestival = config.GetBool("canBreakDuringFestival");
                }

                // A new set on each call, so categories from an earlier load are not carried over.
                Categories = new HashSet<string>();
	            if (config.Contains("categories"))
	                foreach (var category in config.GetList("categories"))
	                    Categories.Add(category.GetString());
	            Searchable = config.GetBool("searchable", true);

	            if (config.Contains("frontSide")) {
	                FrontSide = config.GetBlob("frontSide").GetVector3I();
	            }

	            CompoundFiller = config.GetBool("compoundFiller", false);
	            if (config.Contains("compound")) {
	                var compound = config.FetchBlob("compound");
	                CompoundSize = compound.FetchBlob("size").GetVector3I();
	                // Checked before any multiplication of the dimensions, so the cell count below
	                // is never zero or negative.
	                if (CompoundSize.X <= 0 || CompoundSize.Y <= 0 || CompoundSize.Z <= 0) {
	                    throw new Exception("CompoundSize was incorrect, zero or negative values not allowed.");
	                }

	                if (compound.Contains("specification")) {
	                    // Removes spaces, tabs and line breaks, then maps each remaining character
	                    // X, E or C to Core, Empty or Compound and throws on any other character.
	                    // The layout is therefore free, and only the order of the characters
	                    // matters.
	                    CompoundSpecification = (from x in compound.GetString("specification").Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace("\t", "").ToCharArray()
	                        select(x == 'X' ?
	                            TileConfiguration.CompoundTileSpecification.Core : (x == 'E' ?
	                                TileConfiguration.CompoundTileSpecification.Empty : (x == 'C' ?
	                                    TileConfiguration.CompoundTileSpecification.Compound : throw new Exception("Invalid specification value '" + x.ToString(CultureInfo.InvariantCulture) + "' valid values are \"X,E,C\""))))).ToArray();
	                } else {
	                    // Without a specification, every cell is Compound except one Core in the
	                    // top layer (y = Y-1) at the middle of x and z. For size (3,2,2) that is
	                    // x=1, z=1, y=1, which is index 10.
	                    CompoundSpecification = new TileConfiguration.CompoundTileSpecification[CompoundSize.X * CompoundSize.Y * CompoundSize.Z];
	                    for (var i = 0; i < CompoundSpecification.Length; ++i)
	                        CompoundSpecification[i] = TileConfiguration.CompoundTileSpecification.Compound;
	                    var y = CompoundSize.Y - 1;
	                    var z = CompoundSize.Z / 2;
	                    var x = CompoundSize.X / 2;
	                    CompoundSpecification[y * CompoundSize.Z * CompoundSize.X + z * CompoundSize.X + x] = TileConfiguration.CompoundTileSpecification.Core;
	                }
	                // Only a parsed specification can fail this check; for example, five letters
	                // for a 2x1x2 compound throw here.
	                if (CompoundSpecification.Length != CompoundSize.X * CompoundSize.Y * CompoundSize.Z) {
	                    throw new Exception("CompoundSpecification dimensions doesn't match CompoundSize");
	                }
	                // Exactly one Core is required: more than one or none throws.
	                if (CompoundSpecification.Count(x => x == TileConfiguration.CompoundTileSpecification.Core) > 1) {
	                    throw new Exception("CompoundSpecification has more than one core configured, should be one.");
	                }
	                if (CompoundSpecification.Count(x => x == TileConfiguration.CompoundTileSpecification.Core) < 1) {
	                    throw new Exception("CompoundSpecification no core configured, should be one.");
	                }

	                CompoundStandinCodes = new Wrapper<string>[CompoundSpecification.Length];
	                if (compound.Contains("standins")) {
	                    // Line breaks split the codes, and empty lines are discarded, so the
	                    // remaining line count must equal the cell count.
	                    var codes = compound.GetString("standins").Replace("\r", "").Split(new[] {"\n"}, StringSplitOptions.RemoveEmptyEntries);
	                    if (codes.Length != CompoundStandinCodes.Length) {
	                        throw new Exception("Compound tile standin specification is of incorrect size");
	                    }
	                    for (var i = 0; i < codes.Length; ++i) {
	                        var code = codes[i].Trim();
	                        // The pair of quote characters written by ToBlob for an empty code is
	                        // turned back into an empty string.
	                        if (code == "\"\"")
	                            code = "";
	                        CompoundStandinCodes[i] = new Wrapper<string>(code);
	                    }

	                } else {
	                    for (var i = 0; i < CompoundStandinCodes.Length; ++i)
	                        CompoundStandinCodes[i] = new Wrapper<string>("");
	                }
	            } else {
	                CompoundSize = Vector3I.One;
	                CompoundSpecification = new TileConfiguration.CompoundTileSpecification[1];
	                CompoundStandinCodes = new[] {
	                    new Wrapper<string>("")
	                };
	            }
	        }

		        /// <summary>
		        /// Sets the compound to a single cell and creates an empty category set, then
		        /// copies each property's DefaultValue through Convert.ChangeType, skipping empty
		        /// defaults on non-string properties. A string default
		        /// such as "1" is converted to the property's type that way.
		        /// </summary>
		        public void SetDefault()
		        {
		            CompoundSize = Vector3I.One;
		            CompoundSpecification = new TileConfiguration.CompoundTileSpecification[1];
		            CompoundStandinCodes = new[] {
		                new Wrapper<string>("")
		            };
		            // This property has no DefaultValue attribute, so it is set here. ToBlob
		            // iterates over it, so it needs an array, even an empty one.
		            VariantsRandomizeVerticalPosition = new bool[0];
		            Categories = new HashSet<string>();
		            // Only properties are visited, not the public compound fields. A property with
		            // several DefaultValue attributes would be assigned once for each, but each
		            // property here has at most one.
		            foreach(var property in TypeDescriptor.GetProperties(this).Cast<PropertyDescriptor>()) {
		                foreach(var attrib in property.Attributes.Cast<Attribute>().Where(x=>x is DefaultValueAttribute).Cast<DefaultValueAttribute>())
		                {
		                    // This skips AutoTileInfo, PlacementDirections, AttachmentDirections,
		                    // UseCustomRendering and Categories, so Categories keeps the empty set
		                    // created above.
		                    if ("".Equals(attrib.Value) && property.PropertyType != typeof(string))
		                        continue;
		                    // For example, Mapping's int 0 becomes uint 0, Priority's int 1000
		                    // becomes long 1000, and QuestTSEAppearsOnMap's string "false" becomes
		                    // false.
		                    property.SetValue(this, Convert.ChangeType(attrib.Value, property.PropertyType));
		                }
		            }
		        }

	}
}
