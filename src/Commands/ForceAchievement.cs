/*
 * Force-unlocks a named achievement for the caller and marks the world as cheated. Only callers
 * with the admin or owner right may use it. The rights check runs first, then the argument check,
 * then the player lookup.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class ForceAchievement : ICommandBuilder {

        public string Kind => "forceAchievement";
        public string Usage => "commands.forceAchievement.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {

            // Either right is enough; the caller is refused only when both checks fail.
            if (!ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "admin") && !ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "owner")) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noRights";
            }

            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.forceAchievement.missingParam";
            }

            var connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull()) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            var targetAchievement = bits[1];
            // A false result from the unlock is reported as an unknown achievement, and in that
            // case the world is not marked cheated.
            if (!entity.Achievements.ForceUnlockAchievement(api.Facade(),targetAchievement)) {
                responseParams = new object[0];
                return "commands.forceAchievement.noSuchAchievement";
            }

            api.Facade().SetCheated();
            responseParams = new object[0];
            return "commands.success";
        }

    }

}
