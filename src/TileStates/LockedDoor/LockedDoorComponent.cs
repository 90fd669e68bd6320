using Plukit.Base;

namespace Dornenor.TileStates.LockedDoor {
    /// <summary>
    /// Marks a tile config as a locked door ("lockedDoor" component). The marker is all there is:
    /// the component has no settings of its own.
    /// </summary>
    public sealed class LockedDoorComponent {
        public LockedDoorComponent(Blob config) {
        }
    }
}
