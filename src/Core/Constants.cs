/*
 * Holds the game's tuning values as public static fields of one sealed class, plus compile-time
 * constants for the chunk and tile bit layout. The static constructor runs once and works in a
 * fixed order: assign the defaults, derive thread counts from the processor count, feed
 * core.config (if it exists) to Json.NET as a Constants object, swap the shader extension under
 * MonoGame, then apply the offline-mode and attached-debugger overrides. Fields derived from other
 * fields are computed inside the defaults block, so a config value for a source field does not
 * reach the fields already derived from it. Other code reads the fields directly, and fields not
 * marked readonly can also be reassigned at runtime.
 */
#region

using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Plukit.Base;
using Microsoft.Xna.Framework;
using Plukit.Base.NetSpeak;

#endregion

namespace Dornenor.Core {
    /// <summary>
    /// Has no instance members; the only instance ever created is the throwaway object produced by
    /// the JSON step in the static constructor.
    /// </summary>
    public sealed class Constants {

        public const string ShowConsoleFlagSearchKey = "showconsole*";

        // Don't touch these

        public const int ChunkShift = 3;
        /// <summary>
        /// 21 bits of chunk coordinate. The tile limit is 24 = 21 + ChunkShift because each chunk
        /// spans 2^3 tiles per axis. As const values they are compiled into every caller, so a
        /// change needs those callers rebuilt.
        /// </summary>
        public const int ChunkDimensionShiftLimit = 21;
        public const int ChunkDimensionTileShiftLimit = 24;
        /// <summary>
        /// 1 &lt;&lt; 23 = 8388608 is half of the 2^24 tile range and equals ChunkZeroOffset (2^20)
        /// times ChunkSideLength (8), so the tile offset and the chunk offset line up. Adding it to
        /// a signed tile coordinate makes the coordinate non-negative.
        /// </summary>
        public const int ChunkTileZeroOffset = 1 << 23;
        /// <summary>Half a turn (180 degrees) in radians.</summary>
        public const float Radiant180 = (float)Math.PI;
        /// <summary>
        /// (1 &lt;&lt; 21) - 1 = 2097151, the low 21 bits set, which keeps a chunk coordinate
        /// inside the range ChunkDimensionShiftLimit allows.
        /// </summary>
        public const int ChunkDimensionMask = (1 << ChunkDimensionShiftLimit) - 1;
        /// <summary>
        /// 1 &lt;&lt; 3 = 8 tiles along each side of a chunk.
        /// </summary>
        public const int ChunkSideLength = 1 << ChunkShift;
        /// <summary>
        /// The space diagonal of an 8 × 8 × 8 chunk: 8 × √3 ≈ 13.8564.
        /// </summary>
        public const double ChunkDiagonalLength = 13.856406460551018;
        /// <summary>
        /// ChunkDiagonalLength rounded up to 13.86 as a float, so a sphere of this radius centred
        /// anywhere inside a chunk reaches every point of that chunk.
        /// </summary>
        public const float ChunkSafeRadius = 13.86f;
        /// <summary>
        /// 1 &lt;&lt; 20 = 1048576, half of the 2^21 chunk coordinate range. Adding it moves a
        /// signed chunk coordinate into the non-negative range that ChunkDimensionMask keeps; for
        /// example, chunk -1 becomes 1048575.
        /// </summary>
        public const int ChunkZeroOffset = 1 << 20;
        /// <summary>
        /// 8 - 1 = 7. x &amp; 7 gives a tile's position inside its chunk, and in two's complement
        /// this still yields 0 to 7 for negative x: -1 &amp; 7 = 7.
        /// </summary>
        public const int ChunkSideLengthMask = ChunkSideLength - 1;
        /// <summary>
        /// 8 &gt;&gt; 1 = 4, the middle of a chunk side.
        /// </summary>
        public const int ChunkSideLengthHalf = ChunkSideLength >> 1;
        /// <summary>
        /// 8 × 8 × 8 = 512, written as a literal and not derived from ChunkShift, so the two must
        /// be changed together by hand.
        /// </summary>
        public const int ChunkTileCount = 512;
        /// <summary>
        /// The Z and Y shifts, 3 and 6, equal ChunkShift and 2 × ChunkShift. Three 3-bit fields at
        /// bits 0, 3 and 6 span 9 bits, 0 to 511, the same count as ChunkTileCount.
        /// </summary>
        public const int ChunkZShift = 3;
        public const int ChunkYShift = 6;
        /// <summary>
        /// Four fractional bits: the scale is 16 and the factor 1/16 = 0.0625. Multiplying by one
        /// and then by the other round-trips positions on a 1/16 grid: 1.5 × 16 = 24 and 24 ×
        /// 0.0625 = 1.5.
        /// </summary>
        public const int VertexPositionShift = 4;
        public const int VertexPositionScale = 1 << VertexPositionShift;
        public const float VertexPositionScaleFactor = 1f / VertexPositionScale;
        /// <summary>
        /// (1 &lt;&lt; 16) - 1 = 65535 keeps the low 16 bits. TileIdRange, 65536, is the number of
        /// values that mask can produce.
        /// </summary>
        public const uint TileIdMask = (1 << 16) - 1;
        public const uint TileIdRange = 1 << 16;
        /// <summary>
        /// Name of the JSON file the static constructor reads to override defaults. It is private,
        /// so no other class refers to this name.
        /// </summary>
        private const string CoreConstantsFile = "core.config";

