/*
 * Triggers the play-game effect on the entity and plays the undock-item end animation. On reaching
 * End it schedules no next action, so the action lasts only as long as that animation.
 */
using System;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class PlayGameEntityAction : EntityActionDriver
    {
        public PlayGameEntityAction()
        {
            this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), false, null, false);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.PlayGame";
        }

        public override string Kind()
        {
            return PlayGameEntityAction.KindCode();
        }

        /// <summary>
        /// The effect fires before the animation starts and does not wait for it.
        /// </summary>
        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            entity.Effects.Trigger(PlayGameEffectBuilder.BuildTrigger());
            this.RunAnimation(entity, "dornenor.emote.UndockItem.end", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
