/*
 * Dialogue command "sendMail": builds the mail with code bits[1] and sends it to the player's uid
 * through the universe facade. An optional bool in bits[2] sets send-once and defaults to false.
 * Verify builds the mail once to check the code and checks that the optional flag parses.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SendMailCommand : IDialogueCommandBuilder {

		public string Kind { get { return "sendMail"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var mail = GameContext.MailDatabase.CreateMail(bits[1]);
			var sendOnce = false;

			if (bits.Length > 2) {
				// bool.Parse accepts "true" or "false" in any letter case, such as "False". Any
				// other text throws, which Verify's TryParse screens out.
				sendOnce = bool.Parse(bits[2]);
			}

			ServerContext.VillageDirector.UniverseFacade.SendMail(api.PlayerEntity.PlayerEntityLogic.Uid(), mail, sendOnce);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for sendMail. Needs: mailCode, [opt]sendOnlyOnce.");
			}
			
			GameContext.MailDatabase.CreateMail(bits[1]);

			if (bits.Length > 2) {
				bool sendOnce;
				if (!bool.TryParse(bits[2], out sendOnce)) {
					throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
				}
			}
		}
	}
}