        /// <summary>
        /// The static constructor runs before the first access to a static field of the class;
        /// const members are inlined by the compiler and do not trigger it. If it throws, the type
        /// becomes unusable and later accesses raise TypeInitializationException, which is why the
        /// config read below is wrapped in a catch.
        /// </summary>
        static Constants() {
            #region Default Options

            // Overwritten near the end of this block by a value computed from
            // Environment.ProcessorCount, so -1 only survives construction if core.config supplies
            // it.
            SaveWorkerThreadsMax = -1;

            ConsoleCommandToken = "/";

            // The up and down look limits are symmetric at ±0.5, with a tighter 0.15 limit during
            // conversations.
            MouseVelocity = 0.001f;
            LookDownLimit = -0.5f;
            LookUpLimit = 0.5f;
            ConversationLookLimit = 0.15f;
            ControllerAbsoluteLookYMode = false;

            FullGeneratedChunkLevel = 999;
            ServerWorldManagerPendingChunksLimit = 1250;
            // Replaced together with SaveWorkerThreadsMax at the end of the defaults, so this -1
            // is never the value seen after the constructor unless the config file restores it.
            WorkerThreads = -1;
            TextureExtension = ".png";
            MinifierSearchHorizon = 64;

            DummyEyeRayLimit = 10.0f;
            RayPathStepFactor = 0.1f;

            // Audio is 44100 samples per second in 2 channels. Music and sound effects are looked
            // up with different file extensions.
            AudioSampleRate = 44100;
            AudioChannels = 2;
            MusicExtension = ".ogg";
            SoundExtension = ".wav";

            PlayerStandingResistance = 2.0f;
            PlayerAirResistance = 0.16f;
            PlayerSwimResistance = 0.4f;

            // 1 × 100000. Read against TimestepsPerSecond (1,000,000), this is a tenth of a
            // second.
            PlayerJumpGracePeriod = 1 * 100000L;

            SimulationFramesPerSecond = 100L;
            // 64 - 1 = 63 masks a coordinate to 0 to 63, the same 64-wide span that
            // ClientLocalChunksDimensionShift 6 gives. The two are assigned separately, so a
            // change to one must be matched in the other.
            ClientLocalChunksDimensionMask = 64 - 1;

            // Windowed mode defaults to 1440 × 810, a 16:9 size. The fullscreen width and height
            // start at 0.
            WindowMode = WindowMode.Fullscreen;
            FullScreenWidth = 0;
            FullScreenHeight = 0;
            WindowWidth = 1440;
            WindowHeight = 810;
            // The quality distances rise from 24 at B to 256 at F. B and C are squared further
            // down for the docked-item, frame-animated sound and particle cull distances, using
            // these defaults and not any config value.
            RenderQualityDistanceB = 24;
            RenderQualityDistanceC = 40;
            RenderQualityDistanceD = 60;
            RenderQualityDistanceE = 80;
            RenderQualityDistanceF = 256;

            PetForceFeedSuppressionRange = 40;

            // A shift of 0 with a size of 16 places the tile id in the low 16 bits, which agrees
            // with the TileIdMask constant.
            TileIdMaskShift = 0;

            // TrivialLengthSquared is derived here, so comparing a squared length against it
            // avoids a square root. The float literal 0.0001f widens to about 9.99999975e-5 in the
            // double field, and the square is about 1e-8. Neither is recomputed if core.config
            // changes TrivialLength.
            TrivialLength = 0.0001f;
            TrivialLengthSquared = TrivialLength * TrivialLength;

            TileIdMaskSize = 16;

            // Mask 0xF with shift 12 selects bits 12 to 15: (value >> 12) & 0xF yields 0 to 15.
            TileAltMask = 0x0000000F;
            TileAltMaskShift = 12;

            // The base shader name. The MonoGame check after the config step rewrites .fx to .mgfx
            // in whatever value this holds by then.
            ShaderFile = "textured.fx";

            Bloom = true;
            ShadowMapping = true;
            WeatherParticles = true;
            SkipShadowOnParticleMaskTick = true;

            HalfResolution = false;
            MultiSampling = true;
            ForceDisableMultiSampling = false;
            ReducedViewRange = false;
            // The two ratios are reciprocals: 1.5 for reduced view range and 1 / 1.5 ≈ 0.667 for
            // increased view range, so scaling by one undoes the other.
            DecreasedViewRangeRatio = 1.5f;
            IncreasedViewRange = false;
            IncreasedViewRangeRatio = 1f / 1.5f;
            LodEnabled = true;

            // Of the stick axes, only the right stick's Y axis starts inverted. Mouse axes and the
            // wheel start un-flipped.
            CameraMode = false;
            FlipControllerLeftY = false;
            FlipControllerRightY = true;
            FlipControllerLeftX = false;
            FlipControllerRightX = false;
            EnableController = true;
            FlipMouseY = false;
            FlipMouseX = false;
            FlipMouseWheel = false;
            MouseVelocityScale = 0.5f;
            MouseMinVelocityScale = 0.1f;
            ViewPortScaleThreshold = new Vector2F(400.0f, 300.0f);

            TileCollisionRadius = 0.5f;
            TileCollisionRadiusMax = 1.0f;

            OverlayVertexCacheTimeOut = 5;
            OverlayVertexCacheLimit = 40;
            OverlayRenderOverrideCacheLimit = 5;

            // Each cursor colour starts as a named XNA colour, is converted from sRGB to a linear
            // four-component vector, and is then narrowed to a Vector3F. The stored value is
            // therefore linear RGB with no alpha, so replacement values given in core.config have
            // to be linear too.
            InteractCursorColour = Microsoft.Xna.Framework.Color.LimeGreen.FromSrgbColorToLinearVec4().ToVector3F();
            CursorColor = Microsoft.Xna.Framework.Color.LightCyan.FromSrgbColorToLinearVec4().ToVector3F();
            ErrorCursorColor = Microsoft.Xna.Framework.Color.OrangeRed.FromSrgbColorToLinearVec4().ToVector3F();
            DockCursorColor = Microsoft.Xna.Framework.Color.GreenYellow.FromSrgbColorToLinearVec4().ToVector3F();
            UnDockCursorColor = Microsoft.Xna.Framework.Color.Yellow.FromSrgbColorToLinearVec4().ToVector3F();

            DistanceToSwitchToFpsThreshold = 2.5f;
            DistanceToSwitchToSelfieFpsThreshold = 1.5f;
            SleepingCameraOffset = new Vector3F(0.0f, 1.0f, 0.0f);
            MinThirdPersonShoulderFactor = 0.5f;
            TransparentThirdPerson = false;

            // ControlScheme starts as the custom scheme's code, not the default scheme's.
            ControlSchemeDescription = ".description";
            ControlSchemeCustom = "dornenor.controlScheme.custom";
            ControlSchemeDefault = "dornenor.controlScheme.default";
            ControlScheme = ControlSchemeCustom;

            Language = "en-GB";

            SkyCode = "dornenor.tile.Sky";
            DirtCode = "dornenor.tile.dirt.Dirt";
            CompoundCode = "dornenor.core.Compound";
            CompoundCollisionCode = "dornenor.core.compound.Collision";

            // Both are 100000. Read against TimestepsPerSecond, that is a tenth of a second per
            // tick and at most a tenth of a second of lag adjustment.
            ClockTickInterval = 1L * 100000;
            MaximumClockTickLagAdjustment = 1L * 100000;

            LowQualityMode = false;
            LowQualityScaleOffset = 4;

            PlayerJumpForce = 1800f;

            // Cleanup triggers at 20,000,000 active vertices. Of the three cleanup intervals
            // (5000, 10000 and 3000), the critical-memory one is the shortest.
            GpuResourcesActiveVerticesCleanupThreshold = 20000000;

            GpuResourcesCleanupInterval = 5000;
            HighMemoryCleanupInterval = 10000;
            CriticalMemoryCleanupInterval = 3000;
            WorkingSetRefreshInterval = 1000;

            ListingServerHostname = "listing.gameservers.example";
            // DefaultPortNumber and PortNumber start equal at 38465, and the listing server port
            // is one below at 38464. Offline mode later moves PortNumber to 30000 but leaves
            // DefaultPortNumber unchanged.
            DefaultPortNumber = 38465;
            PortNumber = 38465;
            IpInterface = "";
            ListingServerPortNumber = 38464;
            ListingServerTimeout = 5000;

            // 120 per notch is the delta that Windows reports for one mouse-wheel detent.
            ScrollWheelNotchValue = 120;

            // Starts false. Offline mode sets it to true after the config step, whatever the file
            // said.
            IgnoreBundleOverrides = false;

            // The farming and gathering loops each get 100 ms normally and 1000 ms during the
            // night transition.
            FarmingLoopLimiterMs = 100;
            FarmingLoopNightTransitionLimiterMs = 1000;
            GatheringLoopLimiterMs = 100;
            GatheringLoopNightTransitionLimiterMs = 1000;

            GatherableLiveDays = 1;
            GatherableLiveDaysSpread = 2;

            // Walking tops out at speed 4.0 and running starts at 9.0. The PlayerVelocity derived
            // below, 7, lies between the two.
            PlayerAnimationWalkingStrideCycleLength = 1.75f;
            PlayerAnimationSwimmingStrideCycleLength = 2.66f;
            PlayerAnimationMaxWalkingSpeed = 4.0f;
            PlayerAnimationRunningStrideCycleLength = 4.5f;
            PlayerAnimationMinRunningSpeed = 9.0f;
            PlayerAnimationWalkDistancePerRadian = 60;

            BodyHeadingVelocitySmoothingFactor = 0.03;
            BodyHeadingLookSmoothingFactor = 0.05;
            PlayerAnimationLeanScalar = 2d;
            // π / 8 radians, which is 22.5 degrees.
            PlayerAnimationMaxLeanAngle = Math.PI / 8;
            PlayerAnimationLeanSmoothing = 0.3f;

            PlayerAnimationMinWalkingSpeed = 0.2f;
            PlayerAnimationMinTurnSpeed = 0.4f;
            PlayerAnimationIdleDecay = 0.1f;

            PlayerAnimationLookDeltaSmoothing = 0.1f;
            // Each range is a two-element array: minimum, then maximum. Vertical look travel (-0.5
            // to 0.7) reaches further up than down. Arrays are shared by reference, so writing an
            // element changes it for every reader.
            PlayerAnimationLookDeltaYRange = new[] {-0.5f, 0.7f};
            PlayerAnimationLookDeltaXRange = new[] {-0.5f, 0.5f};
            PlayerAnimationLookXFactor = 1.0f;
            PlayerAnimationLookYFactor = 0.7f;
            PlayerAnimationLookYBias = -0.1f;
            PlayerAnimationLookDeltaTorsoRotationXFactor = 0.3f;
            PlayerAnimationLookDeltaTorsoRotationYFactor = 0.1f;

            // The chunk expiration duration of 5,000,000 is five seconds against
            // TimestepsPerSecond. The database intervals, 30000 and 3000, are named in
            // milliseconds: 30 s between flushes and 3 s between cleans.
            ServerWorldWorkerChunkExpirationThreshold = 10000;
            ServerWorldChunkExpirationThresholdFactor = 0.1f;
            ServerWorldChunkExpirationThreshold = 10000;
            DatabaseFlushIntervalMillis = 30000;
            DatabaseCleanIntervalMillis = 3000;
            ServerWorldChunkExpirationDuration = 5 * 1000000L;

            // 10 × 60 × 1,000,000 = 600,000,000 timesteps, ten minutes. The warning begins at 9 ×
            // 60 × 1,000,000 + 30 × 1,000,000 = 570,000,000, thirty seconds before despawn, and
            // the blink interval is one second.
            ItemDespawnDelay = 10 * 60 * 1000000L;
            ItemDespawnWarnDelay = 9 * 60 * 1000000L + 30 * 1000000L;
            ItemDespawnBlinkInterval = 1 * 1000000L;
            ItemDespawnBlinkFraction = 0.8f;
            SpawnItemVelocity = 5.0f;
            SpawnItemVelocitySpread = 0.1f;
            SpawnItemHeadingSpread = 0.2f;
            // The petal chance is a fraction (0.4), while the lucky/unlucky chance is a
            // whole-number percent (10). Keep each in its own scale when editing.
            ColoredPetalDropChance = 0.4f;
            LuckyUnluckyDropChancePercent = 10;

            MaxEntityVelocity = 120;
            // Starts false but is tested only after the config step, so setting it in core.config
            // triggers the offline hardcodes at the end of the constructor.
            OfflineMode = false;

            // The bob magnitude is 0.25 / 2 = 0.125, around an offset of -0.45.
            ItemDropBobSpeed = 0.1;
            ItemDropBobOffset = -0.45f;
            ItemDropBobMagnitude = 0.25f / 2.0f;
            ItemDropRotationSpeed = 0.1;

            DroppedItemPickupRadius = 3.0f;

            // 2 / 7 ≈ 0.2857.
            CompactDrawableScalingFactor = 2.0f / 7.0f;
            DockedSphereCrudeCollisionMinimumSize = 0.4f;
            DockedBoxCrudeCollisionMinimumSize = 0.3f;
            SiteCollisionDefaultSize = new Vector3D(0.5, 0.25, 0.5);
            // π / 2 about the first axis, a quarter turn.
            SiteRotationOffset = new Vector3F((float)Math.PI / 2.0f, 0f, 0f);

            GiveAllRecipes = false;

            // Read as timesteps, the throw delay of 500,000 is half a second and the hoe delay of
            // 10,000 is 10 ms. TileStateCleanupLinger is the int product 2 × 1,000,000 stored in a
            // long.
            ItemThrowDelay = 500000L;
            TileHoeDelayDuration = 10000L;
            TileStateCleanupLinger = 2 * 1000000;
            InteractionParticleSpawnDuration = 50000L;
            EmoteSustainDuration = 50000L;
            // 1,000,000, 400,000 and 2,000,000 timesteps: 1 s of position history, and 0.4 s and 2
            // s for the pickup duration and linger.
            PlayerPositionHistoryDepthLimit = 1000000L;
            ItemPostPickupDelay = 1000000L;
            ItemPostPickupDuration = 400000L;
            ItemPostPickupLinger = 2000000L;

            // 1320 seconds, so an in-game day lasts 22 minutes.
            SecondsPerIngameDay = 1320;

            FieldOfView = 75f;
            ShoulderFactor = 0f;
            ShoulderHeight = 0.0f;
            ShoulderOffset = 0.0f;

            // The map view sits 100 above, with a vertical heading of 1.57 ≈ π / 2.
            MapViewOffset = new Vector3F(0.0f, 100.0f, 0.0f);
            MapViewHeadingVertical = 1.57f;

            MapHeadRenderScale = 10.0f;
            MapTotemRenderScale = 12.0f;
            MapQuestTileRenderScale = 7.0f;

            ViewLerpSpeed = 0.000006f;
            ViewTurnSpeed = 0.000001f;
            ChargeableToolPerStageVelocityReductionFactor = 0.2f;
            WateringCanSpeed = 0.75f;
            DefaultToolVerbTranslationCode = "dornenor.notifications.WrongTool.Verb.Break";
            DefaultToolStrengthNotifCode = "dornenor.notifications.WrongToolStrength";

            // A TimeSpan of 0 hours, 0 minutes and 30 seconds.
            SoundTimeOut = new TimeSpan(0, 0, 30);

            // A fixed count of four renderer threads, not derived from the processor count like
            // WorkerThreads.
            ChunkRendererThreads = 4;
            ChunkRendererBuildLimit = 75;
            // 6 × 1,000,000 timesteps, six seconds.
            ChatTextHideInterval = 6 * 1000000L;

            ShowNameTags = true;

            RightThumbVelocityScale = 0.05f;
            RightThumbVelocity = 0.25f;
            LeftThumbDeadzone = 0.13f;
            RightThumbDeadzone = 0.13f;
            LeftThumbCurve = 2.2f;
            RightThumbCurve = 2.2f;

            // 2 × 1,000,000 timesteps, two seconds.
            LodRebuildInterval = 2 * 1000000L;

            // The give-wood and give-stone chances are whole numbers (6 and 3), not fractions. The
            // flood fill is capped at 7000 tiles.
            WoodChopFloodFillCheckDistanceSquared = 1;
            WoodChopGiveWoodChance = 6;
            PickaxeGiveStoneChance = 3;
            WoodChopFloodFillMaxTileCount = 7000;

            // The axe, hammer, shovel and pickaxe share 15,000, and the scythe takes 30,000, twice
            // as long.
            AxeDelayDuration = 15000L;
            ScytheDelayDuration = 30000L;
            HammerDelayDuration = 15000L;
            ShovelDelayDuration = 15000L;
            PickaxeDelayDuration = 15000L;
            // DestructionBulkModeThreshold is declared decimal. C# has no implicit conversion
            // between decimal and double, so mixing it with floating arithmetic needs an explicit
            // cast.
            DestructionLimiter = 10;
            DestructionBulkModeThreshold = 100;

            // 1,000,000 timesteps per second makes one timestep a microsecond, so
            // SecondsPerTimestep is 1e-6 and TimestepsPerMilliSecond is 1000. Each of the three is
            // assigned separately, so a config change to one leaves the others as set here.
            TimestepsPerSecond = 1 * 1000000;
            SecondsPerTimestep = 1d / TimestepsPerSecond;
            TimestepsPerMilliSecond = 1000L;

            FarmAnimalDoorPushbackStrengthMultiplier = 3f;
            FarmAnimalForceFeedTimer = 1.5f;
            FarmAnimalStuckDelta = 0.1f;
            FeederSearchDistance = 15f;

            FarmAnimalSoundChance = 10;
            // 5 × TimestepsPerSecond = 5,000,000, using the value the field holds at this point,
            // before core.config is read.
            FoodBroadcastFrequency = 5 * TimestepsPerSecond;

            ThrowSearchDistance = 10f;
            DiskSpaceLowThresholdGB = 3;
            LookGraceSeconds = 60;

            CharacterCreatorMouseDragRotationSensitivityDivisor = 60.0;

            // The maximum is set from VertexPositionScale, so it equals 16 and changes with
            // VertexPositionShift.
            ServerNameMinimumNameLength = 3;
            ServerNameMaximumNameLength = VertexPositionScale;

            // 1024 × 4 = 4096.
            ListingServerBufferSize = 1024 * 4;
            QueryServerListCode = 2975;

            // The sale percentages are stored as fractions: 0.90 and 0.65.
            BaseItemPrice = 100;
            ItemSaleValuePercentage = 0.90f;
            MinimumItemSalePercentage = 0.65f;

            // These radii feed MaxRenderChunkCountHint further down, using the values as set here.
            VerticalViewRadius = 5;
            HorizontalViewRadius = 10;


            // The locomotion speeds scale by 2: PlayerVelocity = 3.5 × 2 = 7, swim = 7 × 0.5 =
            // 3.5, fly = 7 × 3 = 21, villager = 1.25 × 2 = 2.5, and gravity = -30 × 2 = -60. Each
            // product is fixed here, so changing TilesPerSpeudoMeter in core.config does not
            // rescale any of them.
            TilesPerSpeudoMeter = 2;
            PlayerVelocity = 3.5f * TilesPerSpeudoMeter;
            PlayerSprintMultiplyer = 1.5f;
            PlayerSneakMultiplyer = 0.5f;
            // WalkingSpeedMultiplier starts at the maximum, 1.0. The 0.1 to 1.0 range is stored in
            // the two fields above and is not enforced in this class.
            WalkingSpeedMultiplierMin = 0.1f;
            WalkingSpeedMultiplierMax = 1.0f;
            WalkingSpeedMultiplier = WalkingSpeedMultiplierMax;
            DoublePressDebounce = 500;
            PlayerSwimVelocity = PlayerVelocity * 0.5f;
            // The eye drops by 0.7 while swimming. The -0.7f float literal widens into the double
            // vector as about -0.699999988.
            SwimEyeOffset = new Vector3D(0.0, -0.7f, 0.0);

            PlayerFlyModeVelocity = PlayerVelocity * 3.0f;

            VillagerVelocity = 1.25f * TilesPerSpeudoMeter;

            // One million is written out here rather than read from TimestepsPerSecond. The
            // intervals below are therefore 10,000 (100 steps per second) and 100,000 (10 per
            // second) whatever TimestepsPerSecond holds.
            const int timeStepsPerSecond = (int)(1 * 1000000);

            TimestepInterval = timeStepsPerSecond / 100L;
            BehaviorTimestepInterval = timeStepsPerSecond / 10L;

            // StepUnit = 10,000 / 1,000,000 = 0.01 seconds per simulation step. HalfStepUnit,
            // 0.005, is a float product stored in a double.
            StepUnit = TimestepInterval / (float)1000000L;
            HalfStepUnit = StepUnit * 0.5f;

            // 80,000 timesteps, 0.08 s. The server margin that follows is 5 × 10,000 + 5 × 80,000
            // = 450,000.
            SimultationTickInterval = 80000L;

            ServerTimeStepIntervalMargin = 5 * TimestepInterval + 5 * SimultationTickInterval;
            // 1,000,000 timesteps, one second.
            RenderUpdateMaxInterval = 1000000L;
            // Multiplication binds tighter than shift, so 1 << 6 * 3 is 1 << 18 = 262144, a 64 ×
            // 64 × 64 cube. The hash mask field becomes 262143, which matches the literal
            // ClientLocalChunksHashMask, so a change to the shift needs that constant updated by
            // hand.
            ClientLocalChunksDimensionShift = 6;
            ClientLocalChunksCount = 1 << ClientLocalChunksDimensionShift * 3;
            ClientLocalChunksHashMaskField = ClientLocalChunksCount - 1;

            ChillSpotLimit = 10;
            MinimumChillSpotSeperation = 5;

            NearbyWaypointExclusionRadius = 5;
            FarWaypointExclusionRadius = 100;
            MaximumWaypointCreationDistance = 5000;

            ServerBinaryPath = "Dornenor.Server.exe";
            ServerBinaryNoConsolePath = "Dornenor.Server.NoConsole.exe";
            ServerBinaryArgumentsPrivateServer = "--local";

            // 5 × 60 × 1000 = 300,000, five minutes if counted in milliseconds. The long and short
            // timeouts both start at 30,000 and are raised to 600,000 under offline mode or an
            // attached debugger.
            ConnectionTimeoutLocal = 5 * 60 * 1000;
            ConnectionTimeoutLong = 30000;
            ConnectionTimeoutShort = 30000;
            ServerReadyPipeName = "serverReady";

            // 20π × StepUnit = 20π × 0.01 ≈ 0.628. This line must stay after StepUnit's
            // assignment; moved above it, it would read the field's initial 0 and the result would
            // be 0.
            CharacterDesignerSwitchingMaxRotationSpeed = 20 * Math.PI * StepUnit;
            // The float literal 100.0f makes this a floating division, giving 1.25; 125 / 100 in
            // ints would give 1.
            Camera3rdPersonCollissionOffsetFactor = 125 / 100.0f;

            // The cast before the division keeps the fraction, giving 0.25 rather than the integer
            // result 0.
            CameraYDeltaRange = (double)25 / 100;
            // The shoulder offset height runs from 1.03 to 1.75, with the depth fixed at 3.0 in
            // both vectors.
            CameraShoulderOffsetMin = new Vector3F(0.0f, 103 / 100.0f, 300 / 100.0f);
            CameraShoulderOffsetMax = new Vector3F(0.0f, 175 / 100.0f, 300 / 100.0f);
            FPSCameraZOffset = 0.15f;
            FPSCameraZCollisionOffset = 0.8f;
            MapModeCameraLerpSpeed = 0.08f;

            MostRecentMultiplayerServer = "";
            ServerPassword = "";
            ServerPasswordSalt = "$2a$10$PLACEHOLDERSALTVALUE00";

            // -30 × TilesPerSpeudoMeter (2) = -60 on the y axis, fixed at construction. The
            // friction factor is negative, and its activation velocity is 1e-1 = 0.1.
            Gravity = new Vector3D(0.0, -30.0 * TilesPerSpeudoMeter, 0.0);
            GroundFrictionFactor = -5;
            GroundFrictionActivationVelocity = 1e-1;

            // 5 × 10 × 10 × 8 = 4000, computed from the view radii as they stand here.
            NearRenderChunk = 8;
            MaxRenderChunkCountHint = VerticalViewRadius * HorizontalViewRadius * HorizontalViewRadius * 8;
            DefaultSpawnOffset = 1.6d;
            DefaultSpawn = new Vector3D(-24, 100016.6, 1961);
            DefaultHeading = Heading.Zero;
            DefaultStartingMoney = 100;
            // 0.05, five percent.
            PetalLossOnReturnHome = 0.05f;

            InventoryHotbarSize = 10;
            InventorySize = 40;

            CatalogueSearchCount = 10000;
            MajorProtocolVersion = "protocol-20160309";

            // 5 × 1,000,000 timesteps, five seconds.
            StaleChunkCleanupInterval = 5 * 1000000L;

            BrowserRenderSurfaceTextureStagingCount = 3;

            // Scale 0.7 is paired with distance 1.0 and scale 2.0 with distance 8.0.
            NameTagScaleNear = 0.7f;
            NameTagScaleFar = 2.0f;
            NameTagScaleNearDist = 1.0f;
            NameTagScaleFarDist = 8.0f;
            NameTagDefaultOffset = new Vector3D(0, 1.0, 0.25);
            // The 0.1f float literal widens into the double vector as about 0.100000001.
            NameTagLowerOffset = new Vector3D(0, 0.1f, 0.25);
            NameTagMapModeOffset = new Vector3F(0.0f, 7.0f, 0.0f);
            NameTagMapModeScale = 30.0f;

            DockedItemCountScale = 0.4f;
            // The cull distances are stored squared, so they can be compared against squared
            // distances without a square root. 24² = 576 is used for the count, shadow, sound and
            // particle cases, and 40² = 1600 for docked items. They use RenderQualityDistanceB and
            // C as assigned above, before core.config.
            DockedItemCountRenderCullDistanceSquared = RenderQualityDistanceB * RenderQualityDistanceB;
            DockedItemRenderShadowCullDistanceSquared = RenderQualityDistanceB * RenderQualityDistanceB;
            DockedItemRenderCullDistanceSquared = RenderQualityDistanceC * RenderQualityDistanceC;
            FrameAnimatedSoundDistanceSquared = RenderQualityDistanceB * RenderQualityDistanceB;
            FrameAnimatedParticleDistanceSquared = RenderQualityDistanceB * RenderQualityDistanceB;

            DockedItemCountRenderYOffset = 0.25f;
            // 0.15 × DockedItemCountScale (0.4) = 0.06.
            DockedItemCountBillboardRadius = 0.15f * DockedItemCountScale;
            MultiBuyCount = 10;

            EmoteStackSizeLimit = 10;

            LightingWorkers = 1;

            // 60000 ms, one minute.
            UniverseSettingsSaveFrequencyMilis = 60000;

            UIZoomFactor = 1f;
            MinUIScale = new Vector2F(800.0f, 475.0f);
            ScaleUIWithResolution = true;

            AllowManualUIScaling = false;
            ManualUIScale = 0.95f;
            BaseUIScale = 0.95f;

            CollectionsSearchCount = 10000;

            NetworkDownstreamThrottlingRate = 0;
            NetworkUpstreamThrottlingRate = 0;

            StuckDeflectionOffsetFactor = 0.1;
            MaxFarmAnimalExpressionTime = 1000000L;
            DefaultExpressionDisplaySeconds = 2f;
            FarmAnimalPlayerSearchDistance = 10;
            FarmAnimalFollowDistance = 20;
            FarmAnimalWanderDeviationFactor = 0.2f;
            // π × 0.8 ≈ 2.513 radians for farm animals, against π × 0.1 ≈ 0.314 for pets further
            // down.
            FarmAnimalWanderDeviationMaxAngle = Math.PI * 0.8;
            FarmAnimalMaxHunger = 2;
            FarmAnimalMaxHealth = 5;
            FarmAnimalMaxMood = 10;
            FarmAnimalMaxAffection = 5;
            FarmAnimalMaxPoops = 1;
            FarmAnimalMaxEggs = 2;
            FarmAnimalMaxMilks = 3;
            FarmAnimalMaxWools = 2;

            PetWanderDeviationMaxAngle = Math.PI * 0.1;
            PetWanderDeviationFactor = 0.7f;

            CurrencyPickupGraceTime = 0.1f;

            DoorOpenDistance = 3;

            VolumeCurveExponent = 2;

            // Borrows VertexPositionScale, so the cell width is 16 beside a height of 32.
            ColourPaletteCellWidth = VertexPositionScale;
            ColourPaletteCellHeight = 32;

            // Each deactivate radius exceeds the matching activate radius by 2: 14 against 12
            // horizontally, and 8 against 6 vertically.
            ActiveChunkHorizontalRadius = 12;
            ActiveChunkVerticalRadius = 6;
            DeactivateChunkHorizontalRadius = 14;
            DeactivateChunkVerticalRadius = 8;
            EntityIdPersistenceInterval = 100000;

            // 16384 = 2^14 vertices per heap chunk, with 256 short-lived and 2048 long-lived
            // heaps. The long-lived storage has a grow factor of 0.1 and a 3.0-second limiter.
            HeapChunkVerticesCount = 16384;
            ShortLivedHeaps = 256;
            LongLivedHeaps = 2048;
            LongLivedVertexStorageGrowLimiterSeconds = 3.0d;
            LongLivedVertexStorageGrowFactor = 0.1;
            TouchResolution = -20;


            LightingBatchChunkFetchLimit = 5000;
            LightingBatchPeakAhead = 100;

            RecipeReadTime = 2;
            DefaultRecipeStackSizeLimit = 1;
            MaxDeliveredItemsPerDay = 10;

            // The window start (0.9) is greater than the end (0.1). The count range is 2 to 3 as a
            // Vector2I, with target radius 50, spawn radius 60 and height 100.
            StarBitsWindowStart = 0.9f;
            StarBitsWindowEnd = 0.1f;
            StarBitsCountRange = new Vector2I(2, 3);
            StarBitsSpawnTargetRadius = 50.0;
            StarBitsSpawnRadius = 60.0;
            StarBitsSpawnHeight = 100.0;

            // 3500 × 1000 = 3,500,000; 30 × 1000 × 1000 = 30,000,000; 2500 × 1000 = 2,500,000.
            // Counted in microsecond timesteps, these are 3.5 s, 30 s and 2.5 s.
            NightTransitionStartDelay = 3500 * 1000;
            NightTransitionTimeoutDuration = 30 * 1000 * 1000;
            NightTransitionMinimumDuration = 2500 * 1000;


            LodViewControllerSetPositionCooldown = 1000;

            // 500,000 timesteps, half a second.
            WeatherSkyColorTransitionSmoothingDuration = 500000;

            DefaultNotificationDisplayTime = 3000;
            MaxDisplayedNotifications = 5;

            // 60 × 60 = 3600.
            TileLightPreAllocation = 60 * 60;

            ParticleGroups = 128;

            LocalServerTimeout = 120000;

            DefaultReactionDuration = 5;
            // 100,000 timesteps, a tenth of a second.
            ChargeGrace = 100000L;

            CharGenHeadModel = "dornenor/characters/HeadModel.qb";
            LoadingModel = "dornenor/characters/LoadingCoin.qb";

            ReceivePacketsLimit = 100;

            DayNightMusicFadeTime = 5;

            EnableRepeat = true;
            KeyRepeatInitial = 200;
            KeyRepeatMinimum = 50;
            KeyRepeatCurve = 0.9;
            AnalogAxisThreshold = 0.45;

            GraphicsAutodetected = false;
            LanguageAutodetected = false;

            WheelSpeedMax = 0.3;
            WheelSpeedMin = 0.1;

            // 0.2 is twenty percent of item cost, added to a flat rate of 100.
            ExpediteShippingItemCostPercentage = 0.2f;
            ExpediteShippingFlatRate = 100;

            ClothingSlotCount = 5;
            ClothingItemNormalizedInHandSize = 1.0f;

            // 1000 / 60 ≈ 16.667 ms, one frame at 60 frames per second.
            InputTimeStepReferenceMilliseconds = 1000.0 / 60.0;

            // Reuses ChunkZeroOffset (1 << 20 = 1048576), so changing the chunk zero offset also
            // changes this size.
            SafeLargeStreamSize = ChunkZeroOffset; // 1MB

            MuteTimeMinutes = 60;

            // All initial volumes are 1.0 except music at 0.33.
            InitialMasterVolume = 1.0f;
            InitialMusicMasterVolume = 0.33f;
            InitialAmbienceMasterVolume = 1.0f;
            InitialSoundMasterVolume = 1.0f;
            UniverseSettingsFile = "universeSettings";
            ServerStateFile = "serverstate.json";
            WorldGenStateFile = "worldgenstate.json";

            StructureBorderSmoothDistance = 10;
            StructureBorderSmoothDistanceJitter = 5;
            StructureBorderSmoothHeightJitter = 1;

            PathFlatAreaCheckDistance = 4;
            WaypointsPerPath = 7;
            MinimumVillageSpawnDistance = 10;

            WorldGenFile = "worldGen";
            MinWorldSize = 1;
            MaxWorldSize = 10; // Between 0 and 10. 10 means sizes on the map will range all 4 axes far from the center, less than 10 means they'll be kept slightly closers to the origin on the X Z axes
            // Farm count ranges from 1 to 4. The world sizes are floats, 1 to 10.
            MinFarmCount = 1;
            MaxFarmCount = 4;

            RejumpSuppressionArea = 1;

            LoadingScreenChunksThreshold = 300;

            NPCTextColour = "^c:66D9FF;";
            // The squared form, 7 × 7 = 49, is derived here and is not refreshed if core.config
            // changes the distance.
            VillagerDialogueMinDistance = 7.0f;
            VillagerDialogueMinSquaredDistance = VillagerDialogueMinDistance * VillagerDialogueMinDistance;
            VillagerDialogueMaxDistance = 20.0f;

            MaxConcurrentVillagerQuests = 3;
            NewQuestsPerDay = 1;

            // MaxTheftPenalties is set from VertexPositionScale, so it is 16.
            TheftPenaltyTimeout = 10;
            MinTheftLimit = 3;
            MaxTheftPenalties = VertexPositionScale;
            TheftBuyPenalty = 1.0f;
            TheftSellPenalty = 1.0f;

            ItemDropEntityRadius = 0.3;
            ConcurrentResourceRequests = 10;
            ItemCountOffsetX = 8f;
            ItemCountOffsetY = -6f;
            ItemRenderingScale = 0.02f;
            DropRepeatTimeMS = 200;

            // 30 days per season. With SecondsPerIngameDay at 1320, a season lasts 39,600 seconds,
            // eleven hours.
            DaysPerSeason = 30;

            ChunkFaceFilterGraceMargin = 20;

            // Gift reputation is capped at 10 per day, with a separate value of 1000 for the
            // overridden case.
            MaxConversationRepPerDay = 5;
            MaxGiftRepPerDay = 10;
            OverriddenMaxGiftRepPerDay = 1000;

            // The entity shadow bias (2.6) is double the world bias (1.3).
            WorldShadowBias = 1.3f;
            EntityShadowBias = 2.6f;
            ParticleMaskTickInterval = 50;

            ControlHintVerbInteract = "controlHint.verb.default.Interact";
            ControlHintVerbHarvest = "controlHint.verb.default.Harvest";
            ControlHintVerbThrow = "controlHint.verb.default.Throw";
            ControlHintVerbUse = "controlHint.verb.default.Use";
            ControlHintVerbDock = "controlHint.verb.default.Dock";
            ControlHintVerbRedock = "controlHint.verb.default.Redock";
            ControlHintVerbUnDock = "controlHint.verb.default.Undock";
            ControlHintVerbRotate = "controlHint.verb.default.Rotate";
            ControlHintVerbCharge = "controlHint.verb.default.Charge";
            ControlHintVerbCancel = "controlHint.verb.default.Cancel";
            ControlHintVerbDrink = "controlHint.verb.default.Drink";
            ControlHintVerbEat = "controlHint.verb.default.Eat";
            ControlHintVerbMemorise = "controlHint.verb.default.Memorise";
            ControlHintOpen = "controlHint.verb.default.Open";
            ControlHintVerbStop = "controlHint.verb.default.Stop";
            ControlHintVerbManualRestart = "controlHint.verb.default.ManualRestart";

            // 7.5e06 = 7,500,000.
            NpcPlayerWalkingSpeedBoostRate = 7.5e06;
            NpcPlayerSpeedBoostArea = 12;
            NpcDestinationSlowDownDistance = 15;
            NpcKeepPlayerInSightMaxDistance = 40;
            NpcDestinationSlowDownByDistance = 4;
            NpcMinStoppingDistance = 8;
            NpcSlowDownRate = 2.5;
            // Push force drops from 1.5 to 0.2 when resisted.
            NpcPushForce = 1.5f;
            NpcPushForceResisted = 0.2f;

            // Two simulation steps: 2 × TimestepInterval (10,000) = 20,000 timesteps.
            AvatarHistoryOffset = 2 * TimestepInterval;
            ImportExportFileExtension = ".stxl";

            SynchronousWaitTimeout = 60000;

            ParticleEmissivePreScale = 1000f;
            ParticleMinScale = 0.01f;

            LodViewRemovalDelayMillis = 5000;

            TilePlaceItemLingerTimeoutMillis = 500;
            TilePlaceItemInhandDefaultScale = 0.7f;

            ShowConsole = false;
            ShowConsoleClient = false;
            FishingTimeout = 1;
            ShowParticles = true;
            ErrorSoundsMuted = false;
            // The behaviour and universe loops share a limit of 4 and a timeout of 100 ms.
            BehaviourLoopLimit = 4;
            UniverseLoopLimit = 4;
            BehaviorLoopTimeoutMS = 100;
            UniverseLoopTimeoutMS = 100;

            ChunkPendingUploadBudget = 100;
            GpuFlushLimitMS = 5;
            MaxLongLivedVertexFlushesPerFrame = 64;
            GpuFlushLimitDivider = 12;
            LongLiveVertexStorageBackingLiveCount = 128;

            OffmapResetPhase = 0.35f;
            HintSleepyPhase = 0.18f;
            FaintPhase = 0.25f;
            TransitionPhase = 0.25f;
            DawnPhase = 0.15f;
            MiddayPhase = 0.515f;
            SundownPhase = 0.9f;
            VillagerHomePhase = 0.85f;
            WakeUpTimePhase = 0.25f;
            // 0.25 + 0.001 = 0.251 and 0.25 + 0.01 = 0.26, both derived from WakeUpTimePhase as
            // set on the line above, so they sit just after it. A config change to WakeUpTimePhase
            // does not move them.
            WakeUpTimePhaseTimeStopped = WakeUpTimePhase + 0.001f;
            WakeUpTimePhaseFaint = WakeUpTimePhase + 0.01f;
            EarliestSleepTime = 0.55f;
            ExhaustionTime = 0.85f;
            // 500 ms.
            SleepTransitionTimeSkipDelayMilliseconds = 500;

            GrowTimeValueMult = 0.4;
            GrowTimeValueMultRegrow = 0.18;
            GrowTimeValueMultRegrowDropPerSeason = 0.012;
            TreeBushFactor = 0.035;
            RecipePriceMultiplier = 2.5;
            PriceIncreasePerStage = 1.2;

            BaldHairAccessoryCode = "dornenor.accessories.hairstyles.bald";

            VillagerMaxTeleportHeight = 5;

            DialogueFinishDelay = 1 * TimestepsPerSecond; // 1 seconds

            ServerListFilterChangeDelay = 1000;

            SteamNetworkIdleTimeout = 30000;

            // Ping warnings start above 500. Lag notices stay hidden for at least 3000 and shown
            // for at least 1000, refreshing every 4000.
            MaxPingBeforeWarning = 500;
            CongestedTimeBeforeWarning = 15000;
            PacketTimeBeforeWarning = 2000;
            LagNotifHideAtLeastFor = 3000;
            LagNotifShowAtLeastFor = 1000;
            LagNotifRefreshInterval = 4000;
            BadConnectionPrompt = 60;

            ChatSpeed = 1.5f;
            BaseChatSpeed = 1000;

            ChunkEntitiesPersistenceInterval = 5000000;

            // Mails are shown 7 per page, and each mail holds at most 7 items.
            MailsPerPage = 7;
            MaxItemsPerMail = 7;

            VorlenSpawnChancePercent = 10;
            DefaultMuseumPointsPerCollectable = 5;
            // Set from VertexPositionScale, so the curator becomes available after 16 days at the
            // earliest.
            MinDaysBeforeCuratorAvailable = VertexPositionScale;

            TractorFossilSpawnChancePercent = 15;

            SweepLoopsPerMultiSweepablePass = 30;

            DialogueItemTag = "[Item]";

            ValidationCheckBodyType = "dornenor.bodyType.HumanoidMale";

            DialoguePlayerVariableTag = "$PV";

            SecondsPerStoreBundleConfig = 10;

            DialogueTimeout = 2 * TimestepsPerSecond; // 2 seconds
            // 5,000,000 timesteps, five seconds.
            DialogueProgressHintDelay = 5000000L;

            // The contrast, brightness, gamma and saturation modifiers all start at 1, with colour
            // correction inactive.
            SlidersEnabled = false;
            ForceDisableSliders = false;
            ContrastModifier = 1;
            BrightnessModifier = 1;
            GammaModifier = 1;
            SaturationModifier = 1;
            ColorCorrectionActive = false;

            MouseSmoothingFactor = 1;

            MaxConcurrentRandomVillagerVisitors = 2;

            TotemAwayFromTownDistance = 100;

            advancedCameraMode = false;

            AutoPickupItemDelay = 960000;
            AutoPickupItemRadius = 3.2f;
            // 2,000,000 timesteps, two seconds.
            EffectTriggerGrace = 2000000L;

            // π rounded to 3.1416, slightly above Radiant180.
            SignTextAngleOffset = 3.1416f;

            JoystickTriggerThreshold = 0.5f;

            ItemEntityBaseRenderScale = 0.5f;

            DornenorNetEnabled = false;

            DefaultMaxToolCharge = 3;
            DefaultToolStrength = 0;
            PreferredDornenorNetRelay = "";

            PlaceHolderItemBuilderCode = "dornenor.item.Placeholder";

            BaseRendererRadius = 5f;

            // 250,000 timesteps, a quarter second, for both the fade-in and the cross-fade.
            ChunkFadeInDuration = 250000;
            ChunkCrossFadeDuration = 250000;

            MaxGrowthStageBranchLength = 20;

            ResolutionScaling = 1f;
            WindowedResolutionScaling = true;

            DefaultThrowStrength = 3;

            SleepyNotification = "dornenor.notifications.status.Sleepy";
            ExhaustedNotification = "dornenor.notifications.status.Exhausted";
            ReturnedHomeNotification = "dornenor.notifications.status.ReturnedHome";
            ReturnedHomeFailedNotification = "dornenor.notifications.status.ReturnedHomeFailed";

            OptionsVersion = 2;
            OptionsResetDate = new DateTime(2018, 6, 26);
            OptionsMinDifferenceForReset = 60;
            FetchChunksMaxChunkRequests = 200;

            // The mouth sits 0.15 above the head, with a multiplier of 0.4.
            MouthOffsetFromHead = new Vector3D(0, 0.15, 0);
            MouthVectorMultFromHead = 0.4;

            LodWorkerDisabled = false;

            ManifestFileExtension = ".manifest";
            // TimestepsPerMilliSecond (1000) × 66 = 66,000 timesteps, 66 ms.
            TimeBeforeExitingSwimmingWhenFloating = TimestepsPerMilliSecond * 66L;
            RenderCollisionShapes = false;
            MixedSeedDivisionMultiplier = 1.15;
            MixedSeedSubtractionMultiplier = 0.040;
            // (long)(1.75 × 1,000,000) = 1,750,000. The cast truncates, which is exact here.
            PetFollowBoredTimeout = (long)(1.75 * TimestepsPerSecond);
            PetFollowMinFollowDistance = 7f;
            PetFollowStopDistance = 3f;
            PetRandomFollowMaxDistance = 15f;
            FirstPossibleVillagerArrivalDay = 9;
            // WakeUpTimePhase + 0.25 = 0.5, using the wake-up phase from the defaults, before
            // core.config.
            PostmanLeavePhase = WakeUpTimePhase + 0.25f;
            // SaveWorkerThreadsMax = max(4, cores / 2 - 2): 8 cores give max(4, 2) = 4, and 16
            // cores give 6. WorkerThreads = min(SaveWorkerThreadsMax, max(2, cores / 2 - 2))
            // always comes out as max(2, cores / 2 - 2): 2 for 8 cores and 6 for 16 cores, never
            // above SaveWorkerThreadsMax.
            SaveWorkerThreadsMax = Math.Max(4, Environment.ProcessorCount / 2 - 2);
            WorkerThreads = Math.Min(SaveWorkerThreadsMax, Math.Max(2, Environment.ProcessorCount / 2 - 2));
            #endregion

            #region Custom Option Overrides
            // Runs after every default, so values in core.config replace them, while fields
            // already derived from defaults keep their derived values. If the file is absent, this
            // step is skipped.
            if (PathFacade.FileExists(CoreConstantsFile)) {
                // An exception from reading or parsing is caught and ignored, so a malformed file
                // does not stop type initialization.
                try {
                    // The Constants object returned by deserialization is discarded, so the call
                    // only has an effect through the static fields it sets.
                    JsonConvert.DeserializeObject<Constants>(AtomicFile.ReadText(CoreConstantsFile, true));
                }
                catch(Exception) { } //do nothing since it was not of proper form
            }
            #endregion

            #region mgfx swap when using mono
            // String.Replace changes each occurrence of .fx, so ShaderFile, whether it came from
            // the defaults or the config file, ends in .mgfx when ClrDetection reports MonoGame.
            if (ClrDetection.IsMonogame())
                ShaderFile = ShaderFile.Replace(".fx", ".mgfx");
            #endregion

            #region offline mode hardcodes
            // OfflineMode is tested after the config step, so the file decides it. The port moves
            // to 30000, both connection timeouts become 600,000 and bundle overrides are ignored.
            // The relative debug-build directory prefix is prepended to whatever path is present
            // at this point, so a path supplied by the config file gets the prefix too.
            if (OfflineMode) {
                PortNumber = 30000;
                ConnectionTimeoutLong = 600000;
                ConnectionTimeoutShort = 600000;
                IgnoreBundleOverrides = true;

                ServerBinaryPath = @"..\..\..\Dornenor.Server\bin\Debug\" + ServerBinaryPath;
                ServerBinaryNoConsolePath = @"..\..\..\Dornenor.Server.NoConsole\bin\Debug\" + ServerBinaryNoConsolePath;
            }

            // Runs after the offline block and independently of it, so with a debugger attached
            // both timeouts are 600,000 even if core.config set other values.
            if (Debugger.IsAttached) {
                ConnectionTimeoutLong = 600000;
                ConnectionTimeoutShort = 600000;
            }
            #endregion
        }

