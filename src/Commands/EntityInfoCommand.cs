/*
 * Dumps the stored blob of an entity, addressed by its numeric id, as the single parameter of the
 * success message.
 */
using System;
using System.Globalization;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class EntityInfoCommand : ICommandBuilder {

        public string Kind {
            get {
                return "entityInfo";
            }
        }

        public string Usage {
            get {
                return "commands.entityInfo.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.entityInfo.entityNumber";
            }

            long entityIdValue;
            // Parses with NumberStyles.Any and the invariant culture, so the result doesn't depend
            // on the server locale. For example, "1,234" reads as 1234 because the comma is taken
            // as a thousands separator.
            if (!Int64.TryParse(bits[1], NumberStyles.Any, CultureInfo.InvariantCulture, out entityIdValue)) {
                responseParams = new object[0];
                return "commands.entityInfo.mustBeNumber";
            }

            var entityId = new EntityId(entityIdValue);
            Entity entity;
            // The lookup goes through the world facade rather than api.TryGetEntity.
            if (!api.Facade().TryGetEntity(entityId, out entity)) {
                responseParams = new object[0];
                return "commands.entityInfo.noSuchEntity";
            }

            // The blob's text form becomes the only message parameter.
            responseParams = new object[] { entity.Blob.ToString() };
            return "commands.entityInfo.success";
        }
    }
}
