/*
 * Plays an expression for a number of seconds, on the caller or on the entity the caller is
 * looking at. All the logic is in the static Execute, which takes a GetExpression delegate for the
 * lookup. This class passes a by-code lookup, and PlayExpressionAltCommand passes a by-alias one.
 * With no argument, Execute lists the available aliases instead of playing anything.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Expressions;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal class PlayExpressionCommand : ICommandBuilder {
        /// <summary>
        /// Lookup step supplied by callers of the static Execute; it returns false when no
        /// definition matches.
        /// </summary>
        internal delegate bool GetExpression(string code, out ExpressionDefinition definition);

        public string Kind {
            get {
                return "playExpression";
            }
        }

        public string Usage {
            get {
                return "commands.playExpression.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            return Execute(bits, blob, connection, api, ByCode, out responseParams);
        }


        private static bool ByCode(string code, out ExpressionDefinition definition) {
            return GameContext.ExpressionDatabase.TryGetExpression(code, out definition);
        }

        internal static string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, GetExpression tryGetExpression, out object[] responseParams) {
            // Without an expression name, every alias is returned as a parameter, in the
            // database's enumeration order.
            if (bits.Length < 2) {
                var names = GameContext.ExpressionDatabase.GetExpressionAliases();
                responseParams = new object[names.Count];
                var i = 0;

                foreach (var name in names)
                    responseParams[i++] = name;

                return "commands.playExpression.list";
            }

            var username = connection.Credentials.Username;
            var playerEntityId = api.FindPlayerEntityId(username);

            if (playerEntityId.IsNull()) {
                responseParams = new object[] { username };
                return "commands.noSuchPlayer";
            }

            Entity playerEntity;
            if (!api.TryGetEntity(playerEntityId, out playerEntity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            EntityId entity;
            // If the caller is looking at an entity, that entity becomes the target by reusing
            // playerEntity. Looking at nothing keeps the caller as the target.
            if (playerEntity.Logic.ItemFacade.LookingAtEntity(out entity)) {
                if (!api.TryGetEntity(entity, out playerEntity)) {
                    responseParams = new object[0];
                    return "commands.entityNotFound";
                }
            }

            var expressionName = bits[1];
            ExpressionDefinition definition;
            // Whichever lookup is used, definition.Code is what gets played below.
            if (!tryGetExpression.Invoke(expressionName, out definition)) {
                responseParams = new object[] { expressionName };
                return "commands.playExpression.noExpression";
            }

            var seconds = Constants.DefaultExpressionDisplaySeconds;

            // An optional third argument sets the duration and is parsed by float.TryParse with
            // the current culture. An unparsable value quietly keeps the default. Example:
            // "playExpression code 2.5" plays it for 2.5 seconds.
            if (bits.Length > 2) {
                float x;
                if (float.TryParse(bits[2], out x)) seconds = x;
            }

            BaseEffects.Expression(playerEntity, definition.Code, seconds);
            responseParams = new object[0];
            return "commands.playExpression.success";
        }
    }
}
