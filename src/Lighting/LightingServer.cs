/*
 * Drives lighting on each server update in three phases on the calling thread. First it drains
 * changed chunk keys from the lightingChanges activity queue into the lighting worker's pending
 * batch, favouring keys near the first one taken. Next it fetches the chunks the pending batch
 * needs and lets the worker hand the batch to its threads once the fetch succeeds. Last it writes
 * finished lighting results back into the world as new chunk revisions. While paused, Update
 * returns before any phase runs.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Storage;
using Dornenor.Tiles;
using Dornenor.WorldGen;

namespace Dornenor.Lighting
{
    public sealed class LightingServer
    {
        private const string PendingLightingQueue = "lightingChanges";

        private readonly ServerWorldManager _world;
        /// <summary>
        /// Keys outside the pending batch's region are not peeked, so every notified key fits the
        /// current batch.
        /// </summary>
        private readonly Func<ChunkKey, bool> _inBatchRegionFilter;

        private bool _paused;

        public LightingServer(ServerWorldManager world)
        {
            _world = world;
            _inBatchRegionFilter = GameContext.LightingWorker.InBatchRegion;
        }

        public void Update(Timestep timestep)
        {
            if (_paused)
            {
                return;
            }

            var changes = ServerContext.ChunkActivityDatabase;

            // Gather and notify nearby chunks, longer range chunks might exist but they'll get ahold of us soonish.
            while (!GameContext.LightingWorker.IsAtLimit())
            {
                var atLeastOne = false;
                var head = ChunkKey.Invalid;

                for (;;)
                {
                    ChunkKey changed;

                    // The first key of each pass is taken in queue order; later keys are the
                    // nearest to that head within the distance argument 80.0.
                    if (head.IsInvalid())
                    {
                        if (!changes.PeekAhead(PendingLightingQueue, Constants.LightingBatchPeakAhead, _inBatchRegionFilter, out changed))
                        {
                            break;
                        }
                        head = changed;
                    }
                    else
                    {
                        if (!changes.PeekAheadNearest(PendingLightingQueue, Constants.LightingBatchPeakAhead, head, 80.0, _inBatchRegionFilter, out changed))
                        {
                            break;
                        }
                    }
                    // Only keys this call actually removed from the queue are notified.
                    if (changes.Remove(PendingLightingQueue, changed))
                    {
                        GameContext.LightingWorker.Notify(changed);
                        atLeastOne = true;
                    }
                }

                // Without this exit the outer loop would keep spinning whenever no further key
                // qualifies but the batch is below its limit.
                if (!atLeastOne)
                {
                    break;
                }
            }

            var lightingWorker = GameContext.LightingWorker;

            // fetch all the chunks we need
            ChunkFetch fetches;
            if (lightingWorker.PeekWishList(out fetches))
            {
                // FlushBatch acquires its own references to the fetched chunks, so the fetch's
                // references can be released right after.
                if (_world.FetchChunksFully(fetches, false, false, ChunkFetchKind.LightingServer, EntityId.NullEntityId))
                {
                    lightingWorker.FlushBatch();
                    fetches.ReleaseChunks();
                }
            }

            // collect results into the world chunk store
            {
                var key = ChunkKey.Invalid;

                while (lightingWorker.PeekUpdate(out key))
                {
                    Chunk current;
                    // PeekUpdate does not consume the key, so a chunk that cannot be fetched now
                    // leaves its result queued for a later Update.
                    if (!_world.FetchChunk(key, false, false, ChunkFetchKind.LightingServer, EntityId.NullEntityId, out current))
                    {
                        return;
                    }

                    var changed = lightingWorker.ConsumeUpdate();
                    // Lighting is written into a new revision, never into the fetched chunk. Each
                    // chunk is released once it is no longer needed, and the key is then queued on
                    // lodStorage0Changes.
                    var finalized = current.MakeNewRevision(CT.Unknown);
                    Chunk.Release(ref current, CT.Unknown);
                    finalized.SetLighting(changed);
                    _world.SetChunk(finalized);
                    Chunk.Release(ref finalized, CT.Unknown);
                    changes.Add("lodStorage0Changes", key);
                }
            }
        }

        public void SetPaused(bool paused)
        {
            _paused = paused;
        }

        public void Dispose()
        {
        }
    }
}
