/*
 * Dialogue command "directWriteDialogue": writes one journal line for the speaker at once, using
 * the translation key in bits[1] and an optional quest code in bits[2]. Verify checks the key
 * against the language database when that database is loaded. It also checks any quest code
 * against the journal quest database.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Journal;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class DirectWriteDialougeCommand : IDialogueCommandBuilder {

		public string Kind { get { return "directWriteDialogue"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var translationKey = bits[1];
			var quest = "";
			// bits[2] is optional, so the length is checked before reading it.
			if (bits.Length > 2) {
				quest = bits[2];
			}
			// The speaker's name code fills both of the first two AddLine arguments, followed by
			// the speaker's code.
			api.PlayerEntity.PlayerEntityLogic.Journal.AddLine(api.Speaker.GetNameCode(), api.Speaker.GetNameCode(), api.Speaker.GetCode(), translationKey, NotificationParams.EmptyParams, quest);
			
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Invalid number of args for directWriteDialogue. Needs: translationKey, [opt]questCode");
			}
			var key = bits[1];
			// LanguageDatabase can be null, in which case the key check is skipped.
			if (ClientContext.LanguageDatabase != null) {
				if (!ClientContext.LanguageDatabase.ContainsTranslationKey(key)) {
					throw new Exception("Unknown translation key: " + key);
				}
			}
			
			// Without a quest argument, there is nothing more to validate.
			if (bits.Length < 3) return;
			
			var questCode = bits[2];

			JournalQuestDefinition def;
			if (!GameContext.JournalQuestDatabase.TryGetQuestDefinition(questCode, out def)) {
				throw new Exception("Unable to get the quest: " + questCode);
			}
		}
	}
}
