/*
 * Loads and owns every structure template, structure pool and offmap template found in the asset
 * bundles, keyed by code. Initialize first disposes and empties all three maps. It then loads each
 * kind in turn through GameContext.Worker.Foreach: each file is parsed into a blob, the object is
 * built, and the blob is deallocated. Templates load before pools and offmaps because those
 * constructors look up template codes through ServerContext.StructureDatabase.GetTemplate. Lookups
 * by code throw when the code is missing, except TryGetOffmapTemplate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.WorldGen.Structures {

    public sealed class StructureDatabase {
        private readonly Dictionary<string, StructurePool> _pools = new Dictionary<string, StructurePool>();
        private readonly Dictionary<string, StructureTemplate> _templates = new Dictionary<string, StructureTemplate>();
        private readonly Dictionary<string, OffmapTemplate> _offmaps = new Dictionary<string, OffmapTemplate>();

        /// <summary>
        /// Disposes every held object before dropping it, so a repeated Initialize releases the
        /// previous set first.
        /// </summary>
        private void Clear() {
            foreach (KeyValuePair<string, StructureTemplate> pair in _templates) {
                pair.Value.Dispose();
            }
            _templates.Clear();

            foreach (KeyValuePair<string, StructurePool> pair in _pools) {
                pair.Value.Dispose();
            }
            _pools.Clear();

            foreach (KeyValuePair<string, OffmapTemplate> pair in _offmaps) {
                pair.Value.Dispose();
            }
            _offmaps.Clear();
        }

        public void Initialize(bool revalidate) {
            Clear();
            // Any failure for a file is rethrown as a ContentBuildException naming that file, so
            // the error points to the file that failed to load.
            foreach (StructureTemplate template in GameContext.Worker.Foreach<string, StructureTemplate>(GameContext.AssetBundleManager.FindByExtension(".structuretemplate"), file => {
                try {
                    Blob config = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    StructureTemplate st = new StructureTemplate(config, revalidate);
                    // The blob is needed only while the template is built, so it is deallocated
                    // right after.
                    Blob.Deallocate(ref config);
                    return st;
                } catch (Exception e) {
                    throw new ContentBuildException("Error while processing structure template file: ", file, e);
                }
            }, 0, true)) {
                // A duplicate code is logged with its name, and then Dictionary.Add throws on the
                // same key, so loading stops at the duplicate.
                if (_templates.ContainsKey(template.Code)) Logger.LogException(new Exception("StructureTemplate " + template.Code + " already exists."));
                _templates.Add(template.Code, template);
            }

            // Pools load after templates because each option's template code is resolved while the
            // StructurePool is built. An unknown code throws and is reported as a pool file error.
            foreach (StructurePool pool in GameContext.Worker.Foreach<string, StructurePool>(GameContext.AssetBundleManager.FindByExtension(".structurepool"), file => {
                try {
                    Blob values = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    StructurePool sp = new StructurePool(values);
                    Blob.Deallocate(ref values);
                    return sp;
                } catch (Exception e) {
                    throw new ContentBuildException("Error while processing structure pool file: ", file, e);
                }
            }, 0, true)) {
                if (_pools.ContainsKey(pool.Code)) Logger.LogException(new Exception("StructurePool " + pool.Code + " already exists."));
                _pools.Add(pool.Code, pool);
            }

            // Offmaps resolve their template code through the same GetTemplate lookup, so they
            // also come after templates.
            foreach (OffmapTemplate template in GameContext.Worker.Foreach<string, OffmapTemplate>(GameContext.AssetBundleManager.FindByExtension(".offmaptemplate"), file => {
                try {
                    Blob values = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    OffmapTemplate otemp = new OffmapTemplate(values);
                    Blob.Deallocate(ref values);
                    return otemp;
                } catch (Exception e) {
                    throw new ContentBuildException("Error while processing offmap template file: ", file, e);
                }
            }, 0, true)) {
                if (_offmaps.ContainsKey(template.Code)) Logger.LogException(new Exception("OffmapTemplate " + template.Code + " already exists."));
                _offmaps.Add(template.Code, template);
            }
        }

        /// <summary>
        /// Throws for an unknown code instead of returning null, so callers never receive a null
        /// pool.
        /// </summary>
        public StructurePool GetStructurePool(string code) {
            StructurePool pool;
            if (!_pools.TryGetValue(code, out pool)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "StructurePool \"{0}\" not found.", code));
            }
            return pool;
        }

        public StructureTemplate GetTemplate(string code) {
            StructureTemplate template;
            if (!_templates.TryGetValue(code, out template)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "StructureTemplate \"{0}\" not found.", code));
            }
            return template;
        }

        public OffmapTemplate GetOffmapTemplate(string code) {
            OffmapTemplate template;
            if (!_offmaps.TryGetValue(code, out template)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "OffmapTemplate \"{0}\" not found.", code));
            }
            return template;
        }

        /// <summary>
        /// Non-throwing variant for callers that treat a missing offmap as a normal case.
        /// </summary>
        public bool TryGetOffmapTemplate(string code, out OffmapTemplate template) {
            return _offmaps.TryGetValue(code, out template);
        }

        /// <summary>
        /// Returns the live dictionary value collection, so it reflects a later Initialize or
        /// Clear.
        /// </summary>
        public IEnumerable<OffmapTemplate> GetAllOffmapTemplates() {
            return _offmaps.Values;
        }

        public void Dispose() {
            Clear();
        }
    }
}
