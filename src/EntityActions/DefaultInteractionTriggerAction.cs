/*
 * Plays a two-part dock animation with no other effect. Start runs ".begin" into Hit, Hit runs
 * ".end" into End, and End cancels the action and queues no next action. Both states are
 * registered as cancellable.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
	internal sealed class DefaultInteractionTriggerAction : EntityActionDriver
	{
		private readonly string _animationGroup;

		public static string KindCode()
		{
			return "dornenor.entityAction.DefaultInteractionTriggerAction";
		}

		public DefaultInteractionTriggerAction()
		{
			RegisterState("Hit", Hit, cancellable: true);
			RegisterState("End", End, cancellable: true);
			// Holds the animation group for both stages; ".begin" and ".end" are appended to it
			// when each animation is run.
			this._animationGroup = "dornenor.emote.DockItem";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, this._animationGroup + ".begin", "Hit");
		}

		public void Hit(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, this._animationGroup + ".end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			// OnCancel runs before NoNextAction, so cancel handling in the base driver happens
			// even on a normal finish.
			OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
