/*
 * Shows the face extruder settings panel, filled in from the tool the player is holding. Start
 * copies the held tool's destructive and allow-gaps flags into a top-level blob and fires the
 * settings effect. It then ends at once through End, with no animation.
 */
#region

using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using String = System.String;

#endregion

namespace Dornenor.EntityActions
{
	sealed class SetFaceExtruderSettingsEntityAction : EntityActionDriver
	{
		public SetFaceExtruderSettingsEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.SetFaceExtruderSettings";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Items.BuildingTools.FaceExtruderTool;

			// Any other held item, or none, logs and cancels, since there are no settings to show.
			if (item == null)
			{
				Logger.WriteLine("Not holding Face Extruder Tool during Face Extruder Tool settings update");
				Cancel(entity);
				return;
			}

			var settings = BlobAllocator.Blob(true);
			settings.SetBool("destructive", item.destructiveMode);
			// The key is spelled "allowgaps" in lower case while the field is allowGaps; the
			// settings effect receives the value under this key.
			settings.SetBool("allowgaps", item.allowGaps);
			entity.Effects.Trigger(ShowFaceExtruderSettingsEffectBuilder.BuildTrigger(settings));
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
