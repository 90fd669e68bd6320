/*
 * Shows the box placer settings panel, filled in from the tool the player is holding. Start copies
 * the held tool's destructive and hollow flags into a blob and fires the settings effect. It then
 * finishes at once through End, without playing an animation.
 */
#region

using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using String = System.String;

#endregion

namespace Dornenor.EntityActions
{
	sealed class SetBoxPlacerSettingsEntityAction : EntityActionDriver
	{
		public SetBoxPlacerSettingsEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.SetBoxPlacerSettings";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Items.BuildingTools.BoxPlacerTool;

			// The settings live only on the tool, so holding anything else, or nothing, logs and
			// cancels instead of opening the panel.
			if (item == null)
			{
				Logger.WriteLine("Not holding Box Tool during Box Tool settings update");
				Cancel(entity);
				return;
			}

			var settings = BlobAllocator.Blob(true);
			settings.SetBool("destructive", item.destructiveMode);
			settings.SetBool("hollow", item.hollowMode);
			entity.Effects.Trigger(ShowBoxPlacerSettingsEffectBuilder.BuildTrigger(settings));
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

		/// <summary>
		/// Clears any queued follow-up action before the base cleanup in OnCancel.
		/// </summary>
		private void End(Entity entity)
		{
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
