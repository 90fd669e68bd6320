/*
 * Sets up the harvest-plant base with the PickBush emote group and the kind code
 * dornenor.entityAction.HarvestFruitedPlant.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    public sealed class HarvestFruitedPlantEntityAction : HarvestPlantActionBase
    {
        public override string AnimationGroup()
        {
            return "dornenor.emote.PickBush";
        }

        public override string KindCode()
        {
            return "dornenor.entityAction.HarvestFruitedPlant";
        }
    }
}
