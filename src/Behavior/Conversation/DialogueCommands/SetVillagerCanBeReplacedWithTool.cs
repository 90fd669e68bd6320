/*
 * Marks the definition of a village villager, found by code, as replaceable with a tool; an
 * unknown code does nothing. Verify only checks that a code is given.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetVillagerCanBeReplacedWithTool : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "setVillagerCanBeReplacedWithTool";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var villagerCode = bits[1];
			Villager v;
			if(api.Speaker.GetVillage().TryGetVillagerByCode(villagerCode, out v)) {
				v.SetDefinitionCanBeReplacedWithTool();
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for setVillagerCanBeReplacedWithTool. Needs: villagerCode");
			}
		}
	}
}
