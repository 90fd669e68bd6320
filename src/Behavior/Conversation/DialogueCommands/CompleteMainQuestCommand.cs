/*
 * Completes a journal quest from dialogue, optionally forcing completion with the speaker's name
 * code and code, then flushes the player's storage. Verify checks that the quest exists in the
 * journal quest database and that the optional flag parses as a bool.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class CompleteMainQuestCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "completeMainQuest";
			}
		}

		public System.Collections.Generic.IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var questCode = bits[1];
			var forceComplete = false;

			// bits[2] is optional; when it is absent, the plain CompleteQuest path runs.
			// bool.Parse ignores case, so "True" and "true" both force.
			if (bits.Length > 2) {
				forceComplete = bool.Parse(bits[2]);
			}

			if (forceComplete) {
				var npcCode = api.Speaker.GetNameCode();
				var pCode = api.Speaker.GetCode();
				api.PlayerEntity.PlayerEntityLogic.Journal.ForceCompleteQuest(questCode, npcCode, pCode);
			}
			else {
				api.PlayerEntity.PlayerEntityLogic.Journal.CompleteQuest(questCode);
			}
			// Flush follows both paths, so it runs whether or not completion was forced.
			api.PlayerEntity.PlayerEntityLogic.Storage.Flush();
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{

				throw new System.Exception("Incorrect number of arguments for completeMainQuest. Needs: questCode, [opt]forceComplete.");
			}

			var questCode = bits[1];
			Dornenor.Journal.JournalQuestDefinition def;
			if (!GameContext.JournalQuestDatabase.TryGetQuestDefinition(questCode, out def))
			{
				throw new System.Exception("Unable to get the quest: " + questCode);
			}

			if (bits.Length > 2)
			{
				var arg = bits[2];
				bool r;
				if (!bool.TryParse(arg, out r))
				{
					throw new System.Exception("Unable to parse the second argument as an bool. Was: " + arg);
				}
			}

		}
	}
}
