/*
 * Weighted random choice among structure templates, read from the options list of a config blob.
 * Each option contributes its chance as a weight and, when present, a template resolved by code.
 * An option without a template stays in the pool as a null entry, and Pick turns that entry into
 * Nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Server;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.WorldGen.Structures {

    public sealed class StructurePool {
        public string Code { get; private set; }

        private readonly WeightedPool<StructureTemplate> _pool;

        public StructurePool(Blob config) {
            Code = config.GetString("code");
            List<KeyValuePair<StructureTemplate, float>> chances = new List<KeyValuePair<StructureTemplate, float>>();
            foreach (BlobEntry entry in config.GetList("options")) {
                Blob option = entry.Blob();
                float chance = (float)option.GetDouble("chance");
                StructureTemplate template = null;
                if (option.Contains("template")) {
                    template = ServerContext.StructureDatabase.GetTemplate(option.GetString("template"));
                }
                chances.Add(new KeyValuePair<StructureTemplate, float>(template, chance));
            }
            _pool = new WeightedPool<StructureTemplate>(chances);
        }

        /// <summary>
        /// Converting a null pick to Nothing means callers handle the empty option through Maybe
        /// instead of a null check.
        /// </summary>
        public Maybe<StructureTemplate> Pick(DeterministicRandom random) {
            StructureTemplate picked = _pool.Pick(random);
            if (picked == null) {
                return Maybe<StructureTemplate>.Nothing;
            }
            return Maybe<StructureTemplate>.With(picked);
        }

        /// <summary>
        /// Compares by Code rather than by reference, and skips the null entries left by options
        /// that have no template.
        /// </summary>
        public bool Contains(StructureTemplate template) {
            foreach (StructureTemplate current in _pool.Entries()) {
                if (current != null && current.Code == template.Code) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null entries are skipped because they stand for options without a template.
        /// </summary>
        public void Dispose() {
            foreach(StructureTemplate t in _pool.Entries()) {
                if(t != null) {
                    t.Dispose();
                }
            }
        }
    }
}
