/*
 * Villager instinct that adds no behaviour of its own. On each update it zeroes the intent
 * velocity unless the villager is walking. It ignores clicks, restores nothing and stores only its
 * kind code.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Entities {
	public class VillagerNoopInstinct : IVillagerEntityInstinct {

		public string Kind() {
			return KindCode();
		}

		public void Update(VillagerEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
			// Stopping only when the villager is not walking leaves movement from the logic's own
			// walking untouched.
			if (!logic.IsWalking()) {
				entity.Physics.ApplyIntentVelocity3D(Vector3D.Zero);
			}
		}

		public void InteractClick(VillagerEntityLogic logic, Entity entity, Timestep step, EntityUniverseFacade facade) {
		}

		public void Store(VillagerEntityLogic logic, Blob blob) {
			blob.SetString("kind", Kind());
		}

		public void StorePersistenceData(VillagerEntityLogic logic, Blob blob) {
			Store(logic, blob);
		}

		public void Restore(VillagerEntityLogic logic, Blob blob) {
		}
		
		public void Bind(VillagerEntityLogic villagerEntityLogic, Blob config) {
		}

		public static string KindCode() {
			return "";
		}
	}
}
