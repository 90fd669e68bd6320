/*
 * Registers the "lockedDoor" component kind and builds a LockedDoorComponent from each tile
 * configuration blob passed to Instance.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.TileStates.LockedDoor {
    public sealed class LockedDoorComponentBuilder : IComponentBuilder {
        public static string KindCode {
            get {
                return "lockedDoor";
            }
        }

        public string Kind() {
            return KindCode;
        }

        public object Instance(Blob config) {
            return new LockedDoorComponent(config);
        }
    }
}
