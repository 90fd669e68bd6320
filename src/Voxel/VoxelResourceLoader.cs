/*
 * Extension methods on ResourceManager load voxel objects and turn them into drawables and
 * collision boxes. Each public entry point passes the resource name, a kind string and an inner
 * builder to the manager's QuerySync or Query, so sync and future callers that use the same
 * strings share one result. The inner builders read a CacheFile first. They rebuild from the voxel
 * source only when that cache is invalid and GameContext.StoreBundle is set, and then write the
 * result back. Validate starts futures for every bundled voxel asset and pumps the worker until
 * each one finishes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Voxel
{
    public static class VoxelResourceLoader
    {
        public static VoxelObject FetchVoxelObjectSync(this ResourceManager manager, string resource)
        {
            // Stores the raw VoxelObject under the "voxelobject" kind, separate from the drawables
            // built from it.
            return manager.QuerySync(resource, "voxelobject", () => FetchVoxelObjectSyncInner(manager, resource));
        }

        public static VoxelObject FetchVoxelObjectCopy(this ResourceManager manager, string resource)
        {
            // Skips QuerySync, so each call loads a new object that is not shared with the cached
            // one.
            return FetchVoxelObjectSyncInner(manager, resource);
        }

        private static VoxelObject FetchVoxelObjectSyncInner(this ResourceManager manager, string resource)
        {
            // Offset and size come from optional named parts of the resource path. Without them,
            // offset is zero and size is the largest int on every axis.
            Vector3I offset = Vector3I.Zero;
            Vector3I size = new Vector3I(Int32.MaxValue);

            var path = new ResourcePath(resource);
            string value;
            if (path.Parts.TryGetValue("offset", out value))
                offset = Vector3I.Parse(value);
            if (path.Parts.TryGetValue("size", out value))
                size = Vector3I.Parse(value);

            return VoxelObject.Load(
                path.Filename,
                GameContext.ContentLoader.ReadStream,
                offset,
                size
            );
        }

        /* Drawable, with support for sub layers, i.e. differensiating between colors */
         public static Dictionary<string, Drawable> FetchLayeredVoxelObjectSync(this ResourceManager manager, string resource)
        {
            if (string.IsNullOrEmpty(resource))
                throw new Exception("Drawable resource name cannot be empty");

            // The "layeredvoxelobject.drawable" kind keeps layered maps apart from the
            // single-drawable "voxelobject.drawable" entries for the same resource name.
            return manager.QuerySync(resource, "layeredvoxelobject.drawable", () => FetchLayeredVoxelObjectSyncInner(manager, resource));
        }



        public static Dictionary<string, Drawable> FetchLayeredVoxelDrawablePoll(this ResourceManager manager, string resource)
        {
            // Issues the query on each call and returns null until the future completes, so
            // callers are expected to call this repeatedly until it yields a map.
            var future = FetchLayeredVoxelDrawableFuture(manager, resource);
            if (future.IsCompleted)
                return future.Result();

            return null;
        }


        public static Future<Dictionary<string, Drawable>> FetchLayeredVoxelDrawableFuture(this ResourceManager manager, string resource)
        {
            if (string.IsNullOrEmpty(resource))
                throw new Exception("Drawable resource name cannot be empty");

            // Uses the same kind string as FetchLayeredVoxelObjectSync, so the sync and async
            // paths share the same query key.
            return manager.Query(resource, "layeredvoxelobject.drawable", () => FetchLayeredVoxelObjectSyncInner(manager, resource));
        }

        private static Dictionary<string, Drawable> FetchLayeredVoxelObjectSyncInner(this ResourceManager manager, string resource)
        {
                        
            // The cache is tied to Versions.VoxelDrawableVersion, so a different version number
            // counts as invalid.
            var cacheFile = new CacheFile(resource, Versions.VoxelDrawableVersion);
            if (cacheFile.IsValid())
            {
                return cacheFile.GetDrawableMap("drawable");
            }
            else
            {
                // A rebuild is only allowed while storing the bundle; otherwise a missing or stale
                // cache is fatal.
                if (!GameContext.StoreBundle)
                    throw new Exception("Cache invalid/out of date when not storing bundle.");

                var voxelObjectMap = VoxelObject.LoadLayered(
                    resource,
                    GameContext.ContentLoader.ReadStream
                );

                var ret = new Dictionary<string, Drawable>();
                foreach (var entry in voxelObjectMap)
                {
                    var voxelObject = entry.Value;
                    var drawable = voxelObject.BuildVertices();
                    // Layers whose vertex build returns null are left out of the map.
                    if (drawable != null)
                    {
                        // Centers the layer in X and Z only, at 16 voxels per unit, so Y stays at
                        // the base. For example, size (32,20,16) gives halfSize (-1,-0.625,-0.5),
                        // and the translation is (-1,0,-0.5).
                        Vector3F halfSize = voxelObject.Size.ToVector3F() / -2f / 16f;
                        ret.Add(entry.Key, drawable.Translate(new Vector3F(halfSize.X, 0, halfSize.Z)).CompressMatrix());
                    }
                }

                // The "___DO_NOT_DELETE" layer is built but never returned or cached; Remove does
                // nothing if that layer is absent.
                ret.Remove("___DO_NOT_DELETE");

                // Clearing first stops keys from an older cache surviving alongside the new map.
                cacheFile.Clear();
                cacheFile.SetDrawableMap("drawable", ret);
                cacheFile.Save();

                return ret;
            }
        }

        public static Drawable FetchVoxelDrawableSync(this ResourceManager manager, string resource)
        {
            bool hasToSetResult;
            // Only the caller that is told to set the result builds it; the others just wait on
            // the shared future.
            var future = manager.QuerySyncFuture<Pair<Drawable, CollisionBoxF[]>>(resource, "voxelobject.drawable", out hasToSetResult);

            if (hasToSetResult)
            {
                try
                {
                    using (var scope = new TraceScope(TraceKeys.WorkerManagerExecute))
                    {
                        // The build runs inside a trace scope under the WorkerManagerExecute key.
                        future.SetResult(FetchVoxelDrawableAndCollisionInner(manager, resource));
                    }
                }
                catch (Exception exception)
                {
                    // A failure is stored on the future instead of escaping here, so Result()
                    // below sees the outcome.
                    future.SetError(exception);
                }
            }

            // Only the drawable half of the shared pair is returned; FetchCollisionBoxesSync reads
            // the boxes from the same "voxelobject.drawable" entry.
            return future.Result().A;
        }

        public static CollisionBoxF[] FetchCollisionBoxesSync(this ResourceManager manager, string resource)
        {
            return manager.QuerySync(resource, "voxelobject.drawable", () => FetchVoxelDrawableAndCollisionInner(manager, resource)).B;
        }

        public static Future<Pair<Drawable, CollisionBoxF[]>> FetchVoxelDrawableAndCollisionFuture(this ResourceManager manager, string resource)
        {
            return manager.Query(resource, "voxelobject.drawable", () => FetchVoxelDrawableAndCollisionInner(manager, resource));
        }

        private static Pair<Drawable, CollisionBoxF[]> FetchVoxelDrawableAndCollisionInner(this ResourceManager manager, string resource)
        {
            Drawable drawable;
            Vector4F[] collisionBoxVectors;

            var cacheFile = new CacheFile(resource, Versions.VoxelDrawableVersion);
            if (cacheFile.IsValid())
            {
                drawable = cacheFile.GetDrawable("drawable");
                collisionBoxVectors = cacheFile.GetVector4Array("collisionBoxes");
            }
            else
            {
                if (!GameContext.StoreBundle)
                    throw new Exception("Failed to fetch voxel Drawable: '" + resource + "' no valid cache file found.");

                // Starts from an empty cache so that only the keys written below are saved.
                cacheFile.Clear();

                var voxelObject = FetchVoxelObjectSyncInner(manager, resource);

                // Unlike the layered path, this centers on the weighted center. For example, a
                // center of (8,5,12) gives (-0.5,-0.3125,-0.75).
                var halfSize = voxelObject.WeightedCenter() / -16f;

                var compactVertexDrawable = voxelObject.BuildVertices();
                drawable = compactVertexDrawable.Translate(new Vector3F(halfSize.X, 0, halfSize.Z)).CompressMatrix();
                cacheFile.SetDrawable("drawable", drawable);

                var collisionBoxes = VoxelObjectExtensions.DetermineBoundingBoxes(
                    voxelObject,
                    voxelObject.Min,
                    voxelObject.Max,
                    voxelObject.Offset,
                    new Vector3I(3));

                // Converts voxel units to world units, at 16 voxels per unit.
                for (var i = 0; i < collisionBoxes.Length; i++) {
                    collisionBoxes[i] = collisionBoxes[i] / 16f;
                }

                // Flattens each box into a min vector then a max vector with W set to 0, so the
                // list can be stored with SetVector4Array as [min0,max0,min1,max1,...].
                collisionBoxVectors = new Vector4F[collisionBoxes.Length * 2];

                for (var i = 0; i < collisionBoxes.Length; i++)
                {
                    collisionBoxVectors[i * 2] = collisionBoxes[i].Min.ToVector4F(0f);
                    collisionBoxVectors[i * 2 + 1] = collisionBoxes[i].Max.ToVector4F(0f);
                }

                // Applies the same X/Z shift as the drawable so the boxes line up with the mesh; W
                // stays 0.
                for (var i = 0; i < collisionBoxVectors.Length; i++)
                {
                    collisionBoxVectors[i] += new Vector4F(halfSize.X, 0, halfSize.Z, 0);
                }

                cacheFile.SetVector4Array("collisionBoxes", collisionBoxVectors);

                cacheFile.Save();
            }

            // Runs on both the cache and rebuild paths, turning each min/max pair back into a box.
            // With integer division, an odd trailing vector would be dropped.
            var collisionBoxes2 = new CollisionBoxF[collisionBoxVectors.Length / 2];
            for (var i = 0; i < collisionBoxes2.Length; i++)
            {
                collisionBoxes2[i] = new CollisionBoxF
                {
                    Min = collisionBoxVectors[i * 2].ToVector3F(),
                    Max = collisionBoxVectors[i * 2 + 1].ToVector3F()
                };
            }

            return new Pair<Drawable, CollisionBoxF[]>(drawable, collisionBoxes2);
        }


        public static void Validate()
        {
            // All futures are started before any are waited on, so the builds can proceed
            // together; each one is disposed once done.
            var work = new List<Future<Pair<Drawable, CollisionBoxF[]>>>();
            foreach (var resource in GameContext.AssetBundleManager.FindByExtension(".qbasset")) {
                // Each .qbasset entry is fetched through its .qb resource name.
                work.Add(FetchVoxelDrawableAndCollisionFuture(GameContext.Resources, PathFacade.ChangeExtension(resource, ".qb")));
            }
            foreach (var w in work) {
                GameContext.Worker.PumpWhileWaiting(w);
                w.Dispose();
            }

            var work2 = new List<Future<Dictionary<string, Drawable>>>();
            foreach (var resource in GameContext.AssetBundleManager.FindByExtension(".qblayeredasset"))
            {
                // Prefers a ".layered" resource when the bundle has one and falls back to ".qb"
                // otherwise.
                if(GameContext.AssetBundleManager.ContainsResource(PathFacade.ChangeExtension(resource, ".layered")))
                    work2.Add(FetchLayeredVoxelDrawableFuture(GameContext.Resources, PathFacade.ChangeExtension(resource, ".layered")));
                else
                    work2.Add(FetchLayeredVoxelDrawableFuture(GameContext.Resources, PathFacade.ChangeExtension(resource, ".qb")));
            }

            foreach (var w in work2) {
                GameContext.Worker.PumpWhileWaiting(w);
                w.Dispose();
            }
        }
    }
}
