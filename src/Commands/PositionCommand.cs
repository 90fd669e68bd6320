/*
 * Runs the public position command, which reports an entity's position and heading as two
 * brace-wrapped, comma-separated strings. These are formatted with the invariant culture, so the
 * separators do not depend on locale. It uses the caller's connection entity unless exactly one
 * player name follows the command.
 */
using System;

using System.Globalization;
using System.Text;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;


namespace Dornenor.Commands
{
    internal sealed class PositionCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "position"; }
        }

        public string Usage
        {
            get { return "commands.position.description"; }
        }

        public bool Public
        {
            get { return true; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            var userEntity = connection.ConnectionEntityId;

            // An exception thrown by the name lookup is reported as position.failed with no
            // parameters.
            try
            {
                // Only a token count of exactly two selects another player; extra tokens fall back
                // to the caller.
                if (bits.Length == 2)
                {
                    userEntity = api.FindPlayerEntityId(bits[1]);
                }
            }
            catch
            {
                responseParams = new object[] { };
                return "commands.position.failed";
            }

            if (userEntity.IsNull())
            {
                responseParams = new object[] { bits[1] };
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(userEntity, out entity))
            {
                responseParams = new object[] { };
                return "commands.playerEntityNotFound";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            // Each coordinate uses two decimals; for example, (12.3456, 64, -3.1) becomes
            // "{12.35,64.00,-3.10}".
            sb.Append(entity.Physics.Position.X.ToString("F2", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(entity.Physics.Position.Y.ToString("F2", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(entity.Physics.Position.Z.ToString("F2", CultureInfo.InvariantCulture));
            sb.Append("}");
            var positionStr = sb.ToString();
            sb = new StringBuilder();
            sb.Append("{");
            // The heading uses only its X and Y components with three decimals; for example,
            // "{0.707,-0.707}".
            sb.Append(entity.Logic.Heading().X.ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(entity.Logic.Heading().Y.ToString("F3", CultureInfo.InvariantCulture));
            sb.Append("}");
            var headingStr = sb.ToString();
            responseParams = new object[] { positionStr, headingStr };
            return "commands.position.success";
        }
    }
}
