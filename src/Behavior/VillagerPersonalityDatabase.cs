/*
 * Loads every .villager asset into personalities keyed by code. Files are parsed in parallel as
 * worker jobs, and the results are registered on the calling thread in the order the files were
 * found. Initialize must run before Get or GenerateRandomPersonality, because the array used for
 * random picks is built only at its end. A duplicate code stops loading with an exception.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dornenor.Behavior {

    public class VillagerPersonalityDatabase {
        private readonly Dictionary<string, VillagerPersonality> _personalities = new Dictionary<string, VillagerPersonality>();
        private VillagerPersonality[] _randomPersonalityOptions;

        public VillagerPersonality GenerateRandomPersonality() => GameContext.RandomSource.Pick(this._randomPersonalityOptions);

        public void Initialize() {
            var villagerFiles = GameContext.AssetBundleManager.FindByExtension(".villager");
            var personalityFutures = new List<Future<VillagerPersonality>>();
            foreach (var file in villagerFiles) {
                // Copied per iteration so each job reads its own file path.
                var fileCapture = file;
                personalityFutures.Add(GameContext.Worker.Execute(() => {
                    try {
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var personality = new VillagerPersonality(blob);
                        Blob.Deallocate(ref blob);
                        return personality;
                    } catch (Exception e) {
                        // Wraps any parse failure with the offending file so the content error can
                        // be traced.
                        throw new ContentBuildException("Exception while reading villager file: ", fileCapture, e);
                    }
                }));
            }

            // Futures are awaited in creation order, so registration order follows the file list
            // whatever order the jobs finish in.
            foreach (var personalityFuture in personalityFutures) {
                GameContext.Worker.PumpWhileWaiting(personalityFuture);
                var personality = personalityFuture.Result();
                
                var code = personality.Code;
                if (this._personalities.ContainsKey(code)) {
                    throw new Exception("A villager personality with code: '" + code + "' has already been registered");
                }
                this._personalities.Add(code, personality);
            }
            // Built once from the registered values; a random pick draws uniformly from this
            // array.
            this._randomPersonalityOptions = this._personalities.Values.ToArray();
        }

        public void Deinitialize() {
            this._personalities.Clear();
        }

        /// <summary>
        /// A null or empty code yields a random personality. An unknown code falls back to the
        /// generic personality, and that lookup throws KeyNotFoundException if no file registered
        /// that code.
        /// </summary>
        public VillagerPersonality Get(string code) {
            if (string.IsNullOrEmpty(code)) {
                return GenerateRandomPersonality();
            }

            VillagerPersonality personality;
            return this._personalities.TryGetValue(code, out personality) ? personality : this._personalities["dornenor.village.personality.Generic"];
        }
    }
}
