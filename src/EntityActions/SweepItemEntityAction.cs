/*
 * Runs a broom sweep that keeps looping while the main control is held. Start leads through the
 * begin and start-sweep animations into the repeating Sweep state, which is registered with
 * SweepUpdate. SweepUpdate sweeps with the broom and ends the action when Alt is held. Sweep
 * triggers the broom's multi-entity sweep every few passes and chooses between looping and the
 * end-sweep animation. Per-action state lives in player action cookies, with the _sweepOnce field
 * as the fallback for entities without player logic.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions {
    internal sealed class SweepItemEntityAction : EntityActionDriver {
        /// <summary>
        /// First-pass flag used only when the entity has no player logic.
        /// </summary>
        private bool _sweepOnce;
        public SweepItemEntityAction() {
            // CheckChancel is paired with StartSweep, so holding Alt can end the action before
            // sweeping starts.
            RegisterState("StartSweep", StartSweep, true, CheckChancel, false);
            RegisterState("Sweep", Sweep, true, SweepUpdate, false);
            RegisterState("EndSweep", EndSweep);
            RegisterState("End", End);
        }

        public static string KindCode() {
            return "dornenor.entityAction.SweepItem";
        }

        public override string Kind() {
            return KindCode();
        }

        /// <summary>
        /// Rechecked in each state. A non-broom active item logs a message, cancels the action and
        /// makes the caller return.
        /// </summary>
        private bool TryGetBroom(Entity entity, out BroomTool broomTool) {
            broomTool = entity.Inventory.ActiveItem().Item as BroomTool;
            if (broomTool != null) return true;
            Logger.WriteLine("Not holding a broom during a broom action");
            Cancel(entity);
            return false;
        }

        public override void Start(Entity entity, EntityUniverseFacade facade) {
            BroomTool broomTool;
            if (!TryGetBroom(entity, out broomTool)) return;
            if (entity.PlayerEntityLogic != null) entity.PlayerEntityLogic.ActionFacade.SetActionCookie("sweepOnce", true);
            _sweepOnce = true;
            RunAnimation(entity, "dornenor.emote.Broom.begin", "StartSweep");
        }

        public void StartSweep(Entity entity, EntityUniverseFacade facade) {
            BroomTool broomTool;
            if (!TryGetBroom(entity, out broomTool)) return;
            RunAnimation(entity, "dornenor.emote.Broom.startSweep", "Sweep");
        }

        public void Sweep(Entity entity, EntityUniverseFacade facade) {
            BroomTool broomTool;
            if (!TryGetBroom(entity, out broomTool)) return;
            PlayerEntityLogic player = entity.PlayerEntityLogic;
            if (player != null) {
                //limit how often multistaxel pickup occurs
                long counter = player.ActionFacade.GetActionCookie("sweepCounter", 0L);
                // The counter is tested before it increments, so the multi-entity sweep runs on
                // the first pass and then once every SweepLoopsPerMultiSweepablePass passes. With
                // a value of 4, it runs on counter values 0, 4 and 8.
                if (counter++%Constants.SweepLoopsPerMultiSweepablePass == 0) broomTool.SweepMultiEntity(entity, facade);
                player.ActionFacade.SetActionCookie("sweepCounter", counter);

                //the "end" is really the start unless our sweep has really started
                if (!entity.Controller.ControlState(ControlAxis.Main).Down) {
                    // On the first pass sweepOnce is still true, so a released button loops once
                    // more instead of ending. After that, releasing the button goes to EndSweep.
                    if (player.ActionFacade.GetActionCookie("sweepOnce", true))
                        RunAnimation(entity, "dornenor.emote.Broom.loop", "Sweep");
                    else
                        RunAnimation(entity, "dornenor.emote.Broom.endSweep", "EndSweep");
                }
                else
                    RunAnimation(entity, "dornenor.emote.Broom.loop", "Sweep");
                // Cleared after the first pass so that later releases end the sweep.
                player.ActionFacade.SetActionCookie("sweepOnce", false);
            }
            else {
                //the "end" is really the start unless our sweep has really started
                if (!entity.Controller.ControlState(ControlAxis.Main).Down) {
                    if (_sweepOnce)
                        RunAnimation(entity, "dornenor.emote.Broom.loop", "Sweep");
                    else
                        RunAnimation(entity, "dornenor.emote.Broom.endSweep", "EndSweep");
                }
                else
                    RunAnimation(entity, "dornenor.emote.Broom.loop", "Sweep");
                _sweepOnce = false;
            }
        }

        public void SweepUpdate(Entity entity, EntityUniverseFacade facade) {
            BroomTool broomTool;
            if (!TryGetBroom(entity, out broomTool)) return;
            broomTool.Sweep(entity, facade);
            CheckChancel(entity, facade);
        }

        public void EndSweep(Entity entity, EntityUniverseFacade facade) {
            RunAnimation(entity, "dornenor.emote.Broom.end", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade) {
            entity.Logic.ActionFacade.NoNextAction();
            // Resets the counter so the next sweep starts with a multi-entity pass.
            if (entity.PlayerEntityLogic != null) entity.PlayerEntityLogic.ActionFacade.SetActionCookie("sweepCounter", 0L);
        }

        private void CheckChancel(Entity entity, EntityUniverseFacade facade) {
            if (entity.Controller.ControlState(ControlAxis.Alt).Down) End(entity, facade);
        }
    }
}
