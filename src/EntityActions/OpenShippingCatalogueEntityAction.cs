/*
 * Opens the shipping catalogue with a wardrobe emote. Start fires the catalogue effect and an open
 * emote, then the Idle state replays the idle emote while IdleLoop polls the player's
 * shippingCatalogueDone cookie. Once that cookie is true, the close emote runs and End finishes
 * through OnCancel.
 */
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
    internal sealed class OpenShippingCatalogueEntityAction : EntityActionDriver
    {
        public OpenShippingCatalogueEntityAction()
        {
            RegisterState("Begin", Begin, false, null);
            RegisterState("Idle", Idle, true, IdleLoop);
            RegisterState("End", End, false, null);
        }

        public static string KindCode() => "dornenor.entityAction.OpenShippingCatalogue";
        public override string Kind() => KindCode();

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            entity.Effects.Trigger(ShowShippingCatalogueEffectBuilder.BuildTrigger());
            RunAnimation(entity, "dornenor.emote.Wardrobe.open", "Begin");
        }

        public void Begin(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
        }

        public void Idle(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
        }

        private void IdleLoop(Entity entity, EntityUniverseFacade facade)
        {
            var player = entity.PlayerEntityLogic;

            if (player.GetActionCookie("shippingCatalogueDone", false))
                RunAnimation(entity, "dornenor.emote.Wardrobe.close", "End");
        }

        /// <summary>
        /// Ends the chain and deletes the done cookie so the next opening does not close at once;
        /// End reuses this path.
        /// </summary>
        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();

            var player = entity.PlayerEntityLogic;
            player.DeleteActionCookie("shippingCatalogueDone");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            OnCancel(entity);
        }
    }
}
