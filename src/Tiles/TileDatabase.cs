using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Behaviour;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Tiles.TileComponents;
using Dornenor.Translation;
using Dornenor.Utilities;
using Dornenor.Voxel;

namespace Dornenor.Tiles
{
    public sealed class TileDatabase : IDisposable
    {
        /// <summary>
        /// Keyed by each builder's Kind; Add throws if two builders report the same kind.
        /// </summary>
        private readonly Dictionary<string, ITileConfigurationBuilder> _configurationBuilders = new Dictionary<string, ITileConfigurationBuilder>();
        /// <summary>
        /// Keyed by tile code; emptied and refilled on each Initialize.
        /// </summary>
        private readonly Dictionary<string, TileConfiguration> _definitions = new Dictionary<string, TileConfiguration>();
        private readonly bool _client;

        /// <summary>
        /// Index-to-code pairs read from the stored mapping or taken from the active mapping; used
        /// to detect an index changing meaning and to produce the file contents.
        /// </summary>
        private readonly UInt32Map<string> _storedMapping = new UInt32Map<string>();

        private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();
        /// <summary>
        /// Built by LoadDefinitions and null before it, so GetTileForTotem needs Initialize to have
        /// run.
        /// </summary>
        private Dictionary<string, TileConfiguration> _totemTiles;
        /// <summary>
        /// 256 entries, one per 8-bit occupancy pattern of a 2x2x2 cell block.
        /// </summary>
        private readonly uint[] _significantTilesMask;

        public TileDatabase(bool client)
        {
            _client = client;

            // Every builder Loader finds is registered; a second builder with the same kind makes
            // Dictionary.Add throw.
            foreach (var builder in Loader.Instance<ITileConfigurationBuilder>())
            {
                _configurationBuilders.Add(builder.Kind, builder);
            }

            // BITMASK FUNCTIONS
            Func<int, int, int, int> mask = (x, y, z) => 1 << (x + (z << 1) + (y << 2));
            // mask gives cell (x,y,z) of the block the bit x + 2z + 4y, e.g. (1,0,1) is bit 3,
            // value 8; bitAccess tests that bit in a pattern.
            Func<int, int, int, int, bool> bitAccess = (m, x, y, z) => (m & mask(x, y, z)) != 0;

            // SIGNIFICANT TILES
            _significantTilesMask = new uint[0x100];
            // For each pattern, a set cell's bit is cleared when its three neighbours inside the
            // block (x flipped, y flipped, z flipped) are all set too. Example: 0xFF has every
            // cell enclosed, so the entry is 0; 0x0F fills only the y=0 layer, every y-neighbour
            // is empty, so the entry stays 0x0F.
            for (var lm = 0; lm < 0x100; ++lm)
            {
                var mask_part = lm;
                for (var z = 0; z < 2; ++z)
                {
                    for (var y = 0; y < 2; ++y)
                    {
                        for (var x = 0; x < 2; ++x)
                        {
                            if (bitAccess(lm, x, y, z) && bitAccess(lm, 1 - x, y, z)
                                && bitAccess(lm, x, 1 - y, z) && bitAccess(lm, x, y, 1 - z))
                            {
                                // Tests read lm, the untouched input, so clearing one cell never
                                // changes another cell's test; XOR here only clears, since the bit
                                // is known to be set.
                                mask_part ^= mask(x, y, z);
                            }
                        }
                    }
                }
                _significantTilesMask[lm] = (uint)mask_part;
            }
        }

        /// <summary>
        /// Disposes and removes the definitions only; the arrays already published to GameContext
        /// are left in place.
        /// </summary>
        public void Dispose()
        {
            if (_definitions != null)
            {
                foreach (var def in _definitions)
                {
                    def.Value.Dispose();
                }
                _definitions.Clear();
            }
        }