        #region Core Constants
        /// <summary>
        /// Not readonly, so other code can change the computed thread limit after construction.
        /// </summary>
        [JsonProperty]
        public static int SaveWorkerThreadsMax;
        #endregion

        #region Console Constants
        /// <summary>
        /// Static readonly fields can be assigned only in the static constructor in C#, so their
        /// values are fixed once it finishes. Fields without readonly in this class can be
        /// reassigned by any code.
        /// </summary>
        [JsonProperty]
        public static readonly string ConsoleCommandToken;
        #endregion

        #region Control Constants
        [JsonProperty]
        public static readonly float MouseVelocity;
        [JsonProperty]
        public static readonly float LookDownLimit;
        [JsonProperty]
        public static readonly float LookUpLimit;
        [JsonProperty]
        public static readonly float ConversationLookLimit;
        [JsonProperty]
        public static readonly bool ControllerAbsoluteLookYMode;
        #endregion

        [JsonProperty]
        public static readonly int FullGeneratedChunkLevel;
        [JsonProperty]
        public static readonly int ServerWorldManagerPendingChunksLimit;
        /// <summary>
        /// Holds max(2, cores / 2 - 2) after construction, unless the config file overrides it.
        /// </summary>
        [JsonProperty]
        public static int WorkerThreads;
        [JsonProperty]
        public static readonly string TextureExtension;
        [JsonProperty]
        public static readonly int MinifierSearchHorizon;

