/*
 * When the entity's logic is a merchant sell box tile-state logic, Start processes that box's
 * pending transactions. It then queues no next action in every case, so the action ends in the
 * same step it starts, with no animation or registered states.
 */
using JetBrains.Annotations;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
    internal sealed class TriggerSellBoxEntityAction : EntityActionDriver
    {
        public static string KindCode()
        {
            return "dornenor.entityAction.TriggerSellBox";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            var merchantSellBoxTileStateEntityLogic = entity.Logic as MerchantSellBoxTileStateEntityLogic;
            if (merchantSellBoxTileStateEntityLogic != null)
            {
                // For any other kind of entity logic, this step is skipped and the action just
                // ends.
                merchantSellBoxTileStateEntityLogic.ProcessTransactions(facade);
            }
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
