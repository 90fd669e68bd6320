/*
 * Where a reputation change comes from: conversation, gift or quest.
 */
namespace Dornenor.Reputation {
	public enum ReputationSource {
		Conversation,
		Gift,
		Quest
	}
}
