/*
 * Reads the villager name and a reputation level code from mail config, resolving the code into a
 * ReputationLevel through the reputation database at construction.
 */
using Plukit.Base;
using Dornenor.Reputation;

namespace Dornenor.Mail.MailComponents {
    public sealed class RepQuestMailComponent {
        public string Villager { get; private set; }		//The person that wrote this note.
        public ReputationLevel Reputation { get; private set; }

        public RepQuestMailComponent(Blob config) {
            Villager = config.GetString("villager");
            Reputation = GameContext.ReputationDatabase.GetReputationLevel(config.GetString("reputationLevel"));
        }
    }
}
