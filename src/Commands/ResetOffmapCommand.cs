/*
 * Debug command that asks the village to reset the off-map area whose template code is given in
 * bits[1]. It requires a player entity on the connection, checks that the code names a known
 * offmap template, marks the world as cheated and then requests the reset.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Commands
{
    internal class ResetOffmapCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "resetOffmap";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.resetOffmap.description";
            }
        }

        public bool Public
        {
            get
            {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];
            EntityId connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull())
            {
                responseParams = new object[1] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity))
                return "commands.playerEntityNotFound";
            // A missing code returns a magicTeleport key, so this command and the teleport command
            // share their template messages.
            if (!(bits.Length > 1))
                return "commands.magicTeleport.missingTemplateCode";
            var code = bits[1];
            OffmapTemplate template;
            // An unknown code is echoed back in responseParams and nothing is reset.
            if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(code, out template))
            {
                responseParams = new object[1] { code };
                return "commands.magicTeleport.template";
            }
            // The world is marked cheated only once the code is known to be a valid template.
            api.Facade().SetCheated();

            // This is the same RequestOffmapReset call that MagicTeleportCommand makes for each of
            // a template's OffmapsToReset.
            ServerContext.VillageDirector.Village.RequestOffmapReset(code);
            return "commands.resetOffmap.success";
        }
    }
}
