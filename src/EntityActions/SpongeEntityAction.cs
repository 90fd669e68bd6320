/*
 * Applies a held SpongeTool once per Main click. Start plays the begin animation, applies the tool
 * and sets the "charge" cookie to 0. Begin moves to the end animation. While that runs, EndUpdate
 * restarts on a new Main click, and End sets "charge" to -1.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Gathering.Sponge;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
	internal sealed class SpongeEntityAction : EntityActionDriver
	{
		public SpongeEntityAction()
		{
			RegisterState("Begin", Begin, true);
			RegisterState("End", End, true, EndUpdate);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.Sponge.Start";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			// The animation starts before the tool check, so a missing sponge cancels after the
			// animation was requested.
			RunAnimation(entity, "dornenor.emote.DockItem.begin", "Begin");

			var tool = entity.Inventory.ActiveItem().Item as SpongeTool;
			if (tool == null)
			{
				Logger.WriteLine("Not holding sponge during a sponge action");
				Cancel(entity);
				return;
			}

			tool.Apply(entity, facade);
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
		}

		public void Begin(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
		}

		public void EndUpdate(Entity entity, EntityUniverseFacade facade)
		{
			// DownClick is used rather than Down, so only a new click during the end animation
			// restarts.
			if (entity.Controller.ControlState(ControlAxis.Main).DownClick)
			{
				Start(entity, facade);
			}
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
		}
	}
}