        #region Game Logic Constants

        [JsonProperty]
        public static readonly float DummyEyeRayLimit;
        [JsonProperty]
        public static readonly float RayPathStepFactor;

        #endregion

        #region Audio Constants
        [JsonProperty]
        public static readonly int AudioSampleRate;
        [JsonProperty]
        public static readonly int AudioChannels;
        [JsonProperty]
        public static readonly string MusicExtension;
        [JsonProperty]
        public static readonly string SoundExtension;
        #endregion

        #region Player Constants
        [JsonProperty]
        public static readonly float PlayerStandingResistance;
        [JsonProperty]
        public static readonly float PlayerAirResistance;
        [JsonProperty]
        public static readonly float PlayerSwimResistance;
        [JsonProperty]
        public static readonly long PlayerJumpGracePeriod;
        #endregion

        #region Client Constants
        [JsonProperty]
        public static readonly long SimulationFramesPerSecond;
        [JsonProperty]
        public static readonly int ClientLocalChunksDimensionMask;
        [JsonProperty]
        public static WindowMode WindowMode;
        /// <summary>
        /// Not assigned in the static constructor, so it keeps the bool default, false, unless
        /// core.config sets it.
        /// </summary>
        [JsonProperty]
        public static bool ForceDisableFullscreen;
        [JsonProperty]
        public static int FullScreenWidth;
        [JsonProperty]
        public static int FullScreenHeight;
        [JsonProperty]
        public static int WindowWidth;
        [JsonProperty]
        public static int WindowHeight;

