/*
 * Drives a one-off feeding in which a farm animal eats one unit of the food the interacting player
 * held, then plays happy effects. Associate records the player and that item. Update then steps
 * through state methods held in the _state delegate: StartUpdate, EatingBegin, EatingEnd and
 * HappyEnd. Each state returns true to hand over within the same update, or false to wait. Eating
 * lowers hunger by the food's FeedAmount and raises mood and poop by one; a failed check or the
 * end of the chain returns the animal to idle.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;

namespace Dornenor.FarmAnimals {
	internal class EatFromHandFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

		public static string KindCode = "dornenor.farmAnimalBehaviour.EatFromHand";

		string IFarmAnimalEntityBehaviourBuilder.Kind() {
			return KindCode;
		}

		IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
			return new EatFromHandFarmAnimalEntityBehaviour();
		}

		/// <summary>
		/// Like the interface method, returns a new instance with fresh state on each call.
		/// </summary>
		public static IFarmAnimalEntityBehaviour Instance() {
			return new EatFromHandFarmAnimalEntityBehaviour();
		}

		private class EatFromHandFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
			private Item _foodItem = Item.NullItem;
			/// <summary>
			/// Current state step; it is null until the first Update, which starts the chain at
			/// StartUpdate.
			/// </summary>
			private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
			private bool _initialized;
			private EntityId _player;
			/// <summary>
			/// An absolute timestep: the current step plus the value returned by the effect call.
			/// States wait until the step passes it.
			/// </summary>
			private Timestep _timeout;
			/// <summary>
			/// Set once the animal has eaten; it routes EatingEnd to HappyEnd and lets Update
			/// switch the animal to following.
			/// </summary>
			private bool _moodIncreased;

			string IFarmAnimalEntityBehaviour.Kind() {
				return KindCode;
			}

			void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
				// On the first Update the animal turns toward the player once, which can already
				// send it idle if the player is gone or more than 16 units away.
				if (!_initialized) {
					UpdateLookAt(logic, entity, facade);
					_initialized = true;
				}
				if (_state == null) _state = this.StartUpdate;
				// loop through states as long as a state hands over immediately to the next one.
				while (_state(logic, entity, timestep, facade)) {
				}

				// check if the player still holds a suitable item and go straight into the follow behaviour if possible.
				Entity player;
				if (_moodIncreased && facade.TryGetEntity(_player, out player)) {
					// This runs after the state steps every update, so once the animal has eaten and
					// the player still holds a suitable food, the animal switches to following.
					if (FollowFarmAnimalEntityBehaviourBuilder.CanItemActivateBehaviour(logic.Specification, player.Inventory.ActiveItem().Item)) {
						logic.SwitchBehaviour(FollowFarmAnimalEntityBehaviourBuilder.Instance());
					}
				}
			}

			private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
				// There are three preconditions, and failing any one ends the behaviour: the
				// animal is hungry (hunger 2 or more), the player still exists, and the player
				// holds at least one of the recorded food item.
				if (!logic.Status.IsHungry()) {
					logic.GoIdleBehaviour();
					return false;
				}
				Entity player;
				if (!facade.TryGetEntity(_player, out player)) {
					logic.GoIdleBehaviour();
					return false;
				}
				int amount = player.Inventory.CountItems(_foodItem);
				if (amount <= 0) {
					logic.GoIdleBehaviour();
					return false;
				}
				// Exactly one unit is taken from the player before any effect plays.
				player.Inventory.ConsumeItem(new ItemStack(_foodItem, 1), "");

				_timeout = timestep + logic.DoEatingEffects(".begin");
				_state = EatingBegin;
				return true;
			}
			private bool EatingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
				// Returning false ends the Update loop for this step, so this state is retried on
				// the next update.
				if (timestep <= _timeout) return false;
				// The food's feeder component supplies the hunger reduction; for example,
				// FeedAmount 2 on hunger 3 gives hunger 1, which is no longer hungry.
				var component = _foodItem.GetComponents().Get<FeederHelperComponentBuilder.FeederHelperComponent>();
				var feedEffect = component.FeedAmount;
				logic.Status.AdjustHunger(-feedEffect);

				logic.Status.AdjustMood(1);
				logic.Status.AdjustPoops(1);
				_moodIncreased = true;

				_timeout = timestep + logic.DoEatingEffects(".end");
				_state = EatingEnd;
				return true;
			}
			private bool EatingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
				if (timestep <= _timeout) return false;
				if (_moodIncreased) {
					_timeout = timestep + logic.DoHappyEffects();
					_state = HappyEnd;
					return true;
				}
				Entity player;
				if (facade.TryGetEntity(_player, out player)) {
					var playerLogic = player.PlayerEntityLogic;
					if (playerLogic != null) {
						Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode(logic.GetInteractionNotification(), entity.Step, NotificationParams.CreateFromString(logic.DisplayName()), false);
						playerLogic.ShowNotification(notification);
					}
				}
				logic.GoIdleBehaviour();
				return false;
			}
			private bool HappyEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
				// While the happy effects run, the animal keeps facing the player; once the
				// timeout passes, it returns to idle.
				if (timestep <= _timeout) {
					UpdateLookAt(logic, entity, facade);
					return false;
				}
				logic.GoIdleBehaviour();
				return false;
			}

			bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
				return false;
			}

			// This makes sure that the animal looks at the player if it is nearby.
			private void UpdateLookAt(FarmAnimalEntityLogic logic, Entity entity, EntityUniverseFacade facade) {
				Entity player;
				if (!facade.TryGetEntity(_player, out player)) {
					logic.GoIdleBehaviour();
				} else {
					Vector3D offset = player.Physics.Position - entity.Physics.Position;
					// Beyond 16 units the feeding is abandoned.
					if (offset.Length() > 16) {
						logic.GoIdleBehaviour();
					} else {
						Heading heading = Heading.FromVector(offset);
						// The heading eases toward the player by TurnSmoothingFactor. The look-at
						// target is set only when the X difference between the current and
						// smoothed heading is under π/8 (22.5 degrees), but the heading is updated
						// either way.
						Heading smoothHeading = Heading.Lerp(logic.Heading(), heading, logic.Specification.Template.TurnSmoothingFactor);
						if (Math.Abs((logic.Heading() - smoothHeading).X) < Math.PI / 8) logic.SetLookAt(_player);

						logic.SetHeading(smoothHeading);
					}
				}
			}

			/// <summary>
			/// Nothing is written or read, so progress through the eating states is not kept in the
			/// blob.
			/// </summary>
			void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) {
			}
			void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) {
			}
			void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) {
			}

			public bool IsSwitchable() {
				return false;
			}

			/// <summary>
			/// Supplies the player and food that Update relies on: StartUpdate later counts and
			/// consumes this exact item.
			/// </summary>
			public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
				_player = interactor.Id;
				_foodItem = interactor.Inventory.ActiveItem().Item;
			}

			/// <summary>
			/// Clears the look-at target that UpdateLookAt may have set.
			/// </summary>
			public void Stop(FarmAnimalEntityLogic logic) {
				logic.SetLookAt(EntityId.NullEntityId);
			}

		}

	}
}
