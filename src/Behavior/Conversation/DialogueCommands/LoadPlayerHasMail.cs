/*
 * Dialogue command that stores in a Yarn variable whether the given mail has been sent to the
 * player. The mail is built from its code through the mail database and checked with the universe
 * facade's IsMailSent against the player's uid. Verify rejects codes that yield NullMail and
 * variables that do not start with $.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadPlayerHasMail : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "loadPlayerHasMail";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var mailCode = bits[1];

            var mail = GameContext.MailDatabase.CreateMail(mailCode);
            var hasMail = ServerContext.VillageDirector.UniverseFacade.IsMailSent(api.PlayerEntity.PlayerEntityLogic.Uid(), mail);

            api.SetDialogueVariable(bits[2], new Value(hasMail), true);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for loadPlayerHasMail. Needs: mailCode, variable");

            var mail = GameContext.MailDatabase.CreateMail(bits[1]);
            if (mail == Dornenor.Mail.MailItem.NullMail) throw new Exception("Mail with code " + bits[1] + " could not be found.");

            if (!bits[2].StartsWith("$")) throw new Exception("The second argument must be a variable (Starts with $). Was: " + bits[2]);
        }
    }
}
