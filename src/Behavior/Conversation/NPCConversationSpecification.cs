/*
 * Holds an NPC conversation's code and its script file name, both read from a content blob.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Conversation {
	public class NPCConversationSpecification {
		public string Code { get; private set; }
		public string Conversation { get; private set; }

		public NPCConversationSpecification(Blob data) {
			Code = data.GetString("code");
			Conversation = data.GetString("conversation");
		}
	}
}
