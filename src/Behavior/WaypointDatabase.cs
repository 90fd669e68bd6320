/*
 * Registry of waypoint kinds by code. Initialize resets it to the three built-in kinds, then reads
 * every ".waypoint" asset on worker threads, each file giving a kind named by its "code" string. A
 * code that appears twice, including one that repeats a built-in name, aborts initialization. Get
 * throws for a null or unknown code, while TryGet returns false.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior
{
    public class WaypointDatabase
    {
        private readonly Dictionary<string, WaypointKind> _waypoints = new Dictionary<string, WaypointKind>();

        public static WaypointKind Any = new WaypointKind("Any");
        public static WaypointKind Totem = new WaypointKind("Totem");
        public static WaypointKind Pathing = new WaypointKind("Pathing");

        public void Initialize()
        {
            var waypoints = GameContext.AssetBundleManager.FindByExtension(".waypoint");
            // Clearing first lets Initialize run again without duplicate-key failures from an
            // earlier run.
            _waypoints.Clear();
            _waypoints.Add(Any.Code, Any);
            _waypoints.Add(Totem.Code, Totem);
            _waypoints.Add(Pathing.Code, Pathing);
            var futures = new List<Future<WaypointKind>>();
            foreach (var path in waypoints)
            { 
                // A copy made on each pass, so each worker lambda reads its own path.
                var fileCapture = path;
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var blob = Dornenor.Core.BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var waypoint = new WaypointKind(blob.GetString("code"));
                        Blob.Deallocate(ref blob);
                        return waypoint;
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading or parsing is rethrown with the path of the
                        // file at fault.
                        throw new Dornenor.Modding.ContentBuildException("Exception while reading waypoint file: ", fileCapture, ex);
                    }
                }));
            }
            foreach (var future in futures)
            {
                // Futures are awaited in the order they were queued, so kinds are registered in
                // the order FindByExtension returned the files, whichever finishes first.
                GameContext.Worker.PumpWhileWaiting(future);
                var waypoint = future.Result();
                var code = waypoint.Code;
                if (_waypoints.ContainsKey(code))
                {
                    throw new Exception("A waypoint def with code: '" + code + "' has already been registered");
                }
                _waypoints.Add(code, waypoint);
            }
        }

        public WaypointKind Get(string code)
        {
            WaypointKind waypoint;
            if (code == null || !_waypoints.TryGetValue(code, out waypoint))
            {
                throw new Exception("Unknown Waypoint Definition: " + code);
            }
            return waypoint;
        }

        public bool TryGet(string code, out WaypointKind waypoint)
        {
            // waypoint is null whenever the method returns false.
            waypoint = null;
            WaypointKind w;
            if (code == null || !_waypoints.TryGetValue(code, out w))
            {
                return false;
            }
            waypoint = w;
            return true;
        }
    }
}
