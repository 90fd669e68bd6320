using System.Collections.Generic;
using Dornenor.Logic;

namespace Dornenor.Commands
{
    /// <summary>
    /// What a command may reach of the running server: the universe, its entities and the
    /// connected players. ServerMainLoop implements it.
    /// </summary>
    public interface ICommandsApi
    {
        bool isLocal();

        EntityUniverseFacade Facade();

        bool TryGetEntity(EntityId id, out Entity entity);

        /// <summary>
        /// Entity of the fully connected player with that username, or EntityId.NullEntityId.
        /// </summary>
        EntityId FindPlayerEntityId(string player);

        List<EntityId> FindPlayerEntitiesIdByNickname(string nickname);

        IEnumerable<string> FetchPlayerNames();

        bool KickPlayer(string uid);

        bool MessagePlayer(string uid, string message, params object[] parameters);
    }
}
