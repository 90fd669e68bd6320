/*
 * Two commands that write boolean village globals: initGlobalBool sets a value only if the name is
 * not yet in Globals, while setGlobal always overwrites. Both Verify methods require a name and a
 * value that bool.TryParse accepts.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class InitGlobalBool : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "initGlobalBool";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var global = bits[1];
			// The key's presence alone blocks the write, whatever its current value, so repeated
			// runs keep the first value set.
			if (!api.Speaker.GetVillage().Globals.ContainsKey(global))
			{
				api.Speaker.GetVillage().SetGlobalBool(global, bool.Parse(bits[2]));
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3)
			{
				throw new System.Exception("Incorrect number of arguments for initGlobalBool. Needs: globalName, globalValue");
			}

			// Only the value is checked; the global name is not validated.
			var value = bits[2];
			bool x;
			if (!bool.TryParse(value, out x))
			{
				throw new System.Exception("second arg must be true or false");
			}
		}
	}
	public class SetGlobalBool : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "setGlobal";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// Overwrites unconditionally. For example, after initGlobalBool gave x the value true,
			// setGlobal with x and false leaves it false.
			api.Speaker.GetVillage().SetGlobalBool(bits[1], bool.Parse(bits[2]));
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3)
			{
				throw new System.Exception("Incorrect number of arguments for setGlobal. Needs: globalName, globalValue");
			}

			var value = bits[2];
			bool x;
			if (!bool.TryParse(value, out x))
			{
				throw new System.Exception("second arg must be true or false");
			}
		}
	}
}
