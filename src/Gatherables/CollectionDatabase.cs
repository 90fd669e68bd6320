/*
 * Loads every ".collection" asset into a map keyed by collection code. Initialize first disposes
 * and clears any earlier definitions. It then queues one parse job per file on the game worker and
 * collects the results in file order, pumping the worker while it waits. A parse failure is
 * rethrown as a ContentBuildException naming the file. A repeated code stops loading with an
 * exception naming both files. GetCollections copies the loaded definitions out, and Dispose
 * releases them.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Gatherables
{
    public sealed class CollectionDatabase
    {
        private readonly Dictionary<string, CollectionDefinition> _collectionDefinitions = new Dictionary<string, CollectionDefinition>();

        public void Dispose()
        {
            Clear();
        }

        private void Clear()
        {
            // Each definition is disposed before the map is emptied.
            foreach (var kvp in this._collectionDefinitions)
                kvp.Value.Dispose();

            this._collectionDefinitions.Clear();
        }

        public void Initialize()
        {
            this.Clear();

            var list = GameContext.AssetBundleManager.FindByExtension(".collection");
            var futures = new List<Future<CollectionDefinition>>();

            foreach (var fileCapture in list)
            {
                // The lambda captures the loop variable fileCapture. Under C# 5 and later foreach
                // semantics, each job gets its own file path.
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        // The blob is deallocated right after the definition is built, because
                        // CollectionDefinition copies the strings it needs out of it.
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);

                        var overrideDefinition = new CollectionDefinition(blob, fileCapture);

                        Blob.Deallocate(ref blob);

                        return overrideDefinition;
                    }
                    catch (Exception e)
                    {
                        throw new ContentBuildException("Exception while parsing collection file: ", fileCapture, e);
                    }
                }));
            }

            // Futures are awaited in the order they were queued. PumpWhileWaiting keeps the worker
            // processing jobs while this thread blocks on each result.
            foreach (Future<CollectionDefinition> future in futures)
            {
                GameContext.Worker.PumpWhileWaiting(future);
                CollectionDefinition overrideDefinition = future.Result();
                // Two files with the same code, for example two defining "fish", make Initialize
                // throw. The message names the new file and the one already stored.
                if (this._collectionDefinitions.ContainsKey(overrideDefinition.Code))
                    throw new Exception("Duplicate collection with code: " + overrideDefinition.Code + " files: " + overrideDefinition.Resource + " and: " + this._collectionDefinitions[overrideDefinition.Code].Resource);
                this._collectionDefinitions.Add(overrideDefinition.Code, overrideDefinition);
            }
        }

        /// <summary>
        /// Appends to outList without clearing it first, so callers pass an empty list if they want
        /// only these definitions.
        /// </summary>
        public void GetCollections(List<CollectionDefinition> outList)
        {
            foreach (var kvp in this._collectionDefinitions)
                outList.Add(kvp.Value);
        }
    }
}
