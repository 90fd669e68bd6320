/*
 * Shows a named expression over the speaker's entity for a given or default number of seconds.
 * Both Verify and Execute check the code against the expression database: Verify throws on an
 * unknown code, while Execute logs it and ends with no effect.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Expressions;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class PlayExpressionDialogueCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "playExpression"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var expressionCode = bits[1];

            ExpressionDefinition expression;
            if (!GameContext.ExpressionDatabase.TryGetExpression(expressionCode, out expression)) {
                Logger.WriteLine("playExpression expression does not exist: " + expressionCode);
                yield break;
            }

            // The optional second argument overrides the default display time. If it is missing or
            // does not parse as a float, the default is used with no log, and Verify does not
            // check this argument.
            var displayTime = Constants.DefaultExpressionDisplaySeconds;
            float time;
            if (bits.Length > 2 && float.TryParse(bits[2], out time)) {
                displayTime = time;
            }

            BaseEffects.Expression(api.Speaker.Entity(), expressionCode, displayTime);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for playExpression. Needs: expression.");
            }
            ExpressionDefinition expr;
            if (!GameContext.ExpressionDatabase.TryGetExpression(bits[1], out expr)) {
                throw new Exception("Expression does not exist: " + bits[1]);
            }
        }
    }
}
