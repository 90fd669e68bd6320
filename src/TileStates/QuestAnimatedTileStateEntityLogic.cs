/*
 * Quest tile state logic that also exposes location, subvoxel offset and variant through
 * IFrameAnimatedLogic, which the quest animated painter's setup reads.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.TileStates {
    public class QuestAnimatedTileStateEntityLogic : QuestTileStateEntityLogic, IFrameAnimatedLogic {
        public QuestAnimatedTileStateEntityLogic(Entity entity) : base(entity) {
        }

        public Vector3I GetLocation() {
            return Location;
        }

        public Vector3F GetTileSubvoxelOffset() {
            return TileOffset;
        }

        public uint GetVariant() {
            return Variant;
        }
    }
}
