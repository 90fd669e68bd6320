/*
 * Reacts once to a player petting a farm animal, then keeps the animal facing that player until
 * the petting delay passes. Associate stores the petter's id, and Update looks it up again on
 * every call. The first successful Update records the petting, picks the animal's effects and
 * turn-away angle from its mood, plays an expression and shows a notification to a player. Later
 * updates only turn and look. When the delay ends, the animal either switches to the follow
 * behaviour or goes idle, depending on the item the player is holding.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Expressions;
using Dornenor.Logic;
using Dornenor.Notifications;


namespace Dornenor.FarmAnimals {
    public class PettingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

        public static string KindCode = "dornenor.farmAnimalBehaviour.Petting";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new PettingFarmAnimalEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance() {
            return new PettingFarmAnimalEntityBehaviour();
        }

        private class PettingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            private bool _initialized;
            private EntityId _player;
            private Timestep _timeout;
            private double _rotate;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                Entity player;
                if (!facade.TryGetEntity(_player, out player)) {
                    logic.GoIdleBehaviour();
                    return;
                }

                if (!_initialized) {
                    _initialized = true;
                    // Read before SetPettedToday changes it. It selects the expression mood and
                    // which notification is shown.
                    var previous = logic.IsPettedToday();
                    logic.SetPettedToday(player);

                    // A pet also toggles whether it follows this player.
                    if (logic is Dornenor.FarmAnimals.Pets.PetEntityLogic) (logic as Dornenor.FarmAnimals.Pets.PetEntityLogic).ToggleFollowingPlayer(player);

                    if (logic.Status.IsInGoodMood()) logic.DoHappyEffects(); else logic.DoUnhappyEffects();
                    _timeout = timestep + logic.PettingDelayLength;

                    // The turn-away angle depends on mood: PI when horrible, PI/3 when bad, and
                    // zero otherwise, so an animal in a good mood faces the player. For example, a
                    // bad mood gives PI/3 or -PI/3 once the random sign below is applied.
                    if (logic.Status.IsInHorribleMood()) _rotate = System.Math.PI;
                    else if (logic.Status.IsInBadMood()) _rotate = System.Math.PI / 3.0;

                    _rotate *= GameContext.RandomSource.NextBool() ? 1 : -1;

                    // When the animal was already petted today, the expression uses its current
                    // mood; otherwise it uses Moods.NoEfect.
                    logic.PlayPettedExpression(GameContext.RandomSource, previous ? logic.Status.GetMood() : Moods.NoEfect, timestep);

                    var playerEnity = player.PlayerEntityLogic;
                    // Only player entities get a notification. A repeat petting uses the animal's
                    // own interaction notification code, and a first petting uses the petting
                    // code. Both pass the animal's display name.
                    if (playerEnity != null) {
                        if (previous) {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(logic.GetInteractionNotification(), entity.Step, NotificationParams.CreateFromString(logic.DisplayName()), false);
                            playerEnity.ShowNotification(notification);
                        } else {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.farmAnimal.Petting", entity.Step, NotificationParams.CreateFromString(logic.DisplayName()), false);
                            playerEnity.ShowNotification(notification);
                        }
                    }
                }

                Vector3D direction = player.EyesPosition() - entity.EyesPosition();
                if (direction.Length() > 16.0) {
                    logic.GoIdleBehaviour();
                    return;
                }

                Heading targetHeading = Heading.FromVector(direction).RotateX((float)_rotate);
                Heading heading = Heading.Lerp(logic.Heading(), targetHeading, logic.Specification.Template.TurnSmoothingFactor);

                // Look-at is set only once the X change in heading for this update is under PI/8.
                if (System.Math.Abs((logic.Heading() - heading).X) < System.Math.PI / 8.0) {
                    logic.SetLookAt(_player);
                }

                logic.SetHeading(heading);
                // Keeps turning and looking until the timeout passes.
                if (_timeout > timestep) return;

                // After the delay, the animal switches to follow if the player's active item can
                // activate that behaviour for this animal's specification, and goes idle
                // otherwise.
                if (FollowFarmAnimalEntityBehaviourBuilder.CanItemActivateBehaviour(logic.Specification, player.Inventory.ActiveItem().Item)) logic.SwitchBehaviour(FollowFarmAnimalEntityBehaviourBuilder.Instance());
                else logic.GoIdleBehaviour();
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
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
                _player = interactor.Id;
            }

            public void Stop(FarmAnimalEntityLogic logic) {
                // Clears the look-at target so the animal stops tracking the player.
                logic.SetLookAt(EntityId.NullEntityId);
            }
        }
    }
}
