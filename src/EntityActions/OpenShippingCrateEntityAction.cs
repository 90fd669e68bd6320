/*
 * Hands out a shipping dock's inbox, tracked by the inboxState cookie on the dock's own entity.
 * With the inbox full, Start plays the open emote and drops the stored cash as currency stacks,
 * plus each stored item, at the inbox dock on behalf of the dock owner, then clears the inbox. The
 * cookie moves from full to changing, and the Open state sets it to empty once the open emote
 * ends. While the cookie reads changing, Start does nothing.
 */
using Plukit.Base;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items.Currency;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
    internal sealed class OpenShippingCrateEntityAction : EntityActionDriver
    {
        public OpenShippingCrateEntityAction()
        {
            RegisterState("Open", Open, false, null);
            RegisterState("Wait", Wait, false, null);
        }

        public static string KindCode() => "dornenor.entityAction.OpenShippingCrateAction";
        public override string Kind() => KindCode();

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            // Only a full inbox is paid out; any other value except changing falls through to the
            // wait emote below.
            if (entity.Logic.ActionFacade.GetActionCookie("inboxState", "") == "full")
            {
                Entity ownerEntity;

                var logic = entity.Logic as ShippingDockTileStateEntityLogic;
                if (logic == null)
                {
                    // An entity without shipping dock logic cannot be paid out, so its cookie is
                    // simply moved to changing.
                    entity.Logic.ActionFacade.SetActionCookie("inboxState", "changing");
                }
                else
                {
                    // If the owner entity is not found, nothing is spawned and the cookie stays
                    // full.
                    if (facade.TryGetEntityByGUID(logic.Owner, out ownerEntity))
                    {
                        RunAnimation(entity, "dornenor.emote.tile.shippingDock.open", "Open");

                        // The place sound and the effect trigger play only when there is cash or
                        // items to hand out, and each only if configured.
                        if (logic.InboxCash > 0 || logic.InboxItemCount > 0)
                        {
                            var inboxDock = logic.GetInboxDock();
                            var soundName = inboxDock.Config;

                            if (!soundName.PlaceSoundGroup.IsNullOrEmpty())
                            {
                                BaseEffects.PlaySound(entity, soundName.PlaceSoundGroup, -1.0);
                            }
                            if (!soundName.EffectTrigger.IsNullOrEmpty())
                            {
                                inboxDock.EffectQueue.Trigger(new EffectTrigger(soundName.EffectTrigger));
                            }
                        }

                        var random = GameContext.RandomSource;
                        // Cash is split into currency stacks by Currency.ConvertAmount. Each stack
                        // is dropped like an item, with an upward speed of 5 and random horizontal
                        // offsets added to the entity's velocity.
                        foreach (var stack in Currency.ConvertAmount(logic.InboxCash))
                            ItemEntityBuilder.SpawnDroppedItem(
                                ownerEntity, facade,
                                stack, logic.GetInboxDock().GetWorldPosition(),
                                entity.Physics.Velocity + new Vector3D(random.Next(-2, 2), 5, random.Next(-2, 2)), Vector3D.Zero,
                                SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup
                            );

                        if (logic.InboxItemCount > 0)
                        {
                            for (var i = 0; i < logic.InboxItemCount; i++)
                            {
                                // Slots holding the null item are skipped.
                                if (logic.InboxItems[i].Item != Items.Item.NullItem)
                                {
                                    ItemEntityBuilder.SpawnDroppedItem(
                                        ownerEntity, facade,
                                        logic.InboxItems[i], logic.GetInboxDock().GetWorldPosition(),
                                        entity.Physics.Velocity + new Vector3D(random.Next(-2, 2), 5, random.Next(-2, 2)), Vector3D.Zero,
                                        SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup
                                    );
                                }
                            }
                        }

                        // The inbox is cleared only after all drops were spawned from its
                        // contents.
                        logic.ClearInbox();
                        entity.Logic.ActionFacade.SetActionCookie("inboxState", "changing");
                    }
                }
            }
            else if (entity.Logic.ActionFacade.GetActionCookie("inboxState", "") != "changing")
            {
                RunAnimation(entity, "dornenor.emote.tile.shippingDock.wait", "Wait");
                entity.Logic.ActionFacade.SetActionCookie("inboxState", "empty");
            }
        }

        public void Open(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.SetActionCookie("inboxState", "empty");
            RunAnimation(entity, "dornenor.emote.tile.shippingDock.wait", "Wait");
        }

        /// <summary>
        /// A resting state with no work of its own.
        /// </summary>
        public void Wait(Entity entity, EntityUniverseFacade facade) { }
    }
}
