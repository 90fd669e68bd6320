/*
 * Holds a dialogue's code and its script file name, both read from a content blob.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Conversation {
	public class DialogueSpecification {
		public string Code { get; private set; }
		public string Dialogue { get; private set; }

		public DialogueSpecification(Blob data) {
			Code = data.GetString("code");
			Dialogue = data.GetString("dialogue");
		}
	}
}
