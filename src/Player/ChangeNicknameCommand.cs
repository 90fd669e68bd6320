/*
 * Handles changeNickname by renaming the player through the player logic; when the rename came
 * from an item, one renamer item is also consumed outside creative mode.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ChangeNicknameCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "changeNickname"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            string name = config.GetString("name");
            // An empty name, or one equal to the current display name, returns early, so no rename
            // happens and no item is consumed.
            if (entity.PlayerEntityLogic.DisplayName() == name || name.IsNullOrEmpty()) return;
            logic.ChangeNickname(name, facade);

            if (config.GetBool("item", false))
            {
                if (!logic.CreativeModeEnabled())
                {
                    entity.Inventory.RemoveItemWithCode("dornenor.item.tool.PlayerRenamer", 1, "");
                }
            }
        }
    }
}
