/*
 * Reads an offmap definition from a config blob and turns template markers into world positions.
 * The constructor resolves the named structure template through ServerContext.StructureDatabase,
 * so templates must already be loaded by then, and it also parses optional teleport bounds, reset
 * settings and reset-request codes. GetOffsetWorldLocation shifts the stored location by the world
 * offset. GetLocation and OffmapTeleportBounds.GetBounds both build on that location, so spawn
 * points, quest points and bounds all move with the world offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.WorldGen.Structures {

    public sealed class OffmapTemplate {
        public string Code { get; private set; }
        public StructureTemplate Template { get; private set; }
        public bool IsQuestLocation { get; private set; }
        public bool StopFromGettingExhausted { get; private set; }
        public Vector3I WorldLocation { get; private set; }
        public OffmapTeleportBounds? Bounds { get; private set; }
        public string[] VillagersToReset { get; private set; }
        public string[] OffmapsToReset { get; private set; }
        public string WeatherOverride { get; private set; }
        public int ResetDay { get; private set; }
        public bool NotifyReset { get; private set; }
        public string NotifyResetGlobal { get; private set; }
        public string ResetNotificationCode { get; private set; }

        public OffmapTemplate(Blob config) {
            Code = config.GetString("code");
            // GetTemplate throws if the code is unknown, which aborts construction of this offmap.
            Template = ServerContext.StructureDatabase.GetTemplate(config.GetString("template"));
            WorldLocation = config.GetBlob("worldLocation").GetVector3I();
            IsQuestLocation = config.GetBool("isQuestlocation", false);
            StopFromGettingExhausted = config.GetBool("stopFromGettingExhausted", false);

            Bounds = null;
            if (config.Contains("bounds")) {
                Bounds = new OffmapTeleportBounds(config.FetchBlob("bounds"));
            }

            // A missing or negative resetDay becomes 0; for example, -3 is stored as 0.
            ResetDay = Math.Max((int)config.GetLong("resetDay", 0), 0);
            NotifyReset = config.GetBool("notifyReset", false);
            NotifyResetGlobal = config.GetString("notifyResetGlobal", "");
            ResetNotificationCode = config.GetString("resetNotification", "dornenor.notifications.materialIslandsReset");
            WeatherOverride = config.GetString("weatherOverride", "");

            // VillagersToReset stays null when the key is absent. OffmapsToReset, by contrast, is
            // never null after construction, since it is built from resetRequests even when that
            // list is empty.
            if (config.Contains("villagersToReset")) {
                VillagersToReset = config.GetStringList("villagersToReset");
            }

            List<string> offmapsToReset = new List<string>();

            foreach (BlobEntry request in config.FetchList("resetRequests")) {
                offmapsToReset.Add(request.GetString());
            }

            OffmapsToReset = offmapsToReset.ToArray();
        }

        public Vector3I GetSpawnLocation(WorldGenInfo info) {
            return GetLocation(info, StructureTemplate.Marker.DefaultSpawnOverride);
        }

        public Vector3I GetQuestLocation(WorldGenInfo info) {
            return GetLocation(info, StructureTemplate.Marker.QuestLocation);
        }

        public Vector3I GetOffsetWorldLocation(WorldGenInfo info) {
            // Format version 8 uses WorldLocation unchanged. Any other version adds WorldOffset.X
            // to X and WorldOffset.Y to Z and leaves height alone, so (10, 5, 20) with offset
            // (100, 200) gives (110, 5, 220).
            if (info.FormatVersion == 8) {
                return WorldLocation;
            }

            return new Vector3I(WorldLocation.X + info.WorldOffset.X, WorldLocation.Y, WorldLocation.Z + info.WorldOffset.Y);
        }

        /// <summary>
        /// Returns the offset world location itself when the template has no markers of the
        /// requested type. Otherwise it picks one marker at random and maps it from template space
        /// into world space.
        /// </summary>
        public Vector3I GetLocation(WorldGenInfo info, StructureTemplate.Marker markerType) {
            Vector3I wlocation = GetOffsetWorldLocation(info);
            Vector3I location = wlocation;

            HashSet<Vector3I> markers;
            if (!Template.Markers.TryGetValue(markerType, out markers) || !(markers.Count > 0)) {
                return location;
            }

            Vector3I markerPos = Vector3I.Zero;

            // A HashSet cannot be indexed, so the loop counts down from a random index. With 3
            // markers and random = 2, the first two are skipped and the third is taken.
            int random = GameContext.RandomSource.Next(markers.Count);

            foreach (var marker in markers) {
                if (random-- > 0) {
                    continue;
                }
                markerPos = marker;
                break;
            }

            Vector3I localPos;
            Matrix4I transform;
            Vector3I dimension;
            Vector3I corner;

            // Uses the rotation-0 transform, then adds the template's local position, its offset
            // and the world location as a translation, so the marker lands at the placed
            // structure's coordinates.
            Template.GetTransform(0U, out localPos, out transform, out dimension, out corner);

            transform = transform.Translate(new Vector4I(localPos + Template.Offset + wlocation, 0));
            location = transform.ApplyW1(markerPos);

            return location;
        }

        public void Dispose() {
        }
    }

    /// <summary>
    /// A box given relative to an offmap's placed template, together with a return flag and a
    /// teleport location code.
    /// </summary>
    public struct OffmapTeleportBounds {
        private readonly Vector3I _min;
        private readonly Vector3I _max;
        private readonly string _teleportLocation;
        private readonly bool _return;

        public string TeleportLocation { get { return _teleportLocation; } }
        public bool Return { get { return _return; }}

        public OffmapTeleportBounds(Blob config) {
            _min = config.FetchBlob("min").GetVector3I();
            _max = config.FetchBlob("max").GetVector3I();
            _return = config.GetBool("returnFromQuest", false);
            _teleportLocation = config.GetString("teleportOffmapLocation", "");

            // Rejects configs that have neither returnFromQuest nor a teleport location, so every
            // constructed instance has at least one of them.
            if (!Return && TeleportLocation.IsNullOrEmpty()) {
                throw new Exception("Offmap template bounds must have either return enabled or a teleport location.");
            }
        }

        /// <summary>
        /// Example: min and max (0,0,0), offset location (100,0,200), template offset (-5,0,-5) and
        /// dimensions (10,20,10) give min (95,0,195) and max (105,20,205). Only max includes the
        /// template dimensions.
        /// </summary>
        public void GetBounds(OffmapTemplate template, WorldGenInfo info, out Vector3I min, out Vector3I max) {
            Vector3I offset = template.GetOffsetWorldLocation(info);
            min = _min + offset + template.Template.Offset;
            max = _max + offset + template.Template.Offset + template.Template.Dimensions;
        }
    }
}
