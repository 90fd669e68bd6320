/*
 * Gives the speaking villager temporary bounds from the off-map template named in bits[1];
 * clearTemporaryOffmapLink later sets them back to null.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class SetTemporaryLinkToOffmapCommand : IDialogueCommandBuilder {

		public string Kind { get { return "setTemporaryOffmapLink"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			OffmapTemplate offmap;
			// An unknown template throws, but only when the iterator is first advanced, because an
			// iterator method's body runs lazily.
			if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(bits[1], out offmap)) {
				throw new Exception("Failed to find the offmap template: " + bits[1]);
			}

			((Villager)api.Speaker).SetTemporaryBounds(offmap);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for setTemporaryOffmapLink. Needs: offmapTemplateCode");
			}
			// The template check is skipped when the structure database is not set, so
			// verification can still pass without it.
			if (ServerContext.StructureDatabase != null) {
				OffmapTemplate o;
				if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(bits[1], out o)) {
					throw new Exception("Failed to find the offmap template: " + bits[1]);
				}
			}
		}
	}
}
