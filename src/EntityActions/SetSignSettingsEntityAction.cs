/*
 * Opens the sign editing panel for the sign the player is looking at. Start resolves the targeted
 * tile and fetches its tile state logic, and it goes on only if that logic is a sign; each failed
 * step cancels the action. The sign's own data is stored into a fresh blob and handed to the
 * settings effect, after which the action ends immediately.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.TileStates.Sign;
using String = System.String;

namespace Dornenor.EntityActions
{
	sealed class SetSignSettingsEntityAction : EntityActionDriver
	{
		public SetSignSettingsEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.SetSignSettings";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I location;
			Vector3I faceLocation;
			// No targeted tile means there is nothing to edit, so the action is cancelled and the
			// nested else branches are skipped.
			if (!entity.PlayerEntityLogic.LookingAtTile(out location, out faceLocation)) Cancel(entity);
			else
			{
				TileStateEntityLogic tileStateEntityLogic;

				if (!facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic)) Cancel(entity);
				else
				{
					// A tile state of any other kind logs and cancels rather than opening the
					// panel.
					if (tileStateEntityLogic as SignTileStateEntityLogic == null)
					{
						Logger.WriteLine("Not looking at sign while attempting to set sign settings");
						Cancel(entity);
					}
					else
					{
						var sign = tileStateEntityLogic as SignTileStateEntityLogic;
						var blob = BlobAllocator.Blob(true);
						// The blob is filled with whatever the sign's Data writes, and it is what
						// the panel receives as its starting state.
						sign.Data.Store(blob);
						entity.Effects.Trigger(ShowSignSettingsEffectBuilder.BuildTrigger(blob));
						End(entity, facade);
					}
				}
			}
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