        [JsonProperty]
        public static float RenderQualityDistanceB;
        [JsonProperty]
        public static float RenderQualityDistanceC;
        [JsonProperty]
        public static float RenderQualityDistanceD;
        [JsonProperty]
        public static float RenderQualityDistanceE;
        [JsonProperty]
        public static float RenderQualityDistanceF;

        [JsonProperty]
        public static float PetForceFeedSuppressionRange;

        [JsonProperty]
        public static int TileIdMaskShift;
        /// <summary>
        /// A double field filled from a float literal, so it holds about 9.99999975e-5 rather than
        /// exactly 0.0001.
        /// </summary>
        [JsonProperty]
        public static double TrivialLength;
        [JsonProperty]
        public static double TrivialLengthSquared;
        [JsonProperty]
        public static int TileIdMaskSize;
        [JsonProperty]
        public static uint TileAltMask;
        [JsonProperty]
        public static int TileAltMaskShift;
        [JsonProperty]
        public static string ShaderFile;

        [JsonProperty]
        public static bool Bloom;
        [JsonProperty]
        public static bool ShadowMapping;
        [JsonProperty]
        public static bool WeatherParticles;
        [JsonProperty]
        public static bool SkipShadowOnParticleMaskTick;

        [JsonProperty]
        public static bool HalfResolution;
        [JsonProperty]
        public static bool MultiSampling;
        [JsonProperty]
        public static bool ForceDisableMultiSampling;
        [JsonProperty]
        public static bool ReducedViewRange;
        [JsonProperty]
        public static float DecreasedViewRangeRatio;
        [JsonProperty]
        public static bool IncreasedViewRange;
        [JsonProperty]
        public static float IncreasedViewRangeRatio;
        [JsonProperty]
        public static bool LodEnabled;

        [JsonProperty]
        public static bool CameraMode;
        [JsonProperty]
        public static bool FlipControllerLeftY;
        [JsonProperty]
        public static bool FlipControllerRightY;
        [JsonProperty]
        public static bool FlipControllerLeftX;
        [JsonProperty]
        public static bool FlipControllerRightX;
        [JsonProperty]
        public static bool EnableController;
        [JsonProperty]
        public static bool FlipMouseY;
        [JsonProperty]
        public static bool FlipMouseX;
        [JsonProperty]
        public static bool FlipMouseWheel;
        [JsonProperty]
        public static float MouseVelocityScale;
        [JsonProperty]
        public static readonly float MouseMinVelocityScale;
        [JsonProperty]
        public static Vector2F ViewPortScaleThreshold;

        [JsonProperty]
        public static readonly float TileCollisionRadius;
        [JsonProperty]
        public static readonly float TileCollisionRadiusMax;

        /// <summary>
        /// Not assigned in the static constructor, so it starts false unless core.config sets it.
        /// </summary>
        [JsonProperty]
        public static bool RenderGridCursor;
        [JsonProperty]
        public static int OverlayVertexCacheTimeOut;
        [JsonProperty]
        public static int OverlayVertexCacheLimit;
        [JsonProperty]
        public static int OverlayRenderOverrideCacheLimit;

        [JsonProperty]
        public static Vector3F InteractCursorColour;
        [JsonProperty]
        public static Vector3F CursorColor;
        [JsonProperty]
        public static Vector3F ErrorCursorColor;
        [JsonProperty]
        public static Vector3F DockCursorColor;
        [JsonProperty]
        public static Vector3F UnDockCursorColor;
        [JsonProperty]
        public static float DistanceToSwitchToFpsThreshold;
        [JsonProperty]
        public static float DistanceToSwitchToSelfieFpsThreshold;

        [JsonProperty]
        public static Vector3F SleepingCameraOffset;
        [JsonProperty]
        public static float MinThirdPersonShoulderFactor;
        [JsonProperty]
        public static bool TransparentThirdPerson;
        #endregion

        [JsonProperty]
        public static readonly string ControlSchemeDescription;
        [JsonProperty]
        public static readonly string ControlSchemeCustom;
        [JsonProperty]
        public static readonly string ControlSchemeDefault;
        [JsonProperty]
        public static string ControlScheme;

        [JsonProperty]
        public static string Language;

        [JsonProperty]
        public static string SkyCode;
        [JsonProperty]
        public static string DirtCode;
        [JsonProperty]
        public static string CompoundCode;
        [JsonProperty]
        public static string CompoundCollisionCode;

        [JsonProperty]
        public static long ClockTickInterval;
        [JsonProperty]
        public static long MaximumClockTickLagAdjustment;

        [JsonProperty]
        public static bool LowQualityMode;
        [JsonProperty]
        public static int LowQualityScaleOffset;

        [JsonProperty]
        public static float PlayerJumpForce;

        #region Memory Defragmentation Constants
        [JsonProperty]
        public static int GpuResourcesActiveVerticesCleanupThreshold;
        [JsonProperty]
        public static double GpuResourcesCleanupInterval;
        [JsonProperty]
        public static double HighMemoryCleanupInterval;
        [JsonProperty]
        public static double CriticalMemoryCleanupInterval;
        [JsonProperty]
        public static int WorkingSetRefreshInterval;
        #endregion

        #region Networking Constants
        [JsonProperty]
        public static string ListingServerHostname;
        [JsonProperty]
        public static int DefaultPortNumber;
        [JsonProperty]
        public static int PortNumber;
        [JsonProperty]
        public static string IpInterface;
        [JsonProperty]
        public static int ListingServerPortNumber;
        [JsonProperty]
        public static int ListingServerTimeout;
        #endregion

        [JsonProperty]
        public static int ScrollWheelNotchValue;

        [JsonProperty]
        public static bool IgnoreBundleOverrides;