        private void LoadDefinitions(bool revalidate, bool disposeDrawables, bool storeBundle)
        {
            var bundleNames = GameContext.AssetBundleManager.FindByExtension(".tile");

            // Bundles are parsed through GameContext.Worker; any failure is rethrown as
            // ContentBuildException naming the bundle.
            var defs = GameContext.Worker.Foreach(bundleNames, entryCapture =>
            {
                try
                {
                    return new TileConfiguration(entryCapture, storeBundle, true, disposeDrawables);
                }
                catch (Exception ex)
                {
                    throw new ContentBuildException("Exception while processing tile: ", entryCapture, ex);
                }
            }, 0, true);

            foreach (var def in defs)
            {
                TileConfiguration previousDefinition;
                // A code defined twice aborts loading, naming both source bundles.
                if (_definitions.TryGetValue(def.Code, out previousDefinition) && previousDefinition != null)
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Duplicate tile Code {0} found in {1} and {2}", def.Code, def.Source, previousDefinition.Source));
                }
                _definitions.Add(def.Code, def);
            }

            TileConfiguration skyConfig;
            // The sky tile must exist: it fills unmapped ids and stands in for stored codes that
            // no longer exist.
            if (!_definitions.TryGetValue("dornenor.tile.Sky", out skyConfig))
            {
                throw new Exception("Required TileDefintion 'dornenor.tile.Sky' not found.");
            }

            foreach (var configuration in _definitions.Values)
            {
                GameContext.CategoryDatabase.AddCategories(configuration.Categories);

                configuration.CompoundStandin = configuration.CompoundStandinCodes.Select(x =>
                {
                    if (x.Value == "")
                    {
                        return configuration;
                    }
                    return _definitions[x.Value];
                }).ToArray();
            }

            // Rebuilt on every load; a totem code may be claimed by one tile only, and a second
            // claim throws naming both tiles.
            _totemTiles = new Dictionary<string, TileConfiguration>();

            foreach (var config in _definitions)
            {
                var totem = config.Value.Components.GetOrDefault<TotemComponent>();
                if (totem != null)
                {
                    TileConfiguration existing;
                    if (_totemTiles.TryGetValue(totem.TotemCode, out existing))
                    {
                        throw new Exception("Totem tile conflict for totem: " + totem.TotemCode + " tile: " + config.Value.Code + " and tile: " + existing.Code);
                    }
                    _totemTiles.Add(totem.TotemCode, config.Value);
                }
            }

            // Both passes look up other definitions by code, so they need the full set loaded
            // above.
            ResolveAutoTileRefrences();
            ResolveSeasonalAliasInheritedValues();

            // Only the non-client side assigns and persists ids; the client clears its stored
            // pairs and the published arrays.
            if (!_client)
            {
                BuildTileMapping(revalidate);
            }
            else
            {
                _storedMapping.Clear();
                GameContext.TileMapping = null;
                GameContext.SolidTileMapping = null;
            }
            SanityCheck();
        }

