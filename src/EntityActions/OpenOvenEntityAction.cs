/*
 * Opens and closes an oven-style dock tile by playing baking-station animations and updating the
 * container state held by the entity's dock logic. Start reads the current state, chooses the open
 * or close animation, and then marks the container as Changing. The last argument to RunAnimation
 * names a state registered in the constructor. Open sets the container Open and moves into a wait
 * animation whose state does nothing. Close sets it Closed and stops the action chain.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions
{
    internal sealed class OpenOvenEntityAction : EntityActionDriver
    {

        public OpenOvenEntityAction()
        {
            this.RegisterState("Open", this.Open);
            this.RegisterState("Wait", this.Wait);
            this.RegisterState("Close", this.Close);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.OpenOvenAction";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            var track = entity.DockTileStateEntityLogic.GetContainerState();

            // Only Closed, OpenCooking and Open choose an animation; any other state gets none but
            // is still set to Changing below.
            switch (track)
            {
                case ContainerState.Closed:
                case ContainerState.OpenCooking:
                    this.RunAnimation(entity, "dornenor.emote.tile.BakingStation.open", "Open");
                    break;
                case ContainerState.Open:
                    this.RunAnimation(entity, "dornenor.emote.tile.BakingStation.close", "Close");
                    break;
            }
            // This runs after the switch, so the switch sees the state from before the action
            // began.
            entity.DockTileStateEntityLogic.SetContainerState(ContainerState.Changing);
        }

        public void Open(Entity entity, EntityUniverseFacade facade)
        {
            entity.DockTileStateEntityLogic.SetContainerState(ContainerState.Open);
            this.RunAnimation(entity, "dornenor.emote.tile.BakingStation.wait", "Wait");
        }

        public void Wait(Entity entity, EntityUniverseFacade facade)
        {
            // Nothing
        }

        public void Close(Entity entity, EntityUniverseFacade facade)
        {
            entity.DockTileStateEntityLogic.SetContainerState(ContainerState.Closed);
            // No further action follows once the container is closed.
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