        [JsonProperty]
        public static int FarmingLoopLimiterMs;
        [JsonProperty]
        public static int FarmingLoopNightTransitionLimiterMs;
        [JsonProperty]
        public static int GatheringLoopLimiterMs;
        [JsonProperty]
        public static int GatheringLoopNightTransitionLimiterMs;

        [JsonProperty]
        public static int GatherableLiveDays;
        [JsonProperty]
        public static int GatherableLiveDaysSpread;

        #region Player Animation Constants
        [JsonProperty]
        public static float PlayerAnimationWalkingStrideCycleLength;
        [JsonProperty]
        public static float PlayerAnimationSwimmingStrideCycleLength;
        [JsonProperty]
        public static float PlayerAnimationMaxWalkingSpeed;
        [JsonProperty]
        public static float PlayerAnimationRunningStrideCycleLength;
        [JsonProperty]
        public static float PlayerAnimationMinRunningSpeed;
        [JsonProperty]
        public static float PlayerAnimationWalkDistancePerRadian;
        [JsonProperty]
        public static double BodyHeadingVelocitySmoothingFactor;
        [JsonProperty]
        public static double BodyHeadingLookSmoothingFactor;
        [JsonProperty]
        public static double PlayerAnimationLeanScalar;
        [JsonProperty]
        public static double PlayerAnimationMaxLeanAngle;
        [JsonProperty]
        public static float PlayerAnimationLeanSmoothing;
        [JsonProperty]
        public static float PlayerAnimationMinWalkingSpeed;
        [JsonProperty]
        public static float PlayerAnimationMinTurnSpeed;
        [JsonProperty]
        public static float PlayerAnimationIdleDecay;
        [JsonProperty]
        public static float PlayerAnimationLookDeltaSmoothing;
        /// <summary>
        /// Two-element minimum/maximum arrays. Elements can be overwritten in place by any holder
        /// of the reference.
        /// </summary>
        [JsonProperty]
        public static float[] PlayerAnimationLookDeltaYRange;
        [JsonProperty]
        public static float[] PlayerAnimationLookDeltaXRange;
        [JsonProperty]
        public static float PlayerAnimationLookXFactor;
        [JsonProperty]
        public static float PlayerAnimationLookYFactor;
        [JsonProperty]
        public static float PlayerAnimationLookYBias;
        [JsonProperty]
        public static float PlayerAnimationLookDeltaTorsoRotationXFactor;
        [JsonProperty]
        public static float PlayerAnimationLookDeltaTorsoRotationYFactor;
        #endregion

        #region Simulation Constants
        [JsonProperty]
        public static int ServerWorldWorkerChunkExpirationThreshold;
        [JsonProperty]
        public static float ServerWorldChunkExpirationThresholdFactor;
        [JsonProperty]
        public static int ServerWorldChunkExpirationThreshold;
        [JsonProperty]
        public static long DatabaseFlushIntervalMillis;
        [JsonProperty]
        public static long DatabaseCleanIntervalMillis;
        [JsonProperty]
        public static long ServerWorldChunkExpirationDuration;
        [JsonProperty]
        public static long ItemDespawnDelay;
        [JsonProperty]
        public static long ItemDespawnWarnDelay;
        [JsonProperty]
        public static long ItemDespawnBlinkInterval;
        [JsonProperty]
        public static float ItemDespawnBlinkFraction;
        [JsonProperty]
        public static float SpawnItemVelocity;
        [JsonProperty]
        public static float SpawnItemVelocitySpread;
        [JsonProperty]
        public static float SpawnItemHeadingSpread;
        [JsonProperty]
        public static float ColoredPetalDropChance;
        [JsonProperty]
        public static int LuckyUnluckyDropChancePercent;

        [JsonProperty]
        public static double MaxEntityVelocity;
        [JsonProperty]
        public static bool OfflineMode;

        [JsonProperty]
        public static double ItemDropBobSpeed;
        [JsonProperty]
        public static float ItemDropBobOffset;
        [JsonProperty]
        public static float ItemDropBobMagnitude;
        [JsonProperty]
        public static double ItemDropRotationSpeed;

        [JsonProperty]
        public static float DroppedItemPickupRadius;

        [JsonProperty]
        public static float CompactDrawableScalingFactor;
        [JsonProperty]
        public static float DockedSphereCrudeCollisionMinimumSize;
        [JsonProperty]
        public static float DockedBoxCrudeCollisionMinimumSize;
        [JsonProperty]
        public static Vector3D SiteCollisionDefaultSize;
        [JsonProperty]
        public static Vector3F SiteRotationOffset;
        [JsonProperty]
        public static bool GiveAllRecipes;
        [JsonProperty]
        public static long ItemThrowDelay;

        [JsonProperty]
        public static long TileHoeDelayDuration;
        [JsonProperty]
        public static long TileStateCleanupLinger;

        [JsonProperty]
        public static long InteractionParticleSpawnDuration;

        [JsonProperty]
        public static long EmoteSustainDuration;

        [JsonProperty]
        public static long PlayerPositionHistoryDepthLimit;
        [JsonProperty]
        public static long ItemPostPickupDelay;
        [JsonProperty]
        public static long ItemPostPickupDuration;
        [JsonProperty]
        public static long ItemPostPickupLinger;

        [JsonProperty]
        public static double SecondsPerIngameDay;

        [JsonProperty]
        public static float FieldOfView;
        [JsonProperty]
        public static float ShoulderFactor;
        [JsonProperty]
        public static float ShoulderHeight;
        [JsonProperty]
        public static float ShoulderOffset;
        [JsonProperty]
        public static Vector3F MapViewOffset;
        [JsonProperty]
        public static float MapViewHeadingVertical;

        [JsonProperty]
        public static readonly float MapHeadRenderScale;
        [JsonProperty]
        public static readonly float MapTotemRenderScale;
        [JsonProperty]
        public static readonly float MapQuestTileRenderScale;

        [JsonProperty]
        public static readonly float ViewLerpSpeed;
        [JsonProperty]
        public static readonly float ViewTurnSpeed;
        [JsonProperty]
        public static readonly float ChargeableToolPerStageVelocityReductionFactor;
        [JsonProperty]
        public static readonly float WateringCanSpeed;
        [JsonProperty]
        public static readonly string DefaultToolVerbTranslationCode;
        [JsonProperty]
        public static readonly string DefaultToolStrengthNotifCode;
        #endregion

        #region Sound Constants
        [JsonProperty]
        public static readonly TimeSpan SoundTimeOut;
        #endregion

        [JsonProperty]
        public static int ChunkRendererThreads;
        [JsonProperty]
        public static int ChunkRendererBuildLimit;
        [JsonProperty]
        public static readonly long ChatTextHideInterval;

        [JsonProperty]
        public static bool ShowNameTags;

        [JsonProperty]
        public static float RightThumbVelocityScale;
        [JsonProperty]
        public static float RightThumbVelocity;
        [JsonProperty]
        public static float LeftThumbDeadzone;
        [JsonProperty]
        public static float RightThumbDeadzone;
        [JsonProperty]
        public static float LeftThumbCurve;
        [JsonProperty]
        public static float RightThumbCurve;

        [JsonProperty]
        public static long LodRebuildInterval;

        [JsonProperty]
        public static int WoodChopFloodFillCheckDistanceSquared;
        [JsonProperty]
        public static int WoodChopGiveWoodChance;
        [JsonProperty]
        public static int PickaxeGiveStoneChance;
        [JsonProperty]
        public static int WoodChopFloodFillMaxTileCount;

        [JsonProperty]
        public static long AxeDelayDuration;
        [JsonProperty]
        public static long ScytheDelayDuration;
        [JsonProperty]
        public static long HammerDelayDuration;
        [JsonProperty]
        public static long ShovelDelayDuration;
        [JsonProperty]
        public static long PickaxeDelayDuration;
        [JsonProperty]
        public static long DestructionLimiter;
        /// <summary>
        /// Decimal, unlike the long DestructionLimiter beside it, so comparisons with double or
        /// float values need an explicit conversion.
        /// </summary>
        [JsonProperty]
        public static decimal DestructionBulkModeThreshold;

        #region Time Step Constants
        /// <summary>
        /// The timestep scale (1,000,000 per second) that most long durations in this class are
        /// multiples of.
        /// </summary>
        [JsonProperty]
        public static long TimestepsPerSecond;
        [JsonProperty]
        public static double SecondsPerTimestep;
        [JsonProperty]
        public static long TimestepsPerMilliSecond;
        #endregion

        #region Farm Animal Constants
        [JsonProperty]
        public static float FarmAnimalDoorPushbackStrengthMultiplier;
        [JsonProperty]
        public static float FarmAnimalForceFeedTimer;
        [JsonProperty]
        public static float FarmAnimalStuckDelta;
        [JsonProperty]
        public static float FeederSearchDistance;
        [JsonProperty]
        public static long FarmAnimalSoundChance;
        [JsonProperty]
        public static long FoodBroadcastFrequency;
        #endregion

        [JsonProperty]
        public static float ThrowSearchDistance;
        [JsonProperty]
        public static float DiskSpaceLowThresholdGB;
        [JsonProperty]
        public static float LookGraceSeconds;

        [JsonProperty]
        public static double CharacterCreatorMouseDragRotationSensitivityDivisor;

        #region Server Name Generator Constants
        [JsonProperty]
        public static int ServerNameMinimumNameLength;
        [JsonProperty]
        public static int ServerNameMaximumNameLength;
        #endregion

        #region Query Server List Constants
        [JsonProperty]
        public static int ListingServerBufferSize;
        [JsonProperty]
        public static int QueryServerListCode;
        #endregion

        [JsonProperty]
        public static int BaseItemPrice;
        [JsonProperty]
        public static float ItemSaleValuePercentage;
        [JsonProperty]
        public static float MinimumItemSalePercentage;

        [JsonProperty]
        public static int VerticalViewRadius;
        [JsonProperty]
        public static int HorizontalViewRadius;

        #region Avatar Locomotion Physics Constants
        [JsonProperty]
        public static readonly float TilesPerSpeudoMeter;
        [JsonProperty]
        public static readonly float PlayerVelocity;
        [JsonProperty]
        public static readonly float PlayerSprintMultiplyer;
        [JsonProperty]
        public static readonly float PlayerSneakMultiplyer;
        [JsonProperty]
        public static readonly float WalkingSpeedMultiplierMin;
        [JsonProperty]
        public static readonly float WalkingSpeedMultiplierMax;
        [JsonProperty]
        public static float WalkingSpeedMultiplier;
        [JsonProperty]
        public static readonly int DoublePressDebounce;
        [JsonProperty]
        public static readonly float PlayerSwimVelocity;
        [JsonProperty]
        public static Vector3D SwimEyeOffset;
        [JsonProperty]
        public static readonly float PlayerFlyModeVelocity;
        [JsonProperty]
        public static readonly float VillagerVelocity;
        #endregion

        #region Time Step Constants
        /// <summary>
        /// This group is derived from a local one-million constant in the static constructor, not
        /// from TimestepsPerSecond.
        /// </summary>
        [JsonProperty]
        public static readonly long TimestepInterval;
        [JsonProperty]
        public static readonly long BehaviorTimestepInterval;
        [JsonProperty]
        public static readonly float StepUnit;
        [JsonProperty]
        public static readonly double HalfStepUnit;
        [JsonProperty]
        public static readonly long SimultationTickInterval;
        [JsonProperty]
        public static readonly long ServerTimeStepIntervalMargin;
        [JsonProperty]
        public static readonly long RenderUpdateMaxInterval;
        #endregion

        #region Client Local File Constants
        [JsonProperty]
        public static readonly int ClientLocalChunksDimensionShift;
        [JsonProperty]
        public static readonly int ClientLocalChunksCount;
        [JsonProperty]
        public static readonly int ClientLocalChunksHashMaskField;
        /// <summary>
        /// The literal 262143 = 2^18 - 1 equals ClientLocalChunksHashMaskField as computed from a
        /// shift of 6. As a const it is inlined into callers, so changing the shift needs this
        /// literal updated as well.
        /// </summary>
        public const int ClientLocalChunksHashMask = 262143;
        #endregion

