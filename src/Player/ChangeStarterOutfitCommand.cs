/*
 * Handles changeStarterOutfit by rebuilding a character outfit from the nested "outfit" blob and
 * having the inventory swap it in as the starter outfit.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ChangeStarterOutfitCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "changeStarterOutfit"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var outfitConfig = new CharacterOutfit();
            // The fresh outfit is filled from the blob before the inventory sees it.
            outfitConfig.Restore(config.FetchBlob("outfit"));

            entity.Inventory.SwapStarterOutfit(outfitConfig);
        }
    }
}
