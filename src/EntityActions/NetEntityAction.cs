/*
 * Drives a bug-net swing as a chain of states. The start emote leads to Swing only when
 * NetTool.Hit reports success, and Swing asks the tool whether the swing met a wall, the floor or
 * nothing. Wall and floor each play a swing emote, then a reel state that calls Catch and plays
 * the matching reel emote. All paths pass through End's emote to Stop, which ends the chain. Every
 * state re-reads the held net and cancels if it is gone.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Gathering.Net;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal class NetEntityAction : EntityActionDriver
    {
        public NetEntityAction()
        {
            RegisterState("Start", Start, true, null);
            RegisterState("Swing", Swing, true, null);
            RegisterState("SwingWall", SwingWall, true, null);
            RegisterState("SwingWallReel", SwingWallReel, true, null);
            RegisterState("SwingFloor", SwingFloor, true, null);
            RegisterState("SwingFloorReel", SwingFloorReel, true, null);
            RegisterState("End", End, true, null);
            RegisterState("Stop", Stop, true, null);
        }

        public static string KindCode() => "dornenor.entityAction.Net";
        public override string Kind() => KindCode();

        /// <summary>
        /// Logs and cancels when the active item is not a NetTool, so a player who swaps items
        /// mid-swing stops the chain.
        /// </summary>
        private bool TryGetNet(Entity entity, out NetTool netTool)
        {
            netTool = entity.Inventory.ActiveItem().Item as NetTool;
            if (netTool != null)
                return true;
            Logger.WriteLine("Not holding a net during a net action");
            Cancel(entity);
            return false;
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            RunAnimation(entity, "dornenor.emote.BugNet.begin", netTool.Hit(entity, facade) ? "Swing" : "End");
        }

        public void Swing(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            // Calls the next state's method directly in the same call instead of going through an
            // animation, so the chosen emote starts at once.
            switch (netTool.Swing(entity, facade))
            {
                case NetTool.SwingResult.None:
                    End(entity, facade);
                    break;
                case NetTool.SwingResult.Wall:
                    SwingWall(entity, facade);
                    break;
                case NetTool.SwingResult.Floor:
                    SwingFloor(entity, facade);
                    break;
            }
        }

        public void SwingWall(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            RunAnimation(entity, "dornenor.emote.BugNet.swingWall.swing", "SwingWallReel");
        }

        public void SwingWallReel(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            // The catch is made at the start of the reel, before the reel emote plays.
            netTool.Catch(entity, facade);
            RunAnimation(entity, "dornenor.emote.BugNet.swingWall.reel", "End");
        }

        public void SwingFloor(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            RunAnimation(entity, "dornenor.emote.BugNet.swingFloor.swing", "SwingFloorReel");
        }

        public void SwingFloorReel(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            netTool.Catch(entity, facade);
            RunAnimation(entity, "dornenor.emote.BugNet.swingFloor.reel", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            NetTool netTool;
            if (!TryGetNet(entity, out netTool))
                return;
            // After the end emote, Stop ends the action chain.
            RunAnimation(entity, "dornenor.emote.BugNet.end", "Stop");
        }

        public void Stop(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
