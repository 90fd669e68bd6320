using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.FarmAnimals {
	/// <summary>
	/// Builds the behaviour that makes an animal walk after a nearby player holding a food from its
	/// template's EatsItems list. Each Instance call returns a fresh behaviour, so no player or
	/// timing state is shared between animals.
	/// </summary>
	public class FollowFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

		public static string KindCode = "dornenor.farmAnimalBehaviour.Follow";

		string IFarmAnimalEntityBehaviourBuilder.Kind() {
			return KindCode;
		}

		IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
			return new FollowFarmAnimalEntityBehaviour();
		}

		public static IFarmAnimalEntityBehaviour Instance() {
			return new FollowFarmAnimalEntityBehaviour();
		}

		// This compares the given activeItem with all valid food items defined in the template. Please remember that the item may have components, so it cannot simply be compared via its code.
		internal static bool CanItemActivateBehaviour(FarmAnimalSpecification specification, Item activeItem) {
			foreach (Blob prototype in specification.Template.EatsItems) {
				// A fresh item is spawned from each prototype on every call, so the cost grows
				// with the number of listed foods; an empty list means nothing ever activates the
				// behaviour.
				var food = GameContext.ItemDatabase.SpawnItem(prototype, null);
				if (food.Same(activeItem))
					return true;
			}
			return false;
		}

		// This checks if there is a player in range and the player has a suitable carried item.
		internal static bool CanActivateBehaviour(FarmAnimalEntityLogic logic, Entity entity, EntityUniverseFacade facade) {
			// Only the single nearest player is checked, so a farther player holding food is
			// ignored while a closer empty-handed player stands in range.
			Entity nearest = facade.FindNearestEntityInRange(entity.Physics.Position, Constants.FarmAnimalPlayerSearchDistance, (Entity other) => other.Logic is PlayerEntityLogic);
			if (nearest != null) {
				if (CanItemActivateBehaviour(logic.Specification, nearest.Inventory.ActiveItem().Item)) {
					return true;
				}
			}
			return false;
		}

		private class FollowFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
			private bool _pickedPlayer;
			private EntityId _player;
			private Heading _heading;
			private Timestep _deflectionTimeStep;
			private Timestep _actionTimeStep;

			string IFarmAnimalEntityBehaviour.Kind() {
				return KindCode;
			}

			// Since this behavior has movements, we need to update it regularly. This involves adjusting the path as the player walks around, and checking if it is still OK for this behavior to stay active.
			void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {

				Entity player;
				// The player is chosen once, on the first update, unless Associate already picked
				// one; later updates only look that player up by id.
				if (!_pickedPlayer) {
					_pickedPlayer = true;
					Entity nearest = facade.FindNearestEntityInRange(entity.Physics.Position, Constants.FarmAnimalPlayerSearchDistance, (Entity other) => other.Logic is PlayerEntityLogic);
					if (nearest == null) {
						logic.GoIdleBehaviour();
						return;
					}
					player = nearest;
					_player = player.Id;
				} else {
					// If the player disappears, change back to an idle behavior
					if (!facade.TryGetEntity(_player, out player)) {
						logic.GoIdleBehaviour();
						return;
					}
				}

				// If the player doesn't carry the relevant item anymore, change back to an idle behavior
				if (!CanItemActivateBehaviour(logic.Specification, player.Inventory.ActiveItem().Item)) {
					logic.GoIdleBehaviour();
				} else {
					// If the player has moved too far away, use an idle movement again
					Vector3D offset = player.Physics.Position - entity.Physics.Position;
					// Length is compared twice below; the 2.5 inner radius leaves the animal
					// standing and looking at the player instead of pushing into them.
					if (offset.Length() >= Constants.FarmAnimalFollowDistance) {
						logic.GoIdleBehaviour();
					} else if (offset.Length() < 2.5) {
						// if the player is close by, just look at him, but don't start walking again
						logic.SetLookAt(player.Id);
					} else {
						// update the path only periodically, instead of every frame
						if (timestep - _actionTimeStep >= 500000) {
							_actionTimeStep = timestep;
							_heading = Heading.FromVector(offset);
						}
						Heading heading = Heading.Lerp(logic.Heading(), _heading, logic.Specification.Template.TurnSmoothingFactor);

						logic.SetHeading(heading);
						logic.WalkTowards(heading);

						// If the the animal gets deflected and cannot walk for a while, change back to an idle behavior
						if (logic.IsWalkingDeflected()) {
							// The deflection start is recorded once and kept while deflection
							// lasts; being deflected for more than 1000000 units gives up
							// following.
							if (_deflectionTimeStep.IsNull()) {
								_deflectionTimeStep = timestep;
							}
							if (timestep - _deflectionTimeStep > 1000000) {
								logic.GoIdleBehaviour();
								return;
							}
						} else {
							// Any undeflected update resets the timer, so only continuous
							// deflection ends the behaviour.
							_deflectionTimeStep = Timestep.Null;
						}
						// Physics deviation nudges the stored heading each update so the walk path
						// wanders slightly instead of running perfectly straight.
						_heading += entity.Physics.Deviation.X_() * Constants.FarmAnimalWanderDeviationFactor;
					}
				}
			}

			bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
				return false;
			}

			void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) {
			}
			void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) {
			}
			void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) {
			}

			public bool IsSwitchable() {
				return true;
			}

			/// <summary>
			/// Lets the caller fix the player in advance, which skips the nearest-player search on
			/// the first update.
			/// </summary>
			public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
				_pickedPlayer = true;
				_player = interactor.Id;
			}

			public void Stop(FarmAnimalEntityLogic logic) {
				logic.SetLookAt(EntityId.NullEntityId);
			}

		}

	}
}
