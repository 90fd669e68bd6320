/*
 * Collects interaction and spawn events as DirectorFacadeEvent values in a first-in, first-out
 * queue for later handling. TotemInteract and VillagerInteract fill only the ids they take,
 * leaving the other ids and Data at their defaults, while AddEvent sets every field.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior {
	public class DirectorFacade {

		public enum DirectorFacadeEventKind {
			None,
			TotemInteract,
			VillagerInteract,
			SpawnNpc,
		}

		public struct DirectorFacadeEvent {
			public EntityId NpcId;
			public EntityId TotemId;
			public EntityId PlayerId;
			public DirectorFacadeEventKind Kind;
			public Blob Data;
		}

		/// <summary>
		/// Internal, so code elsewhere in the assembly reads it directly; nothing in this class
		/// locks it.
		/// </summary>
		internal readonly Queue<DirectorFacadeEvent> PendingEvents = new Queue<DirectorFacadeEvent>();

		public void TotemInteract(EntityId totemEntity, EntityId playerEntity) {
			this.PendingEvents.Enqueue(new DirectorFacadeEvent() {
				TotemId = totemEntity,
				PlayerId = playerEntity,
				Kind = DirectorFacadeEventKind.TotemInteract
			});
		}

		public void AddEvent(EntityId npcId, EntityId totemId, EntityId playerId, DirectorFacadeEventKind kind, Blob data) {
			this.PendingEvents.Enqueue(new DirectorFacadeEvent() { NpcId = npcId, TotemId = totemId, PlayerId = playerId, Kind = kind, Data = data });
		}

		public void VillagerInteract(EntityId villagerEntity, EntityId playerEntity) {
			this.PendingEvents.Enqueue(new DirectorFacadeEvent() {
				NpcId = villagerEntity,
				PlayerId = playerEntity,
				Kind = DirectorFacadeEventKind.VillagerInteract
			});
		}
	}
}
