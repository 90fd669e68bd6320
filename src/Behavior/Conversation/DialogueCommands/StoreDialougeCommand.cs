/*
 * Dialogue command "writeDialogue": switches the api's dialogue storing on or off. "on" with a
 * quest code passes that code and returns at once, while plain "on" or "off" falls through to
 * SetStoringOfDialogue with an empty quest. "off" can first show a journal-update notification
 * when its optional bool is true, storing was on and the journal was updated. Verify accepts only
 * "on" or "off" and checks each one's optional argument.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Journal;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class StoreDialougeCommand : IDialogueCommandBuilder {

		public string Kind { get { return "writeDialogue"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// The variable is assigned on every path that reaches the call after the switch,
			// because the default case leaves before it.
			bool store;

			switch (bits[1]) {
				case "on":
					store = true;
					if (bits.Length > 2) {
						api.SetStoringOfDialogue(store, bits[2]);
						// This early return keeps the trailing SetStoringOfDialogue call from
						// replacing the quest code with an empty one.
						yield break;
					}
					break;
				case "off":
					store = false;
					bool showNotif = false;

					if (bits.Length > 2) {
						showNotif = bool.Parse(bits[2]);
					}

					// This is checked before storing is turned off below, so api.StoreDialogue
					// still shows whether storing was on. For example, "off true" after "on", with
					// a journal change, shows the notification.
					if (showNotif && api.StoreDialogue && api.JournalUpdated()) {
						var notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.journalUpdate", api.Speaker.GetStep(), NotificationParams.EmptyParams, true);
						api.PlayerEntity.PlayerEntityLogic.ShowNotification(notif);
					}
					
					break;
				default:
					// At runtime an unknown mode only logs and stops, leaving storing unchanged,
					// whereas Verify throws for the same input.
					Logger.WriteLine("Unable to parse first argument as \"on\" or \"off\".");
					yield break;
			}

			api.SetStoringOfDialogue(store, "");
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Invalid number of args for writeDialogue");
			}
			
			// The mode is validated against the same two strings as Execute, and each mode's
			// optional third entry is checked against its own meaning.
			switch (bits[1]) {
				case "on":
					if (bits.Length > 2) {
						JournalQuestDefinition def;
						if (!GameContext.JournalQuestDatabase.TryGetQuestDefinition(bits[2], out def)) {
							throw new Exception("Unable to get the quest: " + bits[2]);
						}
					}
					break;
				case "off":
					if (bits.Length > 2) {
						bool showNotif;
						if (!bool.TryParse(bits[2], out showNotif)) {
							throw new Exception("Unable to parse second argument as a bool. Was: " + bits[2]);
						}
					}
					break;
				default:
					throw new Exception("Unable to parse first argument as \"on\" or \"off\". Was: " + bits[1]);
			}
		}
	}
}