        #region ChillSpot/Waypoint constants
        [JsonProperty]
        public static int ChillSpotLimit;
        [JsonProperty]
        public static double MinimumChillSpotSeperation;
        [JsonProperty]
        public static double NearbyWaypointExclusionRadius;
        [JsonProperty]
        public static double FarWaypointExclusionRadius;
        [JsonProperty]
        public static double MaximumWaypointCreationDistance;
        #endregion

        #region Multiplayer Server
        [JsonProperty]
        public static string ServerBinaryPath;
        [JsonProperty]
        public static string ServerBinaryNoConsolePath;
        [JsonProperty]
        public static string ServerBinaryArgumentsPrivateServer;
        [JsonProperty]
        public static int ConnectionTimeoutLocal;
        [JsonProperty]
        public static int ConnectionTimeoutLong;
        [JsonProperty]
        public static int ConnectionTimeoutShort;
        [JsonProperty]
        public static string ServerReadyPipeName;
        #endregion

        #region Character Designer Constants
        [JsonProperty]
        public static double CharacterDesignerSwitchingMaxRotationSpeed;
        #endregion

        #region Camera
        [JsonProperty]
        public static float Camera3rdPersonCollissionOffsetFactor;
        [JsonProperty]
        public static double CameraYDeltaRange;
        [JsonProperty]
        public static Vector3F CameraShoulderOffsetMin;
        [JsonProperty]
        public static Vector3F CameraShoulderOffsetMax;
        [JsonProperty]
        public static float FPSCameraZOffset;
        [JsonProperty]
        public static float FPSCameraZCollisionOffset;
        [JsonProperty]
        public static float MapModeCameraLerpSpeed;
        #endregion

        [JsonProperty]
        public static string MostRecentMultiplayerServer;
        [JsonProperty]
        public static string ServerPassword;
        [JsonProperty]
        public static string ServerPasswordSalt;

        /// <summary>
        /// Fixed at (0, -60, 0) from TilesPerSpeudoMeter at construction.
        /// </summary>
        [JsonProperty]
        public static Vector3D Gravity;
        [JsonProperty]
        public static double GroundFrictionFactor;
        [JsonProperty]
        public static double GroundFrictionActivationVelocity;

        [JsonProperty]
        public static float NearRenderChunk;
        /// <summary>
        /// 4000 with the default radii, from VerticalViewRadius × HorizontalViewRadius² × 8.
        /// </summary>
        [JsonProperty]
        public static int MaxRenderChunkCountHint;

        [JsonProperty]
        public static double DefaultSpawnOffset;
        [JsonProperty]
        public static Vector3D DefaultSpawn;
        [JsonProperty]
        public static Heading DefaultHeading;
        [JsonProperty]
        public static int DefaultStartingMoney;
        [JsonProperty]
        public static float PetalLossOnReturnHome;

        [JsonProperty]
        public static int InventoryHotbarSize;
        [JsonProperty]
        public static int InventorySize;

        [JsonProperty]
        public static int CatalogueSearchCount;

        [JsonProperty]
        public static string MajorProtocolVersion;

        [JsonProperty]
        public static long StaleChunkCleanupInterval;

        [JsonProperty]
        public static int BrowserRenderSurfaceTextureStagingCount;

        [JsonProperty]
        public static float NameTagScaleNear;
        [JsonProperty]
        public static float NameTagScaleFar;
        [JsonProperty]
        public static float NameTagScaleNearDist;
        [JsonProperty]
        public static float NameTagScaleFarDist;
        [JsonProperty]
        public static Vector3D NameTagDefaultOffset;
        [JsonProperty]
        public static Vector3D NameTagLowerOffset;
        [JsonProperty]
        public static Vector3F NameTagMapModeOffset;
        [JsonProperty]
        public static float NameTagMapModeScale;

        [JsonProperty]
        public static float DockedItemCountScale;
        /// <summary>
        /// Squared distances: compare them with squared lengths, not plain distances.
        /// </summary>
        [JsonProperty]
        public static float DockedItemCountRenderCullDistanceSquared;
        [JsonProperty]
        public static float DockedItemRenderShadowCullDistanceSquared;
        [JsonProperty]
        public static float DockedItemRenderCullDistanceSquared;
        [JsonProperty]
        public static float FrameAnimatedSoundDistanceSquared;
        [JsonProperty]
        public static float FrameAnimatedParticleDistanceSquared;
        [JsonProperty]
        public static float DockedItemCountRenderYOffset;
        [JsonProperty]
        public static float DockedItemCountBillboardRadius;
        [JsonProperty]
        public static int MultiBuyCount;

        [JsonProperty]
        public static int EmoteStackSizeLimit;

        [JsonProperty]
        public static int LightingWorkers;

        [JsonProperty]
        public static int UniverseSettingsSaveFrequencyMilis;

        [JsonProperty]
        public static float UIZoomFactor;

        [JsonProperty]
        public static Vector2F MinUIScale;
        [JsonProperty]
        public static bool ScaleUIWithResolution;

        [JsonProperty]
        public static bool AllowManualUIScaling;
        [JsonProperty]
        public static float ManualUIScale;
        [JsonProperty]
        public static float BaseUIScale;

        [JsonProperty]
        public static int CollectionsSearchCount;

        [JsonProperty]
        public static double NetworkDownstreamThrottlingRate;
        [JsonProperty]
        public static double NetworkUpstreamThrottlingRate;

        [JsonProperty]
        public static double StuckDeflectionOffsetFactor;
        [JsonProperty]
        public static long MaxFarmAnimalExpressionTime;
        [JsonProperty]
        public static float DefaultExpressionDisplaySeconds;
        [JsonProperty]
        public static float FarmAnimalPlayerSearchDistance;
        [JsonProperty]
        public static float FarmAnimalFollowDistance;
        [JsonProperty]
        public static float FarmAnimalWanderDeviationFactor;
        [JsonProperty]
        public static double FarmAnimalWanderDeviationMaxAngle;
        [JsonProperty]
        public static int FarmAnimalMaxHunger;
        [JsonProperty]
        public static int FarmAnimalMaxHealth;
        [JsonProperty]
        public static int FarmAnimalMaxMood;
        [JsonProperty]
        public static int FarmAnimalMaxAffection;
        [JsonProperty]
        public static int FarmAnimalMaxPoops;
        [JsonProperty]
        public static int FarmAnimalMaxEggs;
        [JsonProperty]
        public static int FarmAnimalMaxMilks;
        [JsonProperty]
        public static int FarmAnimalMaxWools;

        [JsonProperty]
        public static double PetWanderDeviationMaxAngle;
        [JsonProperty]
        public static float PetWanderDeviationFactor;

        [JsonProperty]
        public static float CurrencyPickupGraceTime;

        [JsonProperty]
        public static float DoorOpenDistance;

        [JsonProperty]
        public static double VolumeCurveExponent;

        [JsonProperty]
        public static int ColourPaletteCellWidth;
        [JsonProperty]
        public static int ColourPaletteCellHeight;

        [JsonProperty]
        public static int ActiveChunkHorizontalRadius;
        [JsonProperty]
        public static int ActiveChunkVerticalRadius;

        [JsonProperty]
        public static int DeactivateChunkHorizontalRadius;
        [JsonProperty]
        public static int DeactivateChunkVerticalRadius;

        [JsonProperty]
        public static int EntityIdPersistenceInterval;

        [JsonProperty]
        public static int HeapChunkVerticesCount;
        [JsonProperty]
        public static int ShortLivedHeaps;
        [JsonProperty]
        public static int LongLivedHeaps;
        [JsonProperty]
        public static double LongLivedVertexStorageGrowLimiterSeconds;
        [JsonProperty]
        public static double LongLivedVertexStorageGrowFactor;
        [JsonProperty]
        public static int TouchResolution;

        [JsonProperty]
        public static int LightingBatchChunkFetchLimit;
        [JsonProperty]
        public static int LightingBatchPeakAhead;

        [JsonProperty]
        public static int RecipeReadTime;
        [JsonProperty]
        public static int DefaultRecipeStackSizeLimit;
        [JsonProperty]
        public static int MaxDeliveredItemsPerDay;

        [JsonProperty]
        public static readonly float StarBitsWindowStart;
        [JsonProperty]
        public static readonly float StarBitsWindowEnd;
        /// <summary>
        /// A readonly Vector2I holding 2 to 3 as its two components.
        /// </summary>
        [JsonProperty]
        public static readonly Vector2I StarBitsCountRange;
        [JsonProperty]
        public static readonly double StarBitsSpawnTargetRadius;
        [JsonProperty]
        public static readonly double StarBitsSpawnRadius;
        [JsonProperty]
        public static readonly double StarBitsSpawnHeight;

        [JsonProperty]
        public static long NightTransitionStartDelay;
        [JsonProperty]
        public static long NightTransitionTimeoutDuration;
        [JsonProperty]
        public static long NightTransitionMinimumDuration;

        [JsonProperty]
        public static int LodViewControllerSetPositionCooldown;

        [JsonProperty]
        public static double WeatherSkyColorTransitionSmoothingDuration;

        [JsonProperty]
        public static int DefaultNotificationDisplayTime;
        [JsonProperty]
        public static int MaxDisplayedNotifications;

        [JsonProperty]
        public static int TileLightPreAllocation;

        [JsonProperty]
        public static int ParticleGroups;

        [JsonProperty]
        public static int LocalServerTimeout;

        [JsonProperty]
        public static int DefaultReactionDuration;
        [JsonProperty]
        public static long ChargeGrace;

        [JsonProperty]
        public static string CharGenHeadModel;
        [JsonProperty]
        public static string LoadingModel;

        [JsonProperty]
        public static int ReceivePacketsLimit;

        [JsonProperty]
        public static float DayNightMusicFadeTime;

        [JsonProperty]
        public static bool EnableRepeat;
        [JsonProperty]
        public static double KeyRepeatInitial;
        [JsonProperty]
        public static double KeyRepeatMinimum;
        [JsonProperty]
        public static double KeyRepeatCurve;
        [JsonProperty]
        public static double AnalogAxisThreshold;

        [JsonProperty]
        public static bool GraphicsAutodetected;
        [JsonProperty]
        public static bool LanguageAutodetected;

        [JsonProperty]
        public static double WheelSpeedMax;
        [JsonProperty]
        public static double WheelSpeedMin;

        [JsonProperty]
        public static float ExpediteShippingItemCostPercentage;
        [JsonProperty]
        public static int ExpediteShippingFlatRate;

        [JsonProperty]
        public static int ClothingSlotCount;
        [JsonProperty]
        public static float ClothingItemNormalizedInHandSize;

        [JsonProperty]
        public static double InputTimeStepReferenceMilliseconds;

        /// <summary>
        /// Equals ChunkZeroOffset, 1048576.
        /// </summary>
        [JsonProperty]
        public static int SafeLargeStreamSize;

        [JsonProperty]
        public static int MuteTimeMinutes;

        [JsonProperty]
        public static float InitialMasterVolume;
        [JsonProperty]
        public static float InitialMusicMasterVolume;
        [JsonProperty]
        public static float InitialAmbienceMasterVolume;
        [JsonProperty]
        public static float InitialSoundMasterVolume;
        [JsonProperty]
        public static string UniverseSettingsFile;
        [JsonProperty]
        public static string ServerStateFile;
        [JsonProperty]
        public static string WorldGenStateFile;

        [JsonProperty]
        public static int StructureBorderSmoothDistance;
        [JsonProperty]
        public static int StructureBorderSmoothDistanceJitter;
        [JsonProperty]
        public static int StructureBorderSmoothHeightJitter;

        [JsonProperty]
        public static int PathFlatAreaCheckDistance;
        [JsonProperty]
        public static int WaypointsPerPath;
        [JsonProperty]
        public static float MinimumVillageSpawnDistance;

        [JsonProperty]
        public static string WorldGenFile;
        [JsonProperty]
        public static readonly float MinWorldSize;
        [JsonProperty]
        public static readonly float MaxWorldSize;
        [JsonProperty]
        public static readonly int MinFarmCount;
        [JsonProperty]
        public static readonly int MaxFarmCount;

        [JsonProperty]
        public static double RejumpSuppressionArea;

        [JsonProperty]
        public static int LoadingScreenChunksThreshold;

        [JsonProperty]
        public static string NPCTextColour;
        [JsonProperty]
        public static float VillagerDialogueMinDistance;
        /// <summary>
        /// Derived as 49 from the default minimum distance and not kept in step with later changes
        /// to VillagerDialogueMinDistance.
        /// </summary>
        [JsonProperty]
        public static float VillagerDialogueMinSquaredDistance;
        [JsonProperty]
        public static float VillagerDialogueMaxDistance;

