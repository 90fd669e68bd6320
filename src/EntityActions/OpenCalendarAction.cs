/*
 * Opens the calendar by triggering its show effect, then plays the undock-item end animation and
 * ends in a state that schedules no next action.
 */
using System;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
	internal sealed class OpenCalendarAction : EntityActionDriver
	{
		public OpenCalendarAction()
		{
			this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), false, null, false);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.OpenCalendar";
		}

		public override string Kind()
		{
			return OpenCalendarAction.KindCode();
		}

		/// <summary>
		/// The effect fires right away, without waiting for the animation.
		/// </summary>
		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			entity.Effects.Trigger(ShowCalendarEffectBuilder.BuildTrigger());
			this.RunAnimation(entity, "dornenor.emote.UndockItem.end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
