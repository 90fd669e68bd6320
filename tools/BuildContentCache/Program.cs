using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Plukit.Base;

namespace Dornenor.Tools {
    /// <summary>
    /// Builds the cache files that a normal start reads but never writes: a start without
    /// StoreBundle throws "no valid cache file found" for a voxel drawable (the loading model that
    /// CharacterDesignDatabase loads on every start). This runs the game's own initialisation once
    /// with StoreBundle, which rescans content/, writes each missing "&lt;file&gt;.cache" beside its
    /// source and rewrites asset.bundle, then compiles the dialogue. Run it from the output folder after any content change,
    /// then run tools/make_asset_bundle.py so that asset.bundle lists the new cache files.
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            try {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                Loader.RegisterAssembly(Assembly.GetAssembly(typeof(GameContext)));
                GameContext.Initialize(GameContextInitFlags.StoreBundle, null);
                // Dialogue as a Revalidate start loads it: each source is validated and its compiled
                // program written beside it ("<source>.yarn"), which a normal start only reads.
                GameContext.DialogueDatabase.Initialize(true);
                // The layered drawable of each tile's customRendererVoxels, which the door and dock
                // painters load on the client and only a StoreBundle start writes.
                foreach (var file in GameContext.AssetBundleManager.FindByExtension(".tile")) {
                    var tile = Dornenor.Core.BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    var voxels = tile.GetString("customRendererVoxels", "");
                    if (voxels.Length > 0) {
                        var future = Dornenor.Voxel.VoxelResourceLoader.FetchLayeredVoxelDrawableFuture(GameContext.Resources, voxels);
                        GameContext.Worker.PumpWhileWaiting(future);
                        future.Result();
                    }
                    Blob.Deallocate(ref tile);
                }
                GameContext.Deinitialize();
                Logger.WriteLine("Content caches built.");
                Logger.WriteLogs();
                return 0;
            } catch (Exception e) {
                Logger.LogCriticalException("Building content caches failed", e);
                Logger.WriteLogs();
                return 1;
            }
        }
    }
}