        /// <summary>
        /// For tiles with a state kind, looks up the state definition and, when custom voxels are
        /// set, checks that every voxel layer name is a bone of the tile's animation.
        /// </summary>
        public void CheckTileStates()
        {
            foreach (var configPair in _definitions)
            {
                if (configPair.Value.TileStateKind.IsNullOrEmpty()) continue;

                var stateDefinition = configPair.Value;
                // Only the lookup matters here; its result is not kept.
                GameContext.TileStateDatabase.Get(stateDefinition.TileStateKind);
                if (!configPair.Value.CustomRenderVoxels.IsNullOrEmpty())
                {
                    var cacheFile = new CacheFile(configPair.Value.CustomRenderVoxels, Versions.VoxelDrawableVersion);
                    Dictionary<string, Drawable> drawable = null;
                    // A stale or missing cache is cleared and the voxels are loaded now; with a
                    // valid cache they are loaded below only when an animation needs them.
                    if (!cacheFile.IsValid())
                    {
                        cacheFile.Clear();
                        drawable = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, configPair.Value.CustomRenderVoxels);
                    }

                    if (!configPair.Value.Animation.IsNullOrEmpty())
                    {
                        if (drawable == null)
                            drawable = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, configPair.Value.CustomRenderVoxels);
                        var boneDef = GameContext.AnimationDatabase.GetBoneDefinition(configPair.Value.Animation);
                        var query = boneDef.CreateQuery();
                        query.Update();
                        // Every layer must name a bone in the animation's query, otherwise loading
                        // stops with the tile code and layer name.
                        foreach (var piece in drawable)
                        {
                            if (!query.HasBone(piece.Key))
                            {
                                throw new Exception("Unrecognized layer: " + piece.Key + " in tile: " + configPair.Value.Code + ". Missing from CustomRendererVoxels and required by the Animation.");
                            }
                        }
                    }

                    // Drawables loaded only for this check are disposed at once.
                    if (drawable != null)
                    {
                        foreach (var piece in drawable) piece.Value.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to each definition's own Validate; the first exception stops the loop.
        /// </summary>
        public void Validate()
        {
            foreach (var definition in _definitions)
            {
                definition.Value.Validate();
            }
        }

        /// <summary>
        /// Errors are rethrown with the tile code prefixed, keeping the original as inner
        /// exception.
        /// </summary>
        private void ResolveAutoTileRefrences()
        {
            foreach (var pair in _definitions)
            {
                if (pair.Value.AutoTiles != null)
                {
                    try
                    {
                        pair.Value.AutoTiles.Resolve(pair.Value, _definitions);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Autotile error in tile: " + pair.Value.Code + " " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Each tile with seasonal variants takes content from all four variant configurations,
        /// which are resolved here and throw on an unknown code.
        /// </summary>
        private void ResolveSeasonalAliasInheritedValues()
        {
            foreach (var pair in _definitions)
            {
                var seasonalAlias = pair.Value.Components.GetOrDefault<SeasonVariantsTileComponent>();
                if (seasonalAlias != null)
                {
                    pair.Value.ResolveSeasonalContent(seasonalAlias.GetSeasonalTileConfigs());
                }
            }
        }

        /// <summary>
        /// Sky must be open and not solid, and dirt solid and not open; anything else throws.
        /// </summary>
        private void SanityCheck()
        {
            var skyTile = GetTileConfiguration(Constants.SkyCode);
            var dirtTile = GetTileConfiguration(Constants.DirtCode);
            if (!skyTile.Open || skyTile.Solid) throw new Exception("Assertion failed, Sky tile is solid.");
            if (dirtTile.Open || !dirtTile.Solid) throw new Exception("Assertion failed, Dirt tile is not solid.");
        }

        /// <summary>
        /// Gives every tile a nonzero numeric id: ids set by the definitions first, then ids from
        /// the stored file, then fresh ids above the current maximum. The file is rewritten when it
        /// was absent or a fresh id was handed out.
        /// </summary>
        private void BuildTileMapping(bool revalidate)
        {
            var allDefinitions = new List<TileConfiguration>(_definitions.Values);
            // Ordinal code order makes fresh id assignment repeatable for the same set of codes.
            allDefinitions.Sort((left, right) => string.Compare(left.Code, right.Code, StringComparison.Ordinal));

            var mapping = new UInt32Map<TileConfiguration>();
            foreach (var definition in allDefinitions)
            {
                // Mapping 0 means "no id yet"; ids already on the definitions are claimed first
                // and must not collide.
                if (definition.Mapping != 0)
                {
                    if (mapping.ContainsKey(definition.Mapping))
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture, "Material id collision between {0} and {1}", mapping[definition.Mapping].Code, definition.Code));
                    }
                    mapping[definition.Mapping] = definition;
                }
            }

            // The working file lives in the local content directory; on first run a copy in the
            // root directory seeds it, and FileCopy is told not to overwrite.
            var remoteMappingPath = GameContext.ContentLoader.LocalContentDirectory + "tilesmapping.db";
            var localMappingPath = GameContext.ContentLoader.RootDirectory + "tilesmapping.db";
            if (!PathFacade.FileExists(remoteMappingPath) && PathFacade.FileExists(localMappingPath))
            {
                PathFacade.FileCopy(localMappingPath, remoteMappingPath, false);
            }

            var dirty = false;
            if (PathFacade.FileExists(remoteMappingPath))
            {
                Blob configBlob;
                using (var stream = AtomicFile.ReadStream(remoteMappingPath, true))
                {
                    configBlob = BlobAllocator.Blob(true);
                    configBlob.LoadJsonStream(stream);
                }
                _storedMapping.Clear();
                // Loads the stored pairs; this also resets every non-fixed Mapping to 0 first, so
                // only fixed ids and ids named in the file remain set.
                InnerApplyTileMappingConfig(mapping, configBlob);
                Blob.Deallocate(ref configBlob);
            }
            else
            {
                dirty = true;
            }

            // The next fresh id is one past the highest id in use, and at least 1: keys {1, 5, 9}
            // give 10 in any enumeration order, and an empty map gives 1.
            var mappingId = (uint)1;
            foreach (var key in mapping)
            {
                if (key.Key < mappingId) continue;
                mappingId = key.Key + 1;
            }

            // Tiles still at 0 receive consecutive fresh ids in code order, e.g. 10, 11, 12, and
            // force a rewrite of the file.
            foreach (var definition in allDefinitions)
            {
                if (definition.Mapping != 0) continue;

                definition.Mapping = mappingId;
                mapping[mappingId] = definition;
                dirty = true;
                mappingId++;
            }

            // Sky fills every index the mapping leaves empty.
            InnerApplyMappingToTileMapping(mapping, GetTileConfiguration("dornenor.tile.Sky"));

            // The saved contents come from _storedMapping, which InnerApplyMappingToTileMapping
            // has just extended with the new ids; AtomicFile writes them from an in-memory JSON
            // copy.
            if (dirty)
            {
                Logger.WriteLine("Tile mappings updated.");
                var config = TileMappingConfig();
                using (var stream = new System.IO.MemoryStream())
                {
                    config.SaveJsonStream(stream);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    AtomicFile.WriteStream(remoteMappingPath, stream);
                }
            }
        }

        public CornerBuilder CreateCornerBuilder()
        {
            return new CornerBuilder();
        }

        /// <summary>
        /// Throws UnknownTileCodeException for an unknown code and ObjectDisposedException for a
        /// disposed definition.
        /// </summary>
        public TileConfiguration GetTileConfiguration(string tileCode)
        {
            TileConfiguration config;
            if (!_definitions.TryGetValue(tileCode, out config))
            {
                throw new UnknownTileCodeException(string.Format(CultureInfo.InvariantCulture, "Unknown tile code: {0}", tileCode));
            }

            if (config.Disposed)
            {
                throw new ObjectDisposedException("TileConfiguration");
            }

            return config;
        }

        /// <summary>
        /// An unknown code returns false instead of throwing, but a disposed definition still
        /// throws.
        /// </summary>
        public bool TryGetTileConfiguration(string tileCode, out TileConfiguration config)
        {
            if (!_definitions.TryGetValue(tileCode, out config))
            {
                return false;
            }

            if (config.Disposed)
            {
                throw new ObjectDisposedException("TileConfiguration");
            }

            return true;
        }

        /// <summary>
        /// Unknown kinds throw; builders come from the set registered in the constructor.
        /// </summary>
        public ITileConfigurationBuilder GetTileConfigurationBuilder(string tileKind)
        {
            ITileConfigurationBuilder builder;
            if (!_configurationBuilders.TryGetValue(tileKind, out builder))
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Unknown tile kind: {0}", tileKind));
            }
            return builder;
        }

        /// <summary>
        /// Can be called repeatedly: old definitions are disposed before reloading, and the mapping
        /// is then checked.
        /// </summary>
        public void Initialize(bool revalidate, bool disposeDrawables, bool storeBundle)
        {
            foreach (var definition in _definitions)
            {
                definition.Value.Dispose();
            }
            _definitions.Clear();

            LoadDefinitions(revalidate, disposeDrawables, storeBundle);

            ValidateMapping();
        }

        /// <summary>
        /// Checks both directions: each definition sits at its own id in TileMapping, and each
        /// slot's tile maps back to that tile's own slot. Fallback slots hold sky, so sky's id must
        /// index sky.
        /// </summary>
        private void ValidateMapping()
        {
            // #optimization
            if (_client) { return; }
            foreach (var pair in _definitions)
            {
                if ((GameContext.TileMapping[(int)pair.Value.Mapping].V != pair.Value))
                {
                    throw new Exception("Invalid TileMapping");
                }
            }

            // Example: if slot 40 holds sky with Mapping 3, slot 3 must hold a tile whose Mapping
            // is 3.
            for (var i = 0; i < GameContext.TileMapping.Length; i++)
            {
                var mapped = GameContext.TileMapping[i].V.Mapping;
                if (GameContext.TileMapping[mapped].V.Mapping != mapped)
                {
                    throw new Exception("Invalid TileMapping");
                }
            }
        }

        /// <summary>
        /// key must be below 256; larger values throw IndexOutOfRangeException.
        /// </summary>
        public uint SignificantTilesMask(uint key)
        {
            return _significantTilesMask[key];
        }

        /// <summary>
        /// Writes _storedMapping as a "mapping" list of {idx, tile} entries sorted by index, the
        /// shape InnerApplyTileMappingConfig reads.
        /// </summary>
        public Blob TileMappingConfig()
        {
            var root = BlobAllocator.Blob(true);
            var materialMapping = _storedMapping.ToList();
            materialMapping.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var pair in materialMapping)
            {
                var entry = BlobAllocator.ListEntry();
                var config = entry.Blob();
                config.SetLong("idx", pair.Key);
                config.SetString("tile", pair.Value);
                root.FetchList("mapping").Add(entry);
            }
            return root;
        }

        /// <summary>
        /// Installs a mapping from a blob of that shape: its pairs replace _storedMapping and set
        /// ids on non-fixed tiles, unknown codes map to sky, and the result is published and
        /// checked. Tiles the blob does not name keep Mapping 0, since no fresh ids are handed out
        /// here.
        /// </summary>
        public void ApplyTileMappingConfig(Blob config)
        {
            var mapping = new UInt32Map<TileConfiguration>();
            InnerApplyTileMappingConfig(mapping, config);
            InnerApplyMappingToTileMapping(mapping, GetTileConfiguration("dornenor.tile.Sky"));
            ValidateMapping();
        }

        /// <summary>
        /// Turns an id-to-tile map into the 65536-slot array published as GameContext.TileMapping,
        /// and records the result in _storedMapping.
        /// </summary>
        private void InnerApplyMappingToTileMapping(UInt32Map<TileConfiguration> mapping, TileConfiguration fallback)
        {
            if (fallback == null) throw new NullReferenceException("fallback");
            // Index 0 is skipped, and when one code appears under several ids only the smallest is
            // kept, e.g. sky at 3 and 7 (stored codes that no longer exist map to sky) keeps 3.
            var smallest = new Dictionary<string, uint>();
            var tileConfigByName = new Dictionary<string, TileConfiguration>();
            foreach (var pair in mapping)
            {
                if (pair.Key == 0) continue;
                tileConfigByName[pair.Value.Code] = pair.Value;
                if (smallest.ContainsKey(pair.Value.Code))
                {
                    if (pair.Key < smallest[pair.Value.Code])
                    {
                        smallest[pair.Value.Code] = pair.Key;
                    }
                }
                else
                {
                    smallest[pair.Value.Code] = pair.Key;
                }
            }
            // The map is rebuilt from the kept ids only, so it holds one id per code.
            mapping.Clear();
            foreach (var pair in smallest)
            {
                // The kept id must equal the tile's own Mapping, except that a Mapping of 1 is
                // accepted.
                if (tileConfigByName[pair.Key].Mapping != pair.Value) {
                    if (tileConfigByName[pair.Key].Mapping != 1)
                        throw new Exception("For " + pair.Key + ", expected " + pair.Value.ToString(CultureInfo.InvariantCulture) + ", got " + tileConfigByName[pair.Key].Mapping.ToString(CultureInfo.InvariantCulture));
                }
                mapping.Add(pair.Value, tileConfigByName[pair.Key]);
            }
            // One slot per 16-bit id; ids must be at most 65535.
            var tileMapping = new TileConfigurationHolder[UInt16.MaxValue + 1];
            foreach (var pair in mapping)
            {
                tileMapping[(int)pair.Key] = new TileConfigurationHolder(pair.Value);
            }

            // Unfilled slots, including 0 and dropped duplicate ids, point to the fallback.
            for (var i = 0; i < tileMapping.Length; i++)
            {
                if (tileMapping[i].V == null)
                {
                    tileMapping[i] = new TileConfigurationHolder(fallback);
                }
            }

            // A slot already in _storedMapping must still show that code unless it now shows the
            // fallback; other slots are recorded. Slots showing the fallback's code, including the
            // fallback tile's own id, are not added.
            for (uint i = 0; i < tileMapping.Length; i++)
            {
                string code;
                if (_storedMapping.TryGetValue(i, out code))
                {
                    if (tileMapping[i].V.Code != fallback.Code)
                        if (tileMapping[i].V.Code != code)
                        {
                            throw new Exception(string.Format(CultureInfo.InvariantCulture, "Stored mapping mismatch, configured: {0} active: {1}", code, tileMapping[i].V.Code));
                        }
                }
                else
                {
                    if (tileMapping[i].V.Code != fallback.Code)
                        _storedMapping.Add(i, tileMapping[i].V.Code);
                }
            }

            GameContext.TileMapping = tileMapping;
            // SolidTileMapping mirrors each slot's Solid flag, indexed by the same id.
            var solid = new bool[tileMapping.Length];
            for (var i = 0; i < tileMapping.Length; i++) solid[i] = tileMapping[i].V.Solid;
            GameContext.SolidTileMapping = solid;
        }

        /// <summary>
        /// Reads {idx, tile} pairs into both mapping and _storedMapping and sets tile ids from
        /// them.
        /// </summary>
        private void InnerApplyTileMappingConfig(UInt32Map<TileConfiguration> mapping, Blob config)
        {
            // Non-fixed ids are reset so that afterwards only fixed ids and ids read here are set.
            foreach (var pair in _definitions)
            {
                if (!pair.Value.FixedMapping)
                {
                    pair.Value.Mapping = 0;
                }
            }

            _storedMapping.Clear();

            TileConfiguration skyConfig;
            if (!_definitions.TryGetValue("dornenor.tile.Sky", out skyConfig))
            {
                throw new Exception("Required TileDefintion 'dornenor.tile.Sky' not found.");
            }

            var missingCount = 0;
            foreach (var entry in config.GetList("mapping"))
            {
                var pair = entry.Blob();
                // idx is read as a long and cast to uint, so values outside that range wrap.
                var matIdx = (uint)pair.GetLong("idx");
                var key = pair.GetString("tile");

                // Each index may appear once in the blob.
                if (_storedMapping.ContainsKey(matIdx))
                {
                    throw new Exception("Duplicate stored mapping for tileIdx: " + matIdx + " tile:" + key);
                }
                _storedMapping.Add(matIdx, key);

                TileConfiguration foundConfig;
                // An index already taken, e.g. by a fixed id, must name the same code; a match
                // needs no further work.
                if (mapping.TryGetValue(matIdx, out foundConfig))
                {
                    if (foundConfig.Code != key)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture, "Material id collision between mapping {0} and {1} for index {2}", foundConfig.Code, key, matIdx.ToString(CultureInfo.InvariantCulture)));
                    }
                    continue;
                }

