/*
 * Sets up the harvest-plant base with the PickBush emote group and the kind code
 * dornenor.entityAction.HarvestFruitedBush.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    public sealed class HarvestFruitedBushEntityAction : HarvestPlantActionBase
    {
        public override string AnimationGroup()
        {
            return "dornenor.emote.PickBush";
        }

        public override string KindCode()
        {
            return "dornenor.entityAction.HarvestFruitedBush";
        }
    }
}
