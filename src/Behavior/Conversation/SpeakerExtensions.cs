/*
 * Sends dialogue requests to the speaker only when it is a Villager; any other speaker is handled
 * by one of two fallbacks. Requests with a neutral result go through AsVillager: actions become
 * no-ops, boolean queries answer false, waypoint searches answer null, and item regard answers
 * -10. Requests that have no neutral answer go through RequireVillager, which throws
 * InvalidOperationException for any other speaker.
 */
using System;
using Dornenor.Activities;
using Dornenor.Behavior.Entities;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation {
	/// <summary>
	/// What dialogue asks of a speaker that only a villager can do: walk paths, stay, hold items,
	/// take quests, room with a player. A villager does it; a merchant stands at its stall, so the
	/// walking and staying requests leave it as it is and the queries answer as for a speaker that
	/// never moves, gives no quests and takes no gifts.
	/// </summary>
	public static class SpeakerExtensions {
		/// <summary>
		/// Returns null for any speaker that is not a Villager. The ?. calls below turn that null
		/// into a no-op.
		/// </summary>
		private static Villager AsVillager(ISpeaker speaker) {
			return speaker as Villager;
		}

		/// <summary>
		/// Used where skipping the request would hide a mistake, such as a villager id or a
		/// room-mate. The message names the requested ability and the speaker's code.
		/// </summary>
		private static Villager RequireVillager(ISpeaker speaker, string what) {
			var villager = speaker as Villager;
			if (villager == null) throw new InvalidOperationException("Only villagers can " + what + ", not " + speaker.GetCode() + ".");
			return villager;
		}

		public static void WalkQuickly(this ISpeaker speaker, double speedBoost) {
			// The speed boost is passed on unchanged. Non-villagers ignore the call.
			AsVillager(speaker)?.WalkQuickly(speedBoost);
		}

		public static void WalkPath(this ISpeaker speaker, PathWalkTarget target, Waypoint targetWaypoint, WalkParameters walkParameters, double distanceLimit) {
			AsVillager(speaker)?.WalkPath(target, targetWaypoint, walkParameters, distanceLimit);
		}

		/// <summary>
		/// Non-villagers never report that they are following a path, so walking logic that waits
		/// on this check does not block on them.
		/// </summary>
		public static bool IsFollowingPath(this ISpeaker speaker) {
			var villager = AsVillager(speaker);
			return villager != null && villager.IsFollowingPath();
		}

		public static void PauseFollowingPath(this ISpeaker speaker) {
			AsVillager(speaker)?.PauseFollowingPath();
		}

		public static void ResumeFollowingPath(this ISpeaker speaker) {
			AsVillager(speaker)?.ResumeFollowingPath();
		}

		public static void StopFollowingPath(this ISpeaker speaker) {
			AsVillager(speaker)?.StopFollowingPath();
		}

		/// <summary>
		/// A merchant uses no waypoints, so it finds none.
		/// </summary>
		public static Waypoint FindNearbyWaypoint(this ISpeaker speaker, WaypointKind kind, bool requireNotInUse, bool exclusionRadius) {
			var villager = AsVillager(speaker);
			// Takes the bool exclusionRadius overload. The double overload below has the same
			// fallback and passes a distance instead.
			return villager == null ? null : villager.FindNearbyWaypoint(kind, requireNotInUse, exclusionRadius);
		}

		public static Waypoint FindNearbyWaypoint(this ISpeaker speaker, WaypointKind kind, bool requireNotInUse, double exclusionRadius) {
			var villager = AsVillager(speaker);
			return villager == null ? null : villager.FindNearbyWaypoint(kind, requireNotInUse, exclusionRadius);
		}

		public static void SetStayingStill(this ISpeaker speaker, bool still) {
			// Non-villagers ignore staying-still, night-teleport and look requests, so dialogue
			// can issue them without checking the speaker's type.
			AsVillager(speaker)?.SetStayingStill(still);
		}

		public static void SetRefuseNightTeleport(this ISpeaker speaker) {
			AsVillager(speaker)?.SetRefuseNightTeleport();
		}

		public static void ClearRefuseNightTeleport(this ISpeaker speaker) {
			AsVillager(speaker)?.ClearRefuseNightTeleport();
		}

		public static void SetSuppressLook(this ISpeaker speaker, bool suppress) {
			AsVillager(speaker)?.SetSuppressLook(suppress);
		}

		public static void EquipItem(this ISpeaker speaker, Item item) {
			AsVillager(speaker)?.EquipItem(item);
		}

		public static void SetCanBeGiftedTo(this ISpeaker speaker, bool value) {
			AsVillager(speaker)?.SetCanBeGiftedTo(value);
		}

		public static bool OverrideGiftCap(this ISpeaker speaker) {
			var villager = AsVillager(speaker);
			// False for non-villagers, so they never lift the gift cap.
			return villager != null && villager.OverrideGiftCap();
		}

		public static bool CanGainRepThroughDialogue(this ISpeaker speaker) {
			var villager = AsVillager(speaker);
			// Non-villagers never gain reputation through dialogue.
			return villager != null && villager.CanGainRepThroughDialogue();
		}

		/// <summary>
		/// A merchant likes nothing in particular: -10 is the regard of an item no regard relates to.
		/// </summary>
		public static float EvaluateRegardForItem(this ISpeaker speaker, Item item) {
			var villager = AsVillager(speaker);
			// Only non-villagers get the fixed -10. Villagers compute their own value.
			return villager == null ? -10 : villager.EvaluateRegardForItem(item);
		}

		public static bool HasRoomie(this ISpeaker speaker) {
			var villager = AsVillager(speaker);
			// False for non-villagers, so a room-mate check never reaches SetRoomie with a speaker
			// that would throw.
			return villager != null && villager.HasRoomie();
		}

		public static void SetRoomie(this ISpeaker speaker, PlayerEntityLogic player) {
			// Throws for non-villagers instead of dropping the room-mate silently.
			RequireVillager(speaker, "room with a player").SetRoomie(player);
		}

		public static VillagerId GetID(this ISpeaker speaker) {
			// There is no neutral id for non-villagers, so this throws.
			return RequireVillager(speaker, "have a villager id").GetID();
		}

		public static bool IsActiveQuestTaken(this ISpeaker speaker) {
			var villager = AsVillager(speaker);
			// Non-villagers never have an active quest taken.
			return villager != null && villager.IsActiveQuestTaken();
		}

		public static void SetActiveQuest(this ISpeaker speaker, QuestDefinition quest) {
			// Throws for non-villagers, since a quest given to a speaker that can't hold it would
			// be lost.
			RequireVillager(speaker, "give quests").SetActiveQuest(quest);
		}

		public static bool ReserveOtherVillagerForConversation(this ISpeaker speaker, Villager villager) {
			var self = AsVillager(speaker);
			// False means no reservation was made. Non-villagers never reserve another villager.
			return self != null && self.ReserveOtherVillagerForConversation(villager);
		}

		public static void StartConversation(this ISpeaker speaker, Villager villager, string conversationCode, Entity player) {
			// Both conversation starters throw for non-villagers. They pass the other villager,
			// conversation code and player through unchanged.
			RequireVillager(speaker, "converse with villagers").StartConversation(villager, conversationCode, player);
		}

		public static void StartConversationWithoutMoving(this ISpeaker speaker, Villager villager, string conversationCode, Entity player) {
			RequireVillager(speaker, "converse with villagers").StartConversationWithoutMoving(villager, conversationCode, player);
		}
	}
}
