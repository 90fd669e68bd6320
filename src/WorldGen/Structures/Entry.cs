/*
 * Plain data holder of placement settings: a color, a material name, requirement and rejection
 * flags, tile-write and rotation options, an alt index, a waypoint kind and an optional tile blob
 * that Dispose deallocates when it is set.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;

namespace Dornenor.WorldGen.Structures {
    class Entry {
        public Color Color;
        public string Material;
        public bool RequireEmpty;
        public bool RequireOpen;
        public bool RequireMatch;
        public bool RejectMatch;
        public bool RejectMatchWrite;
        public bool WriteTile;
        public uint Rotation;
        public bool RandomRotation;
        public Blob TileBlob;
        public uint Alt;
        public string PathingNodeWaypointKind;

        public void Dispose() {
            if (this.TileBlob != null) {
                Blob.Deallocate(ref this.TileBlob);
            }
        }
    }
}
