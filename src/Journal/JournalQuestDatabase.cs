/*
 * Loads every ".quest" asset into a dictionary of quest definitions keyed by quest code. Each file
 * is parsed as a separate job on the worker. The results are then collected in the order the
 * assets were listed, so duplicate checks and insertion follow that order. Other code reads the
 * definitions through TryGetQuestDefinition.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Journal
{
    public sealed class JournalQuestDatabase
    {
        private readonly Dictionary<string, JournalQuestDefinition> _definitions = new Dictionary<string, JournalQuestDefinition>();

        public void Initialize()
        {
            // Emptied first so that a second call starts from nothing instead of failing on codes
            // that are already present.
            this._definitions.Clear();

            IEnumerable<string> assets = GameContext.AssetBundleManager.FindByExtension(".quest");
            List<Future<JournalQuestDefinition>> futures = new List<Future<JournalQuestDefinition>>();
            foreach (string file in assets)
            {
                string fileCapture = file;
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var definition = new JournalQuestDefinition(blob, fileCapture);
                        // The definition copies the strings it needs in its constructor, so the
                        // blob can be released before the definition is returned.
                        Blob.Deallocate(ref blob);
                        return definition;
                    }
                    catch (Exception e)
                    {
                        // Any parse failure is rethrown wrapped together with the name of the
                        // offending file.
                        throw new ContentBuildException("Exception while parsing quest definitions: ", fileCapture, e);
                    }
                }));
            }

            foreach (Future<JournalQuestDefinition> future in futures)
            {
                GameContext.Worker.PumpWhileWaiting(future);
                JournalQuestDefinition definition = future.Result();
                // A second file with the same quest code throws, and the message names both files.
                if (this._definitions.ContainsKey(definition.Code)) throw new Exception("Duplicate quest code: " + definition.Code + " files: " + definition.ConfigFile + " and " + this._definitions[definition.Code].ConfigFile);
                this._definitions.Add(definition.Code, definition);
            }
        }

        public bool TryGetQuestDefinition(string code, out JournalQuestDefinition quest)
        {
            return this._definitions.TryGetValue(code, out quest);
        }
    }
}
