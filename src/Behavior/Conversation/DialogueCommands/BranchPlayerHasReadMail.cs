/*
 * Dialogue command that branches when the player has read a given mail. Execute builds a mail item
 * from the code through the mail database and asks the universe facade whether the player,
 * identified by uid, has read it. If so, it restarts the dialogue at the target node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchPlayerHasReadMail : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchPlayerHasReadMail";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var mailCode = bits[1];
            var target = bits[2];

            var mail = GameContext.MailDatabase.CreateMail(mailCode);
            if (ServerContext.VillageDirector.UniverseFacade.IsMailRead(api.PlayerEntity.PlayerEntityLogic.Uid(), mail)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for branchPlayerHasReadMail. Needs: mailCode, targetNode");

            var mail = GameContext.MailDatabase.CreateMail(bits[1]);
            // A result equal to NullMail is treated as an unknown mail code.
            if (mail == Dornenor.Mail.MailItem.NullMail) throw new Exception("Mail with code " + bits[1] + " could not be created.");

            if (!dialogue.NodeExists(bits[2])) throw new Exception("Unable to find the dialogue node: " + bits[2]);
        }
    }
}
