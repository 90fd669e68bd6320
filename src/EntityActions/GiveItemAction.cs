/*
 * Plays the dock-item animation and, at the Hit state, gives the held item to the villager the
 * player is looking at. Hit proceeds only when the active item matches the player's ItemToGive,
 * can be gifted and is still in the inventory, and when the looked-at entity exists and has
 * villager logic. Every other outcome just plays the end animation into End, which cancels and
 * schedules no next action. An empty hand at Hit logs and cancels at once.
 */
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    public class GiveItemAction : EntityActionDriver
    {
        /// <summary>
        /// Animation group prefix; ".begin" and ".end" are appended to it.
        /// </summary>
        private readonly string _animationGroup;

        public static string KindCode()
        {
            return "dornenor.entityAction.GiveItem";
        }

        public GiveItemAction()
        {
            RegisterState("Hit", Hit, true, null, false);
            RegisterState("End", End, true, null, false);
            _animationGroup = "dornenor.emote.DockItem";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, _animationGroup + ".begin", "Hit");
            // Turns off the tile placement preview on the held item for the duration of the give.
            entity.Inventory.ActiveItem().Item.ShowTilePlacementPreview = false;
        }

        public void Hit(Entity entity, EntityUniverseFacade facade)
        {
            // The active item is read again at Hit, and a null stack logs and cancels without
            // playing the end animation.
            var itemStack = entity.Inventory.ActiveItem();
            if (itemStack.IsNull())
            {
                Plukit.Base.Logger.WriteLine("Not holding a tool during a tool action");
                Cancel(entity);
                return;
            }
            if (!itemStack.Item.Same(entity.PlayerEntityLogic.ItemToGive) ||
                !itemStack.Item.CanBeGifted())
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            // Requires at least one of ItemToGive to be present in the inventory.
            if (!entity.Inventory.HasItem(new ItemStack(entity.PlayerEntityLogic.ItemToGive, 1)))
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            EntityId ent;
            // If the player is not looking at an entity, the end animation plays with no gift.
            if (entity.PlayerEntityLogic.LookingAtEntity(out ent))
            {
                Entity target;
                if (!facade.TryGetEntity(ent, out target))
                {
                    RunAnimation(entity, _animationGroup + ".end", "End");
                    return;
                }
                var villagerLogic = target.VillagerEntityLogic;
                if (villagerLogic == null)
                {
                    RunAnimation(entity, _animationGroup + ".end", "End");
                    return;
                }
                // The villager logic performs the hand-over; this driver only plays the closing
                // animation afterwards.
                villagerLogic.InitiateGiveItem(entity, facade);
                RunAnimation(entity, _animationGroup + ".end", "End");
            }
            else
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
            }
        }

        /// <summary>
        /// OnCancel runs first, then NoNextAction ends the chain of states.
        /// </summary>
        public void End(Entity entity, EntityUniverseFacade facade)
        {
            OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
