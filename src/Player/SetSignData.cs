/*
 * Writes sign settings into the sign tile the player is looking at; the config is the sign data
 * itself and carries no location. The command stops quietly if no tile is in view, its tile state
 * can't be fetched, or it isn't a sign. Otherwise the data is restored from the config and the
 * tile state stores it.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.TileStates.Sign;

namespace Dornenor.Player
{
    public sealed class SetSignData : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "setSignData";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {

            Vector3I location;
            Vector3I vantageBlock;

            if (!entity.PlayerEntityLogic.LookingAtTile(out location, out vantageBlock)) { return; }

            TileStateEntityLogic tileStateEntityLogic;
            if (!facade.TryFetchTileStateEntityLogic(location, Items.TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic))
            {
                return;
            }

            if (tileStateEntityLogic as SignTileStateEntityLogic == null)
            {
                return;
            }

            var data = tileStateEntityLogic as SignTileStateEntityLogic;
            data.Data.Restore(config);
            data.Store();
        }
    }
}
