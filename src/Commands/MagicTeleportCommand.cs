/*
 * Debug command that moves the calling player into an off-map structure chosen by the template
 * code in bits[1]. It finds the template, computes its spawn location from the world generation
 * info, raises it by the default spawn offset and teleports the player. After a successful
 * teleport it sets the teleport conditions, requests a loading screen, flags the player as
 * off-map, stores or clears the template bounds, and asks the village to reset each offmap the
 * template lists. MagicTeleportReturnCommand undoes the player state set here.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.WorldGen;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Commands
{
    internal class MagicTeleportCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "magicTeleport";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.magicTeleport.description";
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
            if (entity.PlayerEntityLogic == null)
                return "commands.playerEntityNotFound";
            // The template code is checked only after the player is resolved, so a caller with no
            // entity gets noSuchPlayer first.
            if (!(bits.Length > 1))
                return "commands.teleport.missingTemplateCode";
            var code = bits[1];
            OffmapTemplate template;
            // An unknown code is echoed back in responseParams.
            if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(code, out template))
            {
                responseParams = new object[1] { code };
                return "commands.magicTeleport.template";
            }
            var worldGenInfo = api.Facade().GetWorldGenInfo();
            var spawnLocation = template.GetSpawnLocation(worldGenInfo);
            // DefaultSpawnOffset is added on the Y axis only, which lifts the target above the
            // template's spawn point.
            var vector = spawnLocation.ToVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
            // If UndockAndTeleport refuses, the target vector is returned and none of the off-map
            // state below changes.
            if (!entity.PlayerEntityLogic.UndockAndTeleport(vector))
            {
                responseParams = new object[1] { vector };
                return "commands.teleport.distance";
            }
            // The quest-location and exhaustion flags come from the template; the return command
            // resets them with (false, false).
            entity.PlayerEntityLogic.SetTeleportConditions(template.IsQuestLocation, template.StopFromGettingExhausted);
            entity.PlayerEntityLogic.RequestLoadingScreen();
            entity.PlayerEntityLogic.IsOffMap = true;

            // Bounds is nullable: when present, its lower and upper corners, computed from the
            // template and world info, are stored with the template code; otherwise any earlier
            // bounds are cleared.
            if (template.Bounds != null)
            {
                Vector3I lower;
                Vector3I upper;
                template.Bounds.Value.GetBounds(template, worldGenInfo, out lower, out upper);
                entity.PlayerEntityLogic.SetTeleportBounds(lower, upper, template.Code);
            }
            else entity.PlayerEntityLogic.ResetTeleportBounds();

            // Null or empty names in OffmapsToReset are skipped, and each remaining name is passed
            // to RequestOffmapReset.
            foreach (var s in template.OffmapsToReset)
            {
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }
                ServerContext.VillageDirector.Village.RequestOffmapReset(s);
            }

            // SetCheated is reached only after a teleport that went through.
            api.Facade().SetCheated();
            return "commands.teleport.success";
        }
    }
}
