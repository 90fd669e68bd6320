/*
 * Drives fishing with a RodTool as a chain of states: begin, then cast or cast fail, then a wait
 * loop that moves to Hook when the tool reports a bite. A reel loop follows, moving to Catch once
 * the fish is caught, and every exit passes through End and Stop. Two action cookies carry state
 * between calls: wasRodCast turns on the distance check, and disallowCancelFishing blocks
 * cancelling while a catch is in hand. Cast through Hook also run CheckCancel, which ends fishing
 * when the alt control is held or the player leaves the cast's range.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Gathering.Rod;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal class RodEntityAction : EntityActionDriver
    {
        /// <summary>
        /// Holds the facade from the last Start, because OnCancel receives none; before any Start
        /// it is null.
        /// </summary>
        private EntityUniverseFacade _facade;
        public RodEntityAction()
        {
            RegisterState("Cast", Cast, true, CheckCancel);
            RegisterState("CastSuccess", CastSuccess, true, CheckCancel);
            RegisterState("Wait", Wait, true, CheckCancel);
            RegisterState("Hook", Hook, true, CheckCancel);
            RegisterState("Reel", Reel, true, null);
            RegisterState("Catch", Catch, true, null);
            RegisterState("End", End, true, null);
            RegisterState("Stop", Stop, true, null);
        }

        public static string KindCode() => "dornenor.entityAction.Rod";
        public override string Kind() => KindCode();

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);

            // Without a stored facade the rod UI cannot be hidden, so the cookies are left
            // unchanged as well.
            if (_facade == null)
                return;

            RodTool.HideRodUi(entity, _facade);
            // Resets both cookies so the next attempt starts without the distance check or the
            // cancel block.
            entity.Logic.ActionFacade.SetActionCookie("wasRodCast", false);
            entity.Logic.ActionFacade.SetActionCookie("disallowCancelFishing", false);
        }

        private bool TryGetRod(Entity entity, out RodTool rodTool)
        {
            rodTool = entity.Inventory.ActiveItem().Item as RodTool;
            if (rodTool != null)
                return true;
            Logger.WriteLine("Not holding a rod during a rod action");
            Cancel(entity);
            return false;
        }

        public void CheckCancel(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;

            var wasRodCast = entity.Logic.ActionFacade.GetActionCookie("wasRodCast", false);
            // Holding alt ends fishing at once; the range check applies only after a cast
            // succeeded, since wasRodCast is false until then.
            if (entity.Controller.ControlState(ControlAxis.Alt).Down || (wasRodCast && !rodTool.IsWithinDistance(entity)))
                End(entity, facade);
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            // Stored before any state runs so OnCancel can hide the rod UI later.
            _facade = facade;
            // Each fishing attempt starts out cancellable.
            entity.Logic.ActionFacade.SetActionCookie("disallowCancelFishing", false);
            RunAnimation(entity, "dornenor.emote.FishingRod.begin", "Cast");
        }

        public void Cast(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            if (rodTool.Hit(entity, facade))
                RunAnimation(entity, "dornenor.emote.FishingRod.cast", "CastSuccess");
            else
                RunAnimation(entity, "dornenor.emote.FishingRod.castFail", "End");
        }

        public void CastSuccess(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            // A tool that is already finished skips the wait loop.
            if (rodTool.IsFinished())
            {
                End(entity, facade);
            }
            else
            {
                // Only a successful CastSuccess turns the distance check on; Wait runs in the same
                // call either way.
                if (rodTool.CastSuccess(entity, facade))
                    entity.Logic.ActionFacade.SetActionCookie("wasRodCast", true);
                Wait(entity, facade);
            }
        }

        public void Wait(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            // Wait loops on itself: a bite goes to Hook, a finished tool goes to End, and anything
            // else replays the wait emote.
            RunAnimation(entity, "dornenor.emote.FishingRod.wait", rodTool.Wait(entity, facade) ? "Hook" : rodTool.IsFinished() ? "End" : "Wait");
        }

        public void Hook(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            rodTool.Hook(entity);
            RunAnimation(entity, "dornenor.emote.FishingRod.hook", rodTool.IsFinished() ? "End" : "Reel");
        }

        public void Reel(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            rodTool.StartReel(entity, facade);
            // Cancelling is blocked exactly while the fish is caught, and this cookie is
            // recomputed on each reel pass.
            entity.Logic.ActionFacade.SetActionCookie("disallowCancelFishing", rodTool.IsCaught());
            RunAnimation(entity, "dornenor.emote.FishingRod.reel", rodTool.IsCaught() ? "Catch" : rodTool.IsFinished() ? "End" : "Reel");
        }

        public void Catch(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            rodTool.Catch(entity, facade);
            RunAnimation(entity, "dornenor.emote.FishingRod.catch", "End");

        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return;
            // Cancelling is re-enabled before the tool's End runs; Stop then ends the chain.
            RunAnimation(entity, "dornenor.emote.FishingRod.end", "Stop");
            entity.Logic.ActionFacade.SetActionCookie("disallowCancelFishing", false);
            rodTool.End(entity, facade);
        }

        public void Stop(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }

        /// <summary>
        /// Without a rod the action can always be cancelled; otherwise the disallowCancelFishing
        /// cookie decides.
        /// </summary>
        public override bool Cancellable(Entity entity)
        {
            RodTool rodTool;
            if (!TryGetRod(entity, out rodTool))
                return true;

            return !entity.Logic.ActionFacade.GetActionCookie("disallowCancelFishing", false);
        }
    }
}
