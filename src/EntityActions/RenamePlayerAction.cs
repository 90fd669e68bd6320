/*
 * Opens the rename prompt for a player and plays a two-part use animation around it. Start packs
 * the entity id, the current display name and a player flag into a blob for the renamer effect.
 * The begin animation leads to Do, and Do's end animation leads to End.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using String = System.String;

namespace Dornenor.EntityActions
{
	sealed class RenamePlayerAction : EntityActionDriver
	{
		public RenamePlayerAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.RenamePlayer";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			var blob = BlobAllocator.Blob(true);
			blob.SetLong("id", entity.Id.Id);
			blob.SetString("currentName", entity.PlayerEntityLogic.DisplayName());
			blob.SetBool("player", true);

			entity.Effects.Trigger(ShowRenamerEffectBuilder.BuildTrigger(blob));
			RunAnimation(entity, "dornenor.emote.UseObject.begin", "Do");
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
		/// Every path finishes here: no follow-up action is queued, then OnCancel runs the base
		/// cleanup directly.
		/// </summary>
		private void End(Entity entity)
		{
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
