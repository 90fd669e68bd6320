/*
 * Branches to bits[2] when the player has not yet been sent the mail with code bits[1]. A mail
 * item is created from the code and checked against the universe's sent-mail record for the
 * player's uid. Verify rejects codes for which MailDatabase returns MailItem.NullMail.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Mail;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchPlayerHasntRecievedMail : IDialogueCommandBuilder {

		public string Kind { get { return "branchPlayerHasntRecievedMail"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var mailCode = bits[1];
			var target = bits[2];

			// A fresh mail instance is built only to identify the mail to IsMailSent.
			var mail = GameContext.MailDatabase.CreateMail(mailCode);
			if (!ServerContext.VillageDirector.UniverseFacade.IsMailSent(api.PlayerEntity.PlayerEntityLogic.Uid(), mail)) {
				api.RestartDialog(target);
			}

			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchPlayerHasntRecievedMail. Needs: mailCode, targetNode");
			}
			if (GameContext.MailDatabase.CreateMail(bits[1]) == MailItem.NullMail) {
				throw new Exception("Mail with code " + bits[1] + " could not be created.");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
