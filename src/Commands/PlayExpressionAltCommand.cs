/*
 * Runs the shared play-expression logic under the short "pe" name, looking expressions up by alias
 * instead of by code.
 */
using Dornenor.Expressions;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal class PlayExpressionAltCommand : ICommandBuilder {

        public string Kind {
            get {
                return "pe";
            }
        }

        public string Usage {
            get {
                return "commands.pe.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Plukit.Base.Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            return PlayExpressionCommand.Execute(bits, blob, connection, api, ByAlias, out responseParams);
        }


        /// <summary>
        /// Matches PlayExpressionCommand.GetExpression, so it can be passed in as the lookup step.
        /// </summary>
        private static bool ByAlias(string code, out ExpressionDefinition definition) {
            return GameContext.ExpressionDatabase.TryGetExpressionByAlias(code, out definition);
        }
    }
}
