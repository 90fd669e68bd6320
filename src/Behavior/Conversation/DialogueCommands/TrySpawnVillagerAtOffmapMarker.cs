/*
 * Spawns a villager by code at a named marker of an offmap structure template, unless that
 * villager already lives in the village. Execute quits quietly on an unknown villager, template or
 * marker. Verify throws on a bad count or marker and leaves the code lookups to the databases.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class TrySpawnVillagerAtOffmapMarker : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "trySpawnVillagerAtOffmapMarker";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			Villager v;
			if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
				yield break;
			}
			VillagerDefinition villagerDefinition;
			if (!ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out villagerDefinition)) {
				yield break;
			}

			OffmapTemplate offmapTemplate;
			if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(bits[2], out offmapTemplate)) {
				yield break;
			}
			// Enum.TryParse overwrites this initial value and ignores case, so
			// "defaultspawnoverride" matches DefaultSpawnOverride.
			var marker = StructureTemplate.Marker.DefaultSpawnOverride;
			if (!System.Enum.TryParse(bits[3], true, out marker)) {
				yield break;
			}
			
			// Passes the template code from bits[2] rather than the looked-up template, which
			// serves here only as an existence check.
			api.Speaker.GetVillage().TrySpawnVillagerAtOffmapMarker(api.Speaker.GetFacade(), villagerDefinition, bits[2], marker);
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4)
			{
				throw new System.Exception("Incorrect number of arguments for trySpawnVillagerAtOffmapMarker. Needs: villagerCode, offmapCode, marker");
			}

			// Each lookup is skipped when its database is null, and all results are discarded.
			if (ServerContext.VillagerDefinitionDatabase != null) {
				ServerContext.VillagerDefinitionDatabase.Get(bits[1]);
			}

			if (ServerContext.StructureDatabase != null) {
				ServerContext.StructureDatabase.GetOffmapTemplate(bits[2]);
			}

			var marker = StructureTemplate.Marker.DefaultSpawnOverride;
			if (!System.Enum.TryParse(bits[3], true, out marker)) {
				throw new System.Exception("Marker is not an existing enum value: " + bits[3]);
			}
		}
	}
}
