/*
 * Shows the sphere placer settings panel for the held sphere tool. Start copies the tool's
 * destructive and hollow flags and its radius into a top-level blob and fires the settings effect.
 * It then ends the action at once through End.
 */
#region

using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using String = System.String;

#endregion

namespace Dornenor.EntityActions
{
	sealed class SetSpherePlacerSettingsEntityAction : EntityActionDriver
	{
		public SetSpherePlacerSettingsEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.SetSpherePlacerSettings";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Items.BuildingTools.SpherePlacerTool;

			// Any other held item logs and cancels before anything is sent.
			if (item == null)
			{
				Logger.WriteLine("Not holding Sphere Tool during Sphere Tool settings update");
				Cancel(entity);
				return;
			}

			var settings = BlobAllocator.Blob(true);
			settings.SetBool("destructive", item.destructiveMode);
			settings.SetBool("hollow", item.hollowMode);
			// The radius is written with SetLong, so the effect side receives it as a long.
			settings.SetLong("radius", item.radius);
			entity.Effects.Trigger(ShowSpherePlacerSettingsEffectBuilder.BuildTrigger(settings));
			End(entity, facade);
		}

		public void Do(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			End(entity);
		}

		private void End(Entity entity)
		{
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
