/*
 * Shears a farm animal in two steps. Start checks that shears are held and that the looked-at
 * entity is a shearable farm animal, reporting each failure as an item-use notice, then records
 * the target and plays the shearing emote into End. End looks the target up again by the stored id
 * and spawns its wool. Every path finishes with NoNextAction.
 */
using Dornenor.Effects;
using Dornenor.FarmAnimals;
using Dornenor.Items.FarmAnimals;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.EntityActions
{
	internal class ShearsEntityAction : EntityActionDriver
	{
		public ShearsEntityAction() {
			this.RegisterState("Start", this.Start, true, null);
			this.RegisterState("End", this.End, true, null);
			this.RegisterState("Stop", this.Stop, true, null);
		}

		public static string KindCode() {
			return "dornenor.entityAction.Shears";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Cancels the action as a side effect when the active item is not shears, so callers only
		/// need to stop.
		/// </summary>
		private bool TryGetShears(Entity entity, out ShearsTool shearsTool) {
			shearsTool = entity.Inventory.ActiveItem().Item as ShearsTool;
			if(shearsTool != null) {
				return true;
			}

			Cancel(entity);
			return false;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			ShearsTool shearsTool;
			if(!TryGetShears(entity, out shearsTool)) {
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			EntityId entityId;
			if(!entity.Logic.ItemFacade.LookingAtEntity(out entityId)) {
				BaseEffects.ItemUseFail(entity, "dornenor.notifications.shears.NotLookingAtShearableAnimal", NotificationParams.EmptyParams);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			Entity animalEntity;
			if(!facade.TryGetEntity(entityId, out animalEntity)) {
				BaseEffects.ItemUseFail(entity, "dornenor.notifications.shears.NotLookingAtShearableAnimal", NotificationParams.EmptyParams);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			FarmAnimalEntityLogic farmAnimalEntityLogic = animalEntity.FarmAnimalEntityLogic;
			if(farmAnimalEntityLogic == null) {
				BaseEffects.ItemUseFail(entity, "dornenor.notifications.shears.NotLookingAtShearableAnimal", NotificationParams.EmptyParams);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			if(!farmAnimalEntityLogic.IsShearable()) {
				// The animal supplies its own reason and display name for the notice, and may play
				// a fail emote.
				BaseEffects.ItemUseFail(entity, farmAnimalEntityLogic.GetNotShearableNotification(), NotificationParams.CreateFromString(farmAnimalEntityLogic.DisplayName()));
				farmAnimalEntityLogic.FailEmoteIfIdle(entity);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			// The id is stored so End shears the animal picked at the start even if the player
			// looks elsewhere during the emote.
			entity.PlayerEntityLogic.ActionFacade.SetActionCookie("shearTarget", entityId.Id);
			farmAnimalEntityLogic.StartShearing(entity);
			this.RunAnimation(entity, "dornenor.emote.Shearing", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			// Defaults to the null entity id, so reaching End without a recorded target stops with
			// no effect.
			long actionCookie = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("shearTarget", EntityId.NullEntityId.Id);
			if(actionCookie == EntityId.NullEntityId.Id) {
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			ShearsTool shearsTool;
			// Switching away from the shears during the emote cancels the action before any wool
			// is spawned.
			if(!TryGetShears(entity, out shearsTool)) {
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			Entity animalEntity;
			if(!facade.TryGetEntity((EntityId)actionCookie, out animalEntity)) {
				BaseEffects.ItemUseFail(entity, "dornenor.notifications.shears.NotLookingAtShearableAnimal", NotificationParams.EmptyParams);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			FarmAnimalEntityLogic farmAnimalEntityLogic = animalEntity.FarmAnimalEntityLogic;
			if(farmAnimalEntityLogic == null) {
				BaseEffects.ItemUseFail(entity, "dornenor.notifications.shears.NotLookingAtShearableAnimal", NotificationParams.EmptyParams);
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			farmAnimalEntityLogic.SpawnWool(entity, facade);
			entity.Logic.ActionFacade.NoNextAction();
		}

		public void Stop(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
