/*
 * Entity action that fires the effect to show the guides menu and plays an emote animation. When
 * that animation reaches its "End" state, it tells the action facade that no follow-up action
 * comes next.
 */
using Dornenor.Logic;
using Dornenor.Effects;

namespace Dornenor.EntityActions
{
    internal sealed class OpenGuidesMenuAction : EntityActionDriver
    {
        public OpenGuidesMenuAction()
        {
            // The name registered here must match the state string passed to RunAnimation in
            // Start, so that the animation's end is routed to End.
            RegisterState("End", End);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.OpenGuidesMenu";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            entity.Effects.Trigger(ShowGuidesMenuEffectBuilder.BuildTrigger());
            RunAnimation(entity, "dornenor.emote.UndockItem.end", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
