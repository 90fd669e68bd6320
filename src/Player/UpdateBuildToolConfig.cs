/*
 * Applies client settings to the build tool in the player's active inventory slot. Every setting
 * is read up front with defaults of false, or 3 for the radius. Each tool kind takes only its own
 * subset: sphere uses destructive, hollow and radius; line uses destructive and supported;
 * extruder uses destructive and allowgaps; box uses destructive and hollow. Any other held item is
 * left unchanged.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Items;
using Dornenor.Items.BuildingTools;
using Dornenor.Tiles;
using Dornenor.Notifications;

namespace Dornenor.Player
{
    public sealed class UpdateBuildToolConfig : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "updateBuildTool";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var destructive = config.GetBool("destructive", false);
            var supported = config.GetBool("supported", false);
            var hollow = config.GetBool("hollow", false);
            var radius = config.GetLong("radius", 3);
            var allowGaps = config.GetBool("allowgaps", false);
            var itemInHand = logic.Inventory().ActiveItem().Item;
            if (itemInHand.Kind == SpherePlacerToolBuilder.KindCode)
            {
                // The kind check picks the branch and the type cast guards against an item of that
                // kind that isn't the expected class; when the cast fails, nothing changes.
                var sphereTool = itemInHand as SpherePlacerTool;
                if (sphereTool != null)
                {
                    // The radius is read as a long and narrowed to int here.
                    sphereTool.UpdateSettings(destructive, hollow, (int)radius);
                }
            }
            else if (itemInHand.Kind == LinePlacerToolBuilder.KindCode)
            {
                var lineTool = itemInHand as LinePlacerTool;
                if (lineTool != null)
                {
                    lineTool.UpdateSettings(destructive, supported);
                }
            }
            else if (itemInHand.Kind == FaceExtruderToolBuilder.KindCode)
            {
                var extruderTool = itemInHand as FaceExtruderTool;
                if (extruderTool != null)
                {
                    extruderTool.UpdateSettings(destructive, allowGaps);
                }
            }
            else if (itemInHand.Kind == BoxPlacerToolBuilder.KindCode)
            {
                var boxTool = itemInHand as BoxPlacerTool;
                if (boxTool != null)
                {
                    boxTool.UpdateSettings(destructive, hollow);
                }
            }
        }
    }
}
