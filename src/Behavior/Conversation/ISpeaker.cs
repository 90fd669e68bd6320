using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Reputation;

namespace Dornenor.Behavior.Conversation {
	/// <summary>
	/// Whoever a player talks to in a dialogue: a villager or a merchant. DialogueState and the
	/// dialogue commands speak, emote and read quest and reputation state through it; what only a
	/// villager can do is in SpeakerExtensions.
	/// </summary>
	public interface ISpeaker {
		Vector3D MouthLocation();
		Heading Heading();
		EntityPhysics Physics();
		Entity Entity();
		Timestep GetStep();
		void Stop();
		void ClearInteractions();
		void Say(string line, NotificationParams args, bool typeWriter, EntityId dialogueTarget);
		bool PollWasInteracted(EntityId id);
		bool PeekWasInteracted(EntityId entityId);
		long Emote(string emote);
		string GetNameCode();
		void CompleteDialogueLine();
		void ClearCompleteDialogueLine();
		void EngageInPlayerConversation();
		void ConcludePlayerConversation();
		QuestDefinition GetActiveQuest();
		IDirectorUniverseFacade GetFacade();
		Vector3D NextPathTarget();
		Vector3D PathEndTarget();
		Village GetVillage();
		string GetName();
		string GetCode();
		bool WasViaArrivalQuest();
		bool HasRequiredQuestsForReputationLevel(ReputationLevel rep, out string[] quests);
		bool IsExpired();
		bool GetStayingStill();
		void ResistPushing();
		void StopResisting();
		void SetHighestReputation(int rep);
		bool AcceptsGifts();
		bool IsVip();
	}
}
