/*
 * Runs the held inspection tool against whatever the player is looking at. Start requires an
 * InspectionTool as the active item and a looked-at entity or tile. It then plays the begin
 * animation into "End" if the tool's Inspect returns true, or into "Stop" if it returns false.
 * InspectInspectUpdate is registered with End and keeps calling Inspect. End plays the closing
 * animation into Stop, which queues no next action.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class InspectEntityAction : EntityActionDriver
    {
        public InspectEntityAction()
        {
            RegisterState("Start", Start, true);
            RegisterState("End", End, true, InspectUpdate);
            RegisterState("Stop", Stop, true);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.Inspect";
        }

        public override string Kind()
        {
            return KindCode();
        }
        
        private bool TryGetInspectionTool(Entity entity, out InspectionTool inspectionTool)
        {
            // Any other active item, or none, fails the cast and leads to a logged cancel; every
            // handler here goes through this check before using the tool.
            inspectionTool = entity.Inventory.ActiveItem().Item as InspectionTool;
            if (inspectionTool != null)
            {
                return true;
            }
            Logger.WriteLine("Not holding an inspection tool during an inspect action");
            Cancel(entity);
            return false;
        }
        
        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            InspectionTool inspectionTool;
            if (!TryGetInspectionTool(entity, out inspectionTool)) return;
            
            EntityId entityId;
            Vector3I location;
            Vector3I itemNormal;
            // An entity target is tried first; the tile check is evaluated only when no entity is
            // targeted, and with neither the method returns without starting any animation.
            if (!entity.Logic.ItemFacade.LookingAtEntity(out entityId) && !entity.Logic.ItemFacade.LookingAtTile(out location, out itemNormal))
            {
                return;
            }
            // The result of the first Inspect call picks the next state: "End" keeps the tool
            // updating, while "Stop" skips straight to finishing.
            RunAnimation(entity, "dornenor.emote.Inspect.begin", inspectionTool.Inspect(entity, facade) ? "End" : "Stop");
        }

        public void InspectUpdate(Entity entity, EntityUniverseFacade facade)
        {
            InspectionTool inspectionTool;
            if (!TryGetInspectionTool(entity, out inspectionTool)) return;
            // The result is ignored here; the tool is simply called again on each update while in
            // End.
            inspectionTool.Inspect(entity, facade);
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            InspectionTool inspectionTool;
            if (!TryGetInspectionTool(entity, out inspectionTool))return;
            RunAnimation(entity, "dornenor.emote.Inspect.end", "Stop");
        }

        public void Stop(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