                TileConfiguration def;
                // An unknown code keeps its index reserved by pointing it to sky; it is logged
                // individually under a debugger, otherwise counted and reported once at the end.
                if (!_definitions.TryGetValue(key, out def))
                {
                    if (Debug.IsDebuggerAttached)
                    {
                        Logger.WriteLine(string.Format(CultureInfo.InvariantCulture, "Stored tile id mapping references unknown key {0} for index {1}", key, matIdx.ToString(CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        ++missingCount;
                    }
                    mapping.Add(matIdx, skyConfig);
                    continue;
                }

                mapping.Add(matIdx, def);
                // A tile that already has an id (fixed, or set by an earlier entry) keeps it; the
                // extra index still points to it in mapping.
                if (def.Mapping == 0)
                {
                    def.Mapping = matIdx;
                }
            }

            if (missingCount > 0)
            {
                Logger.WriteLine("Stored tile id mapping references contained " + missingCount + " missing tile ids.");
            }
        }

        /// <summary>
        /// Returns the dictionary's live values view, not a copy, so it reflects later reloads.
        /// </summary>
        public IEnumerable<TileConfiguration> AllMaterials()
        {
            return _definitions.Values;
        }

        public List<TileConfiguration> GetAllTileConfigurationsWithCategory(string category)
        {
            return _definitions.Values.Where(x => x.Categories.Contains(category)).ToList();
        }

        /// <summary>
        /// A tile must carry every requested category; with onlyMarketSearchable it must also have
        /// a pricing component that appears in the catalogue and is buyable.
        /// </summary>
        public List<TileConfiguration> GetAllTileConfigurationsWithCategories(IEnumerable<string> categories, bool onlyMarketSearchable)
        {
            return _definitions.Values.Where(x =>
                {
                    if (!x.Categories.IsSupersetOf(categories)) return false;
                    if (!onlyMarketSearchable) return true;
                    if (!x.Components.Contains<PricingComponent>()) return false;
                    var pricingComponent = x.Components.Get<PricingComponent>();
                    return pricingComponent.AppearsInCatalogue && pricingComponent.Buyable;
                }
            ).ToList();
        }

        public TileConfiguration GetTileForTotem(string totem)
        {
            TileConfiguration config;
            if (!_totemTiles.TryGetValue(totem, out config))
            {
                throw new Exception("There is no tile for the totem: " + totem);
            }
            return config;
        }

        /// <summary>
        /// Appends a freshly spawned placer item to outList for each tile that passes every filter,
        /// in dictionary order. Only tiles with an item configuration count, and unsearchable ones
        /// only when ignoreSearchable is set.
        /// </summary>
        public void SearchByFilter(List<Item> outList,
            HashSet<string> categoryFilter,
            HashSet<string> colorFilter,
            HashSet<string> textFilter,
            TranslationMapper catMap,
            bool ignoreSearchable,
            bool buyableOnly,
            bool unlocksOnly,
            bool luckyBox)
        {
            var db = ClientContext.LanguageDatabase;

            foreach (var configPair in _definitions)
            {
                var config = configPair.Value;

                if (config.ItemConfiguration == null)
                {
                    continue;
                }

                if (!config.Searchable && !ignoreSearchable)
                {
                    continue;
                }

                // Categories are any-of and case-sensitive: one match is enough.
                if (categoryFilter.Count > 0)
                {
                    var matched = false;
                    foreach (var cat in categoryFilter)
                    {
                        if (!config.Categories.Contains(cat)) continue;
                        matched = true;
                        break;
                    }
                    if (!matched)
                    {
                        continue;
                    }
                }

                // Colours are all-of and case-insensitive: every colour must be among the tile's
                // categories.
                if (colorFilter.Count > 0)
                {
                    var colorMissing = false;
                    foreach (var color in colorFilter)
                    {
                        if (!config.Categories.Contains(color, StringComparer.OrdinalIgnoreCase))
                        {
                            colorMissing = true;
                            break;
                        }
                    }
                    if (colorMissing)
                    {
                        continue;
                    }
                }

                if (unlocksOnly && !ClientContext.UnlockDatabase.Contains(config.Code))
                {
                    continue;
                }

                // The text filter checks categories through catMap and the name translated with
                // the client language database.
                if (textFilter.Count > 0 && !_textMatcher.Match(textFilter, config.Categories, catMap, config.GetTranslatedName(db)))
                {
                    continue;
                }

                // The temporary blob is released right after spawning; buyableOnly and luckyBox
                // are applied by the spawned item, and a rejected item is not added.
                var blob = BlobAllocator.Blob(true);
                blob.SetString("kind", "dornenor.item.Placer");
                blob.SetString("tile", config.Code);
                var item = GameContext.ItemDatabase.SpawnItem(blob, null);
                Blob.Deallocate(ref blob);

                if (!item.IncludeInFilter(buyableOnly, luckyBox))
                {
                    continue;
                }

                outList.Add(item);
            }
        }

        /// <summary>
        /// Copies each seasonal tile's content from its variant for the given season, changing the
        /// shared definitions in place; a season outside 0..3 throws ArgumentException.
        /// </summary>
        public void UpdateBasedOnSeasons(int season)
        {
            foreach (var pair in _definitions)
            {
                var seasonalVariant = pair.Value.Components.GetOrDefault<SeasonVariantsTileComponent>();
                if (seasonalVariant != null)
                {
                    var seasonalDefinition = seasonalVariant.GetSeasonalTileConfig(season);
                    pair.Value.CopySeasonalContentFrom(seasonalDefinition);
                }
            }
        }
    }
}