        [JsonProperty]
        public static int MaxConcurrentVillagerQuests;
        [JsonProperty]
        public static int NewQuestsPerDay;

        [JsonProperty]
        public static int TheftPenaltyTimeout;
        [JsonProperty]
        public static int MinTheftLimit;
        [JsonProperty]
        public static int MaxTheftPenalties;
        [JsonProperty]
        public static float TheftBuyPenalty;
        [JsonProperty]
        public static float TheftSellPenalty;

        [JsonProperty]
        public static double ItemDropEntityRadius;
        [JsonProperty]
        public static int ConcurrentResourceRequests;
        [JsonProperty]
        public static float ItemCountOffsetX;
        [JsonProperty]
        public static float ItemCountOffsetY;
        [JsonProperty]
        public static float ItemRenderingScale;
        [JsonProperty]
        public static double DropRepeatTimeMS;

        [JsonProperty]
        public static int DaysPerSeason;

        [JsonProperty]
        public static int ChunkFaceFilterGraceMargin;

        [JsonProperty]
        public static int MaxConversationRepPerDay;
        [JsonProperty]
        public static int MaxGiftRepPerDay;
        [JsonProperty]
        public static int OverriddenMaxGiftRepPerDay;

        [JsonProperty]
        public static float WorldShadowBias;
        [JsonProperty]
        public static float EntityShadowBias;
        /// <summary>
        /// Unlike its neighbours, it carries no JsonProperty attribute. It is assigned 50 in the
        /// static constructor and can be reassigned by any code.
        /// </summary>
        public static int ParticleMaskTickInterval;

        [JsonProperty]
        public static string ControlHintVerbInteract;
        [JsonProperty]
        public static string ControlHintVerbHarvest;
        [JsonProperty]
        public static string ControlHintVerbThrow;
        [JsonProperty]
        public static string ControlHintVerbUse;
        [JsonProperty]
        public static string ControlHintVerbDock;
        [JsonProperty]
        public static string ControlHintVerbRedock;
        [JsonProperty]
        public static string ControlHintVerbUnDock;
        [JsonProperty]
        public static string ControlHintVerbRotate;
        [JsonProperty]
        public static string ControlHintVerbCharge;
        [JsonProperty]
        public static string ControlHintVerbCancel;
        [JsonProperty]
        public static string ControlHintVerbDrink;
        [JsonProperty]
        public static string ControlHintVerbEat;
        [JsonProperty]
        public static string ControlHintVerbMemorise;
        [JsonProperty]
        public static string ControlHintOpen;
        [JsonProperty]
        public static string ControlHintVerbStop;
        [JsonProperty]
        public static string ControlHintVerbManualRestart;

        [JsonProperty]
        public static double NpcPlayerWalkingSpeedBoostRate;
        [JsonProperty]
        public static double NpcPlayerSpeedBoostArea;
        [JsonProperty]
        public static double NpcDestinationSlowDownDistance;
        [JsonProperty]
        public static double NpcKeepPlayerInSightMaxDistance;
        [JsonProperty]
        public static double NpcDestinationSlowDownByDistance;
        [JsonProperty]
        public static double NpcMinStoppingDistance;
        [JsonProperty]
        public static double NpcSlowDownRate;
        [JsonProperty]
        public static float NpcPushForce;
        [JsonProperty]
        public static float NpcPushForceResisted;

        [JsonProperty]
        public static long AvatarHistoryOffset;
        [JsonProperty]
        public static string ImportExportFileExtension;
        [JsonProperty]
        public static long SynchronousWaitTimeout;
        [JsonProperty]
        public static float ParticleEmissivePreScale;

        [JsonProperty]
        public static float ParticleMinScale;

        [JsonProperty]
        public static double LodViewRemovalDelayMillis;

        [JsonProperty]
        public static int TilePlaceItemLingerTimeoutMillis;
        [JsonProperty]
        public static float TilePlaceItemInhandDefaultScale;

        [JsonProperty]
        public static bool ShowConsole;
        [JsonProperty]
        public static bool ShowConsoleClient;
        [JsonProperty]
        public static double FishingTimeout;
        [JsonProperty]
        public static bool ShowParticles;
        [JsonProperty]
        public static bool ErrorSoundsMuted;
        [JsonProperty]
        public static int BehaviourLoopLimit;
        [JsonProperty]
        public static int UniverseLoopLimit;
        [JsonProperty]
        public static int BehaviorLoopTimeoutMS;
        [JsonProperty]
        public static int UniverseLoopTimeoutMS;

        [JsonProperty]
        public static int ChunkPendingUploadBudget;
        [JsonProperty]
        public static int GpuFlushLimitMS;
        [JsonProperty]
        public static int MaxLongLivedVertexFlushesPerFrame;
        [JsonProperty]
        public static int GpuFlushLimitDivider;
        [JsonProperty]
        public static int LongLiveVertexStorageBackingLiveCount;

        [JsonProperty]
        public static float OffmapResetPhase;
        [JsonProperty]
        public static float HintSleepyPhase;
        [JsonProperty]
        public static float FaintPhase;
        [JsonProperty]
        public static float TransitionPhase;
        [JsonProperty]
        public static float DawnPhase;
        [JsonProperty]
        public static float MiddayPhase;
        [JsonProperty]
        public static float SundownPhase;
        [JsonProperty]
        public static float VillagerHomePhase;
        [JsonProperty]
        public static float WakeUpTimePhase;
        /// <summary>
        /// These two are offsets above WakeUpTimePhase, 0.251 and 0.26 by default.
        /// </summary>
        [JsonProperty]
        public static float WakeUpTimePhaseTimeStopped;
        [JsonProperty]
        public static float WakeUpTimePhaseFaint;
        [JsonProperty]
        public static float EarliestSleepTime;
        [JsonProperty]
        public static float ExhaustionTime;
        [JsonProperty]
        public static int SleepTransitionTimeSkipDelayMilliseconds;

        [JsonProperty]
        public static double GrowTimeValueMult;
        [JsonProperty]
        public static double GrowTimeValueMultRegrow;
        [JsonProperty]
        public static double GrowTimeValueMultRegrowDropPerSeason;
        [JsonProperty]
        public static double TreeBushFactor;
        [JsonProperty]
        public static double RecipePriceMultiplier;
        [JsonProperty]
        public static double PriceIncreasePerStage;

        [JsonProperty]
        public static string BaldHairAccessoryCode;
        [JsonProperty]
        public static float VillagerMaxTeleportHeight;

        [JsonProperty]
        public static long DialogueFinishDelay;

        [JsonProperty]
        public static int ServerListFilterChangeDelay;

        [JsonProperty]
        public static int SteamNetworkIdleTimeout;

        [JsonProperty]
        public static double MaxPingBeforeWarning;
        [JsonProperty]
        public static long CongestedTimeBeforeWarning;
        [JsonProperty]
        public static long PacketTimeBeforeWarning;
        [JsonProperty]
        public static long LagNotifHideAtLeastFor;
        [JsonProperty]
        public static long LagNotifShowAtLeastFor;
        [JsonProperty]
        public static long LagNotifRefreshInterval;
        [JsonProperty]
        public static long BadConnectionPrompt;

        [JsonProperty]
        public static float ChatSpeed;
        [JsonProperty]
        public static int BaseChatSpeed;

        [JsonProperty]
        public static int ChunkEntitiesPersistenceInterval;

        [JsonProperty]
        public static int MailsPerPage;
        [JsonProperty]
        public static int MaxItemsPerMail;

        [JsonProperty]
        public static int VorlenSpawnChancePercent;
        [JsonProperty]
        public static int DefaultMuseumPointsPerCollectable;
        [JsonProperty]
        public static int MinDaysBeforeCuratorAvailable;

        [JsonProperty]
        public static int TractorFossilSpawnChancePercent;

        [JsonProperty]
        public static int SweepLoopsPerMultiSweepablePass;

        [JsonProperty]
        public static string DialogueItemTag;

        [JsonProperty]
        public static string ValidationCheckBodyType;

        [JsonProperty]
        public static string DialoguePlayerVariableTag;

        [JsonProperty]
        public static double SecondsPerStoreBundleConfig;

        [JsonProperty]
        public static long DialogueTimeout;
        [JsonProperty]
        public static long DialogueProgressHintDelay;

        [JsonProperty]
        public static bool SlidersEnabled;
        [JsonProperty]
        public static bool ForceDisableSliders;
        [JsonProperty]
        public static float ContrastModifier;
        [JsonProperty]
        public static float BrightnessModifier;
        [JsonProperty]
        public static float GammaModifier;
        [JsonProperty]
        public static float SaturationModifier;
        /// <summary>
        /// Unlike its neighbours, it carries no JsonProperty attribute, and it starts false.
        /// </summary>
        public static bool ColorCorrectionActive;
        [JsonProperty]
        public static int MouseSmoothingFactor;

        [JsonProperty]
        public static int MaxConcurrentRandomVillagerVisitors;

        [JsonProperty]
        public static float TotemAwayFromTownDistance;

        /// <summary>
        /// The only field here with a lower-case name.
        /// </summary>
        [JsonProperty]
        public static bool advancedCameraMode;

        [JsonProperty]
        public static int AutoPickupItemDelay;
        [JsonProperty]
        public static float AutoPickupItemRadius;
        [JsonProperty]
        public static long EffectTriggerGrace;

        [JsonProperty]
        public static float SignTextAngleOffset;

        [JsonProperty]
        public static float JoystickTriggerThreshold;

        [JsonProperty]
        public static float ItemEntityBaseRenderScale;

        [JsonProperty]
        public static bool DornenorNetEnabled;

        [JsonProperty]
        public static int DefaultMaxToolCharge;
        [JsonProperty]
        public static int DefaultToolStrength;
        [JsonProperty]
        public static string PreferredDornenorNetRelay;

        [JsonProperty]
        public static string PlaceHolderItemBuilderCode;

        [JsonProperty]
        public static float BaseRendererRadius;

        [JsonProperty]
        public static long ChunkFadeInDuration;
        [JsonProperty]
        public static long ChunkCrossFadeDuration;

        [JsonProperty]
        public static int MaxGrowthStageBranchLength;

        [JsonProperty]
        public static float ResolutionScaling;
        [JsonProperty]
        public static bool WindowedResolutionScaling;

        [JsonProperty]
        public static double DefaultThrowStrength;

        [JsonProperty]
        public static string SleepyNotification;
        [JsonProperty]
        public static string ExhaustedNotification;
        [JsonProperty]
        public static string ReturnedHomeNotification;
        [JsonProperty]
        public static string ReturnedHomeFailedNotification;

        [JsonProperty]
        public static int OptionsVersion;
        [JsonProperty]
        public static DateTime OptionsResetDate;
        [JsonProperty]
        public static int OptionsMinDifferenceForReset;
        [JsonProperty]
        public static int FetchChunksMaxChunkRequests;
        [JsonProperty]
        public static Vector3D MouthOffsetFromHead;
        [JsonProperty]
        public static double MouthVectorMultFromHead;

        [JsonProperty]
        public static bool LodWorkerDisabled;

        [JsonProperty]
        public static string ManifestFileExtension;

        [JsonProperty]
        public static long TimeBeforeExitingSwimmingWhenFloating;

        [JsonProperty]
        public static bool RenderCollisionShapes;

        [JsonProperty]
        public static double MixedSeedDivisionMultiplier;
        [JsonProperty]
        public static double MixedSeedSubtractionMultiplier;

        /// <summary>
        /// 1,750,000 timesteps, 1.75 seconds.
        /// </summary>
        [JsonProperty]
        public static long PetFollowBoredTimeout;
        [JsonProperty]
        public static float PetFollowMinFollowDistance;
        [JsonProperty]
        public static float PetFollowStopDistance;
        [JsonProperty]
        public static float PetRandomFollowMaxDistance;

        [JsonProperty]
        public static int FirstPossibleVillagerArrivalDay;
        /// <summary>
        /// Starts at 0.5, which is WakeUpTimePhase plus 0.25 as computed during construction.
        /// </summary>
        [JsonProperty]
        public static float PostmanLeavePhase;
    }
}
