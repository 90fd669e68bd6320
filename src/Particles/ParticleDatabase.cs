/*
 * Loads every asset ending in ".particle" into a map keyed by the "code" string inside each blob.
 * Files are parsed in parallel on the worker, and the results are collected in submission order on
 * the calling thread. Each definition keeps its blob until ClearDefinitions frees it, which runs
 * at the start of Initialize and in Dispose, so re-initializing releases the previous blobs.
 * GetParticle throws on an unknown code, TryGetParticle does not, and GetAllParticles hands out
 * the live dictionary itself.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Particles
{
    public sealed class ParticleDatabase
    {
        /// <summary>
        /// Owns its definitions: every blob stored here is deallocated when the map is cleared.
        /// </summary>
        private readonly Dictionary<string, ParticleDefinition> _particleDefinitions =
            new Dictionary<string, ParticleDefinition>();

        /// <summary>
        /// Runs on a worker thread; the blob is not freed here because the definition keeps it as
        /// ParticleData.
        /// </summary>
        private static ParticleDefinition ParseParticle(string resource)
        {
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);

            var particle = new ParticleDefinition(blob.GetString("code"), blob);
            return particle;
        }

        private void ClearDefinitions()
        {
            // Each blob must be freed before Clear drops the references, since after that the
            // blobs can no longer be reached from here.
            foreach (var particle in _particleDefinitions)
                particle.Value.Dispose();
            _particleDefinitions.Clear();
        }

        public void Initialize()
        {
            ClearDefinitions();
            var files = GameContext.AssetBundleManager.FindByExtension(".particle");

            var futures = new List<Future<ParticleDefinition>>();
            foreach (var particleFile in files)
            {
                // Copied per iteration so each closure parses its own file path.
                var fileCapture = particleFile;
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        return ParseParticle(fileCapture);
                    }
                    catch (Exception e)
                    {
                        // Wraps the failure with the file path so the error names the content file
                        // that broke.
                        throw new ContentBuildException("Exception while parsing particle definitions: ", fileCapture, e);
                    }
                }));
            }
            foreach (var particleFuture in futures)
            {
                GameContext.Worker.PumpWhileWaiting(particleFuture);
                var data = particleFuture.Result();
                // A second file with the same code aborts initialization; definitions added before
                // it stay in the map.
                if (_particleDefinitions.ContainsKey(data.Code))
                {
                    throw new Exception(string.Format("Duplicate particle code: {0}", data.Code));
                }

                _particleDefinitions.Add(data.Code, data);
            }
        }

        public ParticleDefinition GetParticle(string code)
        {
            ParticleDefinition particle;
            if (!_particleDefinitions.TryGetValue(code, out particle))
                throw new Exception("Unknown Particle: " + code);

            return particle;
        }

        public bool TryGetParticle(string code, out ParticleDefinition particle)
        {
            return _particleDefinitions.TryGetValue(code, out particle);
        }

        public Dictionary<string, ParticleDefinition> GetAllParticles()
        {
            // Returns the internal dictionary, not a copy, so callers see later re-initialization
            // and any change they make affects lookups.
            return _particleDefinitions;
        }

        public void Dispose()
        {
            ClearDefinitions();
        }
    }

    public sealed class ParticleDefinition
    {
        public ParticleDefinition(string code, Blob blob)
        {
            Code = code;
            ParticleData = blob;
        }

        public string Code { get; private set; }
        public Blob ParticleData { get; private set; }

        /// <summary>
        /// Frees the blob through a local copy because an auto-property cannot be passed by ref;
        /// ParticleData itself is not reassigned.
        /// </summary>
        public void Dispose()
        {
            var particleData = ParticleData;
            Blob.Deallocate(ref particleData);
        }
    }
}
