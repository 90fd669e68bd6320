/*
 * Shows the line placer settings panel for the held line tool. Unlike the box and sphere variants,
 * the flags are written into a nested child blob named "settings" rather than at the top level.
 * The trigger is then fired and the action ends immediately through End.
 */
#region

using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using String = System.String;

#endregion

namespace Dornenor.EntityActions
{
	sealed class SetLinePlacerSettingsEntityAction : EntityActionDriver
	{
		public SetLinePlacerSettingsEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.SetLinePlacerSettings";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Items.BuildingTools.LinePlacerTool;

			// A missing line tool logs and cancels before any blob is built.
			if (item == null)
			{
				Logger.WriteLine("Not holding Line Tool during Line Tool settings update");
				Cancel(entity);
				return;
			}

			var settings = BlobAllocator.Blob(true);
			// The destructive and supported flags go into this child blob, so whatever reads the
			// trigger has to look one level down under "settings".
			var blob = settings.FetchBlob("settings");
			blob.SetBool("destructive", item.destructiveMode);
			blob.SetBool("supported", item.supportedLines);
			entity.Effects.Trigger(ShowLinePlacerSettingsEffectBuilder.BuildTrigger(settings));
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
