/*
 * Drives renaming a farm animal the entity is looking at. Start checks the target, plays the begin
 * half of the use-object animation and triggers the renamer effect. The animation then leads to
 * the Do state, which plays the end half and leads to End. End clears the next action and cancels.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.EntityActions {
	internal sealed class RenameEntityAction : EntityActionDriver {
		
		public RenameEntityAction() {
			RegisterState("Do", Do, true);
			RegisterState("End", End, true);
		}
		
		public new static string KindCode() {
			return "dornenor.entityAction.Rename";
		}
		
		public override string Kind() {
			return KindCode();
		}
		
		public override void Start(Entity entity, EntityUniverseFacade facade) {
			EntityId targetId;
			Entity targetEntity;
			// Ends at once when nothing valid is looked at or the looked-at entity is not a
			// renameable animal.
			if(entity.Logic.ItemFacade.LookingAtEntity(out targetId) && facade.TryGetEntity(targetId, out targetEntity)) {
				if(targetEntity.FarmAnimalEntityLogic != null && !targetEntity.FarmAnimalEntityLogic.Specification.NpcPet) {
					RunAnimation(entity, "dornenor.emote.UseObject.begin", "Do");
					Blob blob = BlobAllocator.Blob(true);
					// Carries the target's numeric id and its current name so the renamer can
					// identify and prefill it.
					blob.SetLong("id", targetEntity.Id.Id);
					blob.SetString("currentName", targetEntity.FarmAnimalEntityLogic.Specification.Name);
					blob.SetBool("player", false);
					entity.Effects.Trigger(Dornenor.Effects.ShowRenamerEffectBuilder.BuildTrigger(blob));
					return;
				}
				// Reached for a non-animal target or an animal flagged NpcPet; no animation runs
				// and the action ends at once.
				End(entity);
			} else {
				End(entity);
			}
		}
		
		public void Do(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}
		
		public void End(Entity entity, EntityUniverseFacade facade) {
			End(entity);
		}
		
		private void End(Entity entity) {
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
