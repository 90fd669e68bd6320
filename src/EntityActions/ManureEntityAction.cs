/*
 * Applies a held ManureTool as a charge-and-release action. Start plays the begin animation and
 * sets the "charge" cookie to 0. While Main is held, Charge applies the tool each time an
 * animation finishes and loops the charge or hold animation. On release, Hit applies the tool once
 * more, plays the end animation and shows a notice if that application found no target. End clears
 * the next action and sets "charge" to -1.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Farming.Manure;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.EntityActions
{
	internal sealed class ManureEntityAction : EntityActionDriver
	{
		public ManureEntityAction()
		{
			// Begin maps to Charge, so the first callback after the begin animation already
			// applies the tool.
			RegisterState("Begin", Charge, true);
			RegisterState("Charge", Charge, true);
			RegisterState("Hit", Hit, true);
			RegisterState("End", End, true);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.Manure.Start";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Seed.begin", "Begin");
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
		}

		public void Charge(Entity entity, EntityUniverseFacade facade)
		{
			// The active item is re-checked in each state. If it isn't a ManureTool, the action is
			// logged and cancelled.
			var seeder = entity.Inventory.ActiveItem().Item as ManureTool;
			if (seeder == null)
			{
				Logger.WriteLine("Not holding manure during a manure action");
				Cancel(entity);
				return;
			}

			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.Seed.swing", "Hit");
				return;
			}

			var looking = seeder.Apply(entity, facade);
			// The return value of Apply picks the charge animation over the hold animation.
			RunAnimation(entity, looking ? "dornenor.emote.Seed.charge" : "dornenor.emote.Seed.hold", "Charge");
		}

		public void Hit(Entity entity, EntityUniverseFacade facade)
		{
			var seeder = entity.Inventory.ActiveItem().Item as ManureTool;
			if (seeder == null)
			{
				Logger.WriteLine("Not holding manure during a manure action");
				Cancel(entity);
				return;
			}

			bool looking = seeder.Apply(entity, facade);
			RunAnimation(entity, "dornenor.emote.Seed.end", "End");

			if (!looking)
			{
				// The notice fires when the final Apply returned false.
				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.WrongManureUse", entity.Step, NotificationParams.EmptyParams);
				entity.PlayerEntityLogic.ShowNotification(notification);
			}
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
		}
	}
}
